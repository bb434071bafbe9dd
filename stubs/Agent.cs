// Stand-in for the trusted-device agent framework, the host program that loads plugins: the agent
// that plugins are found through by id, the plugin attributes and a console log helper.
using System;
using System.Collections.Generic;

namespace Torritix.Client.Framework.Agent
{
    public interface IAgent
    {
        object GetPlugin(Guid pluginId);
    }

    public class HostAgent : IAgent
    {
        private readonly Dictionary<Guid, object> _plugins = new Dictionary<Guid, object>();

        public void AddPlugin(string pluginId, object plugin)
        {
            _plugins[new Guid(pluginId)] = plugin;
        }

        public object GetPlugin(Guid pluginId)
        {
            return _plugins.TryGetValue(pluginId, out var plugin) ? plugin : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Id { get; set; }
    }
}

namespace Torritix.Client.Framework.Common
{
    public interface ILogHelper
    {
        void LogInfo(string message);
        void LogDebug(string message);
        void LogVerbose(string message);
        void LogException(string message, Exception exception);
    }

    public class ConsoleLogHelper : ILogHelper
    {
        private readonly string _logId;

        public ConsoleLogHelper(string logId)
        {
            _logId = logId;
        }

        public void LogInfo(string message) => Write("info", message);
        public void LogDebug(string message) => Write("debug", message);
        public void LogVerbose(string message) => Write("verbose", message);
        public void LogException(string message, Exception exception) => Write("error", $"{message}: {exception.Message}");

        private void Write(string level, string message)
        {
            Console.Error.WriteLine($"{_logId} {level}: {message}");
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ExceptionHandlingAttribute : Attribute
    {
        public Type UnitTestGeneratedException { get; set; }
    }
}
