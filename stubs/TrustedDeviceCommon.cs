// Stand-in for the agent framework's trusted-device library: the plugin base class, the primary
// action, the plugin info, the states and severities, and the IPC status that plugins report.
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.IPC.Callback;

namespace Torritix.TrustedDevice.Common
{
    public abstract class TrustedDevicePluginBase : IDisposable
    {
        private readonly IAgent _agent;

        protected TrustedDevicePluginBase(IAgent agent, Guid pluginId, ILogHelper logHelper, string logId)
        {
            _agent = agent;
            LogHelper = logHelper ?? new ConsoleLogHelper(logId);
        }

        public ILogHelper LogHelper { get; protected set; }
        public AgentPluginInfo PluginInfo { get; protected set; }
        public ManagerState ManagerState { get; private set; }
        protected PrimaryAction PrimaryAction { get; set; }
        protected TaskFactory TaskFactory { get; } = new TaskFactory();

        public abstract void InitializePlugin();
        public abstract void StopPlugin();

        protected T AcquireInterfaceFromPlugin<T>(string id) where T : class
        {
            return _agent.GetPlugin(new Guid(id)) as T;
        }

        // The agent installs its handlers for unobserved exceptions; this host has none.
        protected void ExceptionHandlerSetup()
        {
        }

        protected void SetManagerState(ManagerState state)
        {
            ManagerState = state;
        }

        protected void RaiseException(string message)
        {
            RaiseException(new InvalidOperationException(message));
        }

        protected void RaiseException(Exception exception)
        {
            LogHelper?.LogException("Raised to the agent", exception);
            ExceptionDispatchInfo.Throw(exception);
        }

        protected void InvokeFunction(Action action, Action always)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                LogHelper?.LogException("Function failed", exception);
            }
            finally
            {
                always();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class PrimaryAction
    {
        private readonly TrustedDevicePluginBase _plugin;
        private readonly string _name;

        public PrimaryAction(TrustedDevicePluginBase plugin, TaskFactory taskFactory, string name, int weight)
        {
            _plugin = plugin;
            _name = name;
        }

        public void PerformPrimaryAction(out IpcStatusEventArgs status)
        {
            status = new IpcStatusEventArgs { MessageType = MessageType.Information, Message = $"{_name} started" };
        }

        public void ReportStatus(MessageType messageType, string message, Exception exception, bool complete)
        {
            _plugin.LogHelper?.LogInfo($"{_name} {messageType}: {message}");
        }

        public void LogAndReportException(string message, Exception exception)
        {
            _plugin.LogHelper?.LogException(message, exception);
            ReportStatus(MessageType.Error, message, exception, false);
        }
    }

    public static class Constants
    {
        public static class SecureLogConfig
        {
            public static string TorritixDataFolder =>
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torritix");
        }
    }
}

namespace Torritix.TrustedDevice.Common.DataObjects
{
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginState { get; set; }
        public bool PoliciesEnforced { get; set; }
        public bool PluginEnabled { get; set; }
    }
}

namespace Torritix.TrustedDevice.Common.Enums
{
    public enum ManagerState
    {
        Inactive,
        Initialized,
        ShuttingDown
    }

    /// <summary>
    /// Lower is more severe.
    /// </summary>
    public enum EventSeverity
    {
        Critical = 1,
        Error = 2,
        Warning = 3,
        Information = 4,
        Verbose = 5
    }
}

namespace Torritix.TrustedDevice.Common.Interfaces
{
    public interface IRegistryKeyFactory
    {
    }
}

namespace Torritix.TrustedDevice.Common.Helpers
{
    public class RegistryKeyFactory : Interfaces.IRegistryKeyFactory
    {
    }
}

namespace Torritix.TrustedDevice.IPC.Callback
{
    public enum MessageType
    {
        Information,
        Warning,
        Error
    }

    public class IpcStatusEventArgs : EventArgs
    {
        public MessageType MessageType { get; set; }
        public string Message { get; set; }
    }
}
