using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Agent.Plugin.KernelMsgLog.Interfaces;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.Common.Exceptions;
using Torritix.TrustedDevice.PolicyManager.Interfaces;
using Torritix.TrustedDevice.Sel.Interfaces;
using Torritix.TrustedDevice.SelCrypt;
using Torritix.TrustedDevice.TorritixBVInterface;
using Xunit;

// The driver stand-in has one port for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.TrustedDevice.Agent.Plugin.KernelMsgLog.Tests
{
    public sealed class KernelMsgLogPluginTests : IDisposable
    {
        private static readonly Guid KernelMsgsQueueId = new Guid("1B90B123-477D-4BB4-9226-762BA1EE5DA9");
        /// <summary>
        /// xUnit makes a new instance of this class for each test, so each test gets its own empty
        /// folder, and Dispose deletes it afterwards.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly SecureEventLogPlugin _eventLog;
        private readonly PolicyPlugin _policies = new PolicyPlugin();
        private readonly HostAgent _agent = new HostAgent();

        public KernelMsgLogPluginTests()
        {
            _eventLog = new SecureEventLogPlugin(Path.Combine(_folder, "SecureEventLog"));
            // Retention of 7 days, which PolicyRetentionReachesTheQueue reads back from the queue
            // file's metadata line.
            _policies.Policies["KernelMsgLogPolicy"] = new KernelMsgLogPolicy { KernelMsgLogRetentionPeriodInDays = 7 };
            _agent.AddPlugin(SecureEventLogPlugin.PluginId, _eventLog);
            _agent.AddPlugin(PolicyPlugin.PluginId, _policies);
        }

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// Deleting this file between starts leaves the next start without the signing key the
        /// previous one stored.
        /// </summary>
        private string KeyFile => Path.Combine(_folder, "private.xml");

        /// <summary>
        /// Joins the plugin as the host does, with its secure storage on the test's key file.
        /// </summary>
        private KernelMsgLogPlugin StartPlugin()
        {
            var storage = new SecureStorage();
            storage.Initialize(new Dictionary<string, object>
            {
                [storage.StorageParameterName] = new XmlDataStorage(),
                [storage.StorageOpenString] = KeyFile
            });
            var plugin = new KernelMsgLogPlugin(_agent, null, storage, null);
            plugin.InitializePlugin();
            return plugin;
        }

        private static uint SendLog(uint level, string text)
        {
            // Operation 2 carries the level and the category, 7, as 32-bit values, then the UTF-8
            // text. On a little-endian machine, SendLog(4, "x") sends 04 00 00 00 07 00 00 00 and
            // then the byte for x.
            var request = BitConverter.GetBytes(level).Concat(BitConverter.GetBytes(7u)).Concat(Encoding.UTF8.GetBytes(text)).ToArray();
            return WrapSafeNativeMethods.SendRequest(2, request, out _);
        }

        [Fact]
        public void InitializesAndStopsDisconnectingThePort()
        {
            using var plugin = StartPlugin();
            Assert.Equal(ManagerState.Initialized, plugin.ManagerState);
            Assert.Equal(Resources.PluginDescriptionKernelMsgLogPlugin, plugin.PluginInfo.PluginDescription);
            Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(KernelMsgLogPlugin).Assembly.Location).FileVersion, plugin.PluginInfo.PluginVersion);

            plugin.StopPlugin();
            Assert.Equal(ManagerState.Inactive, plugin.ManagerState);
            // Once the port is disconnected, SendRequest returns StatusPortDisconnected without
            // calling the plugin, so no record is added.
            Assert.Equal(WrapSafeNativeMethods.StatusPortDisconnected, SendLog(4, "after stop"));
            Assert.Empty(_eventLog.ReadRecords(KernelMsgsQueueId));
        }

        [Fact]
        public void PolicyRetentionReachesTheQueue()
        {
            using var plugin = StartPlugin();
            // ReadMetadata deserializes the first line of the queue file, which is written once,
            // when the queue is created.
            Assert.Equal(7u, _eventLog.ReadMetadata(KernelMsgsQueueId).RetentionPeriodInDays);
        }

        [Fact]
        public void MissingPolicyRaises()
        {
            _policies.Policies.Clear();
            // The whole message is compared, so a change to either part of the wording fails this
            // test.
            Assert.Equal("Could not initialize: Could not load Policy", Assert.Throws<InvalidOperationException>(StartPlugin).Message);
        }

        [Fact]
        public void MissingSecureEventLogRaises()
        {
            // Adding null under the same id overwrites the real plugin, so the agent lookup gives
            // null.
            _agent.AddPlugin(SecureEventLogPlugin.PluginId, null);
            Assert.Equal("Could not initialize: Could not find Secure Event Log Manager",
                         Assert.Throws<InvalidOperationException>(StartPlugin).Message);
        }

        [Fact]
        public void RestartOpensTheSameKeyAndQueue()
        {
            // The second run must reopen the queue the first run created, using the key the first
            // run stored. Each plugin is disposed at the end of its loop pass.
            for (int run = 0; run < 2; run++)
            {
                using var plugin = StartPlugin();
                Assert.Equal(0u, SendLog(4, $"run {run}"));
                plugin.StopPlugin();
            }

            var key = new XmlDataStorage();
            key.Open(KeyFile);
            using var rsa = RSA.Create();
            // The key is stored under KernelMsgsSigningKey as PKCS#1 RSA private key bytes, which
            // ImportRSAPrivateKey reads.
            rsa.ImportRSAPrivateKey(key.Read("KernelMsgsSigningKey"), out _);
            var records = _eventLog.ReadRecords(KernelMsgsQueueId);
            Assert.Equal(2, records.Count);
            // Post signs the record after padding it to the record length. Verifying the stored
            // padded bytes against each signature shows that both runs signed with this same key.
            Assert.All(records, r => Assert.True(rsa.VerifyData(r.Record, r.Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        }

        [Fact]
        public void NewKeyWithAnExistingQueueFails()
        {
            StartPlugin().Dispose();
            File.Delete(KeyFile);
            // With the key gone but the queue file still there, the expected exception is the one
            // OpenQueue throws when asked to create a queue whose file exists.
            Assert.Throws<SecureEventLogQueueExistsException>(StartPlugin);
        }

        [Fact]
        public void KeyWithoutItsQueueStillAnswersMessages()
        {
            StartPlugin().Dispose();
            // Only the queue file is removed, and the key stays in KeyFile. The test expects the
            // restarted plugin to start and still answer a log message with status 0.
            File.Delete(Path.Combine(_folder, "SecureEventLog", KernelMsgsQueueId + ".queue"));
            using var plugin = StartPlugin();
            Assert.Equal(0u, SendLog(4, "queue lost"));
        }

        [Fact]
        public void HeartbeatIsAnsweredWithItsComplement()
        {
            using var plugin = StartPlugin();
            // 0F 00 00 00 is 15 read little-endian. Its complement, 0xFFFFFFF0, written
            // little-endian is F0 FF FF FF.
            Assert.Equal(0u, WrapSafeNativeMethods.SendRequest(1, new byte[] { 0x0F, 0, 0, 0 }, out var reply));
            Assert.Equal(new byte[] { 0xF0, 0xFF, 0xFF, 0xFF }, reply);
            // A one-byte blob is shorter than the four bytes a heartbeat needs, so it gets a
            // non-zero status and an empty reply.
            Assert.NotEqual(0u, WrapSafeNativeMethods.SendRequest(1, new byte[] { 0x0F }, out reply));
            Assert.Empty(reply);
        }

        [Fact]
        public void MessagesUpToInformationAreRecorded()
        {
            using var plugin = StartPlugin();
            Assert.Equal(0u, SendLog(4, "disk error"));
            // Level 5 is sent too, but Assert.Single below expects only the level 4 message to
            // reach the queue.
            Assert.Equal(0u, SendLog(5, "noise"));

            var record = Assert.Single(_eventLog.ReadRecords(KernelMsgsQueueId)).Record;
            Assert.Equal((int)EventSeverity.Information, BitConverter.ToInt32(record, 4));
            // The text starts at byte 8, after the message id and the severity. The trimmed zeros
            // are the padding up to the record length.
            Assert.Equal("disk error", Encoding.UTF8.GetString(record, 8, record.Length - 8).TrimEnd('\0'));
        }

        [Fact]
        public void UnknownOperationIsRefused()
        {
            using var plugin = StartPlugin();
            // Operation 9 is neither 1 (heartbeat) nor 2 (log). The test expects 0xC0000005 for
            // it.
            Assert.Equal(0xC0000005, WrapSafeNativeMethods.SendRequest(9, Array.Empty<byte>(), out _));
        }
    }
}
