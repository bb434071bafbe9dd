// Host example: plays the agent and the kernel driver for the Kernel Msg Log plugin.
// Usage: KernelMsgLogHost RETENTION_DAYS [heartbeat:HEX | log:LEVEL:CATEGORY:TEXT | op:N]...
using System;
using System.IO;
using System.Linq;
using System.Text;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Agent.Plugin.KernelMsgLog;
using Torritix.TrustedDevice.Agent.Plugin.KernelMsgLog.Interfaces;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.PolicyManager.Interfaces;
using Torritix.TrustedDevice.Sel.Interfaces;
using Torritix.TrustedDevice.TorritixBVInterface;

// With no arguments it prints the usage and exits with 2. An exception during initialization or a
// request exits with 1, and a full run exits with 0.
if (args.Length == 0)
{
    Console.WriteLine("usage: KernelMsgLogHost RETENTION_DAYS [heartbeat:HEX | log:LEVEL:CATEGORY:TEXT | op:N]...");
    return 2;
}

// The kernel message queue's id, as the plugin opens it.
var kernelMsgsQueueId = new Guid("1B90B123-477D-4BB4-9226-762BA1EE5DA9");
var eventLog = new SecureEventLogPlugin(Path.Combine(Constants.SecureLogConfig.TorritixDataFolder, "SecureEventLog"));
var policies = new PolicyPlugin();
// uint.Parse runs before the try block. A first argument that is not a whole number in the uint
// range, such as -1, therefore ends the program with an unhandled exception.
policies.Policies["KernelMsgLogPolicy"] = new KernelMsgLogPolicy { KernelMsgLogRetentionPeriodInDays = uint.Parse(args[0]) };
var agent = new HostAgent();
agent.AddPlugin(SecureEventLogPlugin.PluginId, eventLog);
agent.AddPlugin(PolicyPlugin.PluginId, policies);

using var plugin = new KernelMsgLogPlugin(agent);
var info = plugin.PluginInfo;
Console.WriteLine($"{info.PluginName} {info.PluginVersion} (API {info.PluginApiVersion}): {info.PluginDescription} [{info.PluginState}]");
try
{
    plugin.InitializePlugin();
    foreach (var request in args.Skip(1))
    {
        // Splitting into at most four fields keeps colons inside the log text, so log:4:7:a:b
        // sends the text a:b. Any prefix other than heartbeat and log is read as op:N. A missing
        // field throws an index exception, which ends the run with 1.
        var fields = request.Split(':', 4);
        (uint operation, byte[] data) = fields[0] switch
        {
            "heartbeat" => (1u, Convert.FromHexString(fields[1])),
            "log" => (2u, BitConverter.GetBytes(uint.Parse(fields[1])).Concat(BitConverter.GetBytes(uint.Parse(fields[2])))
                              .Concat(Encoding.UTF8.GetBytes(fields[3])).ToArray()),
            _ => (uint.Parse(fields[1]), Array.Empty<byte>())
        };
        // The host plays the driver here: SendRequest hands the request to the callback connected
        // as the port and returns that callback's status and reply.
        uint status = WrapSafeNativeMethods.SendRequest(operation, data, out byte[] reply);
        Console.WriteLine($"{request}: status 0x{status:X8}, reply {Convert.ToHexString(reply)}");
    }
    plugin.StopPlugin();
}
catch (Exception exception)
{
    Console.WriteLine($"error: {exception.GetType().Name}: {exception.Message}");
    return 1;
}
// After StopPlugin, this heartbeat shows whether the port is still connected. A disconnected port
// gives 0xC0000037 without reaching the plugin.
uint stoppedStatus = WrapSafeNativeMethods.SendRequest(1, new byte[4], out _);
Console.WriteLine($"state: {plugin.ManagerState}; a heartbeat now gets status 0x{stoppedStatus:X8}");

foreach (var (time, record, _) in eventLog.ReadRecords(kernelMsgsQueueId))
{
    // Bytes 0 to 7 hold the message id and the severity. The text follows, padded with zero bytes
    // to the queue's record length, and TrimEnd removes that padding.
    var text = Encoding.UTF8.GetString(record, 8, record.Length - 8).TrimEnd('\0');
    Console.WriteLine($"{time:O} {(EventSeverity)BitConverter.ToInt32(record, 4)} {text}");
}
return 0;
