// Stand-in for the agent's policy plugin: serves the policies that the host puts in, by name.
using System.Collections.Generic;

namespace Torritix.TrustedDevice.PolicyManager.Interfaces
{
    public interface ITrustedDevicePolicyProxy
    {
        T GetPolicy<T>(string name) where T : class;
    }

    public class PolicyPlugin : ITrustedDevicePolicyProxy
    {
        public const string PluginId = "9B01AAD3-86AD-436A-831D-1417850CF421";

        public Dictionary<string, object> Policies { get; } = new Dictionary<string, object>();

        public T GetPolicy<T>(string name) where T : class
        {
            return Policies.TryGetValue(name, out var policy) ? policy as T : null;
        }
    }
}
