/*
 * Receives heartbeat and log-message requests from the kernel driver interface and writes accepted
 * log messages into a signed, time-based Secure Event Log queue. Construction picks defaults for
 * logging, registry access and secure key storage. InitializePlugin then locates the Secure Event
 * Log and policy plugins, opens or creates an RSA signing key, and opens the queue with the
 * policy's retention period. Only after that does it create the driver interface with
 * MyDoProcessObjects as its callback. StopPlugin and Dispose tear down the interface before the
 * queue, and initialization, stop and disposal all take _syncObject so they do not interleave.
 */
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.Common.Exceptions;
using Torritix.TrustedDevice.Common.Helpers;
using Torritix.TrustedDevice.Common.Interfaces;
using Torritix.TrustedDevice.TorritixBVInterface;
using Torritix.TrustedDevice.TorritixBVInterface.Interfaces;
using Torritix.TrustedDevice.IPC.Callback;
using Torritix.TrustedDevice.PolicyManager.Interfaces;
using Torritix.TrustedDevice.SecureEventLog.Cryptography;
using Torritix.TrustedDevice.Sel.Common.DataElements;
using Torritix.TrustedDevice.Sel.Interfaces;
using Torritix.TrustedDevice.SelCrypt;
using Torritix.TrustedDevice.SelCrypt.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Torritix.TrustedDevice.Agent.Plugin.KernelMsgLog.Interfaces
{
    /// <summary>
    /// Records the kernel driver's messages in a signed Secure Event Log queue; the attribute's Id
    /// is PluginId, which the constructors also pass to the base class.
    /// </summary>
    [PluginInfo(Name = PluginName, Version = PluginVersion, Id = PluginId)]
    public class KernelMsgLogPlugin:TrustedDevicePluginBase
    {
        #region Manager Specific Members ...

        #region Constants ...

        private const string PluginName = "Kernel Msg Log";
        /// <summary>
        /// Parsed into a Guid for both the base constructor and PluginInfo, so it must remain a
        /// valid GUID string.
        /// </summary>
        private const string PluginId = "A154F288-3C15-4706-97F0-4473ECAA5C46";
        private const string PluginVersion = "1.0";
        private const string PluginLogId = "KRNMSGLG";

        #endregion Constants ...

        #region Members

        /// <summary>
        /// Locked by InitializePlugin, StopPlugin and Dispose so that setup and teardown of the
        /// queue and the driver interface never overlap.
        /// </summary>
        private readonly object _syncObject = new object();

        /// <summary>
        /// Assigned in InitializePlugin; TryOpenQueue calls OpenQueue on it, so it must be set
        /// before MyCreateEventQueue runs.
        /// </summary>
        private ISecureEventLogPlugin _eventLogManager;

        /// <summary>
        /// Stays null when the queue could not be opened; MyDoProcessObjects posts through ?., so
        /// messages are then dropped instead of failing.
        /// </summary>
        private IEventQueue _kernelMsgsLog;

        /// <summary>
        /// A fixed id, so each start passes the same queue id to OpenQueue.
        /// </summary>
        private readonly Guid _kernelMsgsQueueId = new Guid("{1B90B123-477D-4BB4-9226-762BA1EE5DA9}");
        private const string KernelMsgsQueueName = "Kernel Msg Events";
        /// <summary>
        /// Passed into the queue metadata as RecordLength after a cast to uint.
        /// </summary>
        private const int KernelMsgsQueueRecordLength = 512;

        private const string KernelMsgsQueueKeyName = "KernelMsgsSigningKey";
        /// <summary>
        /// Handed to the RsaSigningKey constructor; the length reported to the queue is read from
        /// the key's modulus instead.
        /// </summary>
        private const int KernelMsgsQueueKeyLength = 1024;

        /// <summary>
        /// Rebuilt on every read as TorritixDataFolder/TrustedDevice/KernelMsg/private.xml, joined
        /// with the platform's separator; only the plugin's own default secure storage uses it.
        /// </summary>
        private static string EventLogKeyStorageFile
        {
            get { return Path.Combine(Common.Constants.SecureLogConfig.TorritixDataFolder, "TrustedDevice", "KernelMsg", "private.xml"); }
        }

        private ISecureStorage _secureStorage;
        private IRegistryKeyFactory _registryKeyFactory;
        /// <summary>
        /// Read from the driver interface once it exists and used only in log text, printed in hex.
        /// </summary>
        private ulong _portId;
        DtdSelInterface _dtdSelInterfaceObject;

        #endregion Members


        #endregion Manager Specific Members ...

        #region Constructors / Destructors ...

        /// <summary>
        /// Shared by both constructors. A null logHelper keeps whatever the base constructor set,
        /// while a null registry factory or storage gets a default instance; plugin info and the
        /// primary action are then built.
        /// </summary>
        private void InitializeKernelMsgPlugin(ILogHelper logHelper, ISecureStorage secureStorage, IRegistryKeyFactory registryKeyFactory)
        {
            if (logHelper != null)
            {
                base.LogHelper = logHelper;
            }

            if (registryKeyFactory != null)
            {
                _registryKeyFactory = registryKeyFactory;
            }
            else
            {
                _registryKeyFactory = new RegistryKeyFactory();
            }

            // A supplied storage is used as given, with no Initialize call here; only the default
            // storage is wired to XmlDataStorage backed by the key file.
            if (secureStorage != null)
            {
                _secureStorage = secureStorage;
            }
            else
            {
                _secureStorage = new SecureStorage();

                IDataStorage dataStorage = new XmlDataStorage();
                var xmlStorageParams = new Dictionary<string, object>
                {
                    [_secureStorage.StorageParameterName] = dataStorage,
                    [_secureStorage.StorageOpenString] = EventLogKeyStorageFile
                };

                // A failed Initialize is only logged, and construction goes on.
                try
                {
                    _secureStorage.Initialize(xmlStorageParams);
                }

                catch (Exception exception)
                {
                    base.LogHelper?.LogException("Could not initialize secure storage", exception);
                }
            }
            // The PluginVersion shown in the info is the executing assembly's file version; the
            // PluginVersion constant is reported as PluginApiVersion.
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            PluginInfo = new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = fileVersionInfo.FileVersion,
                PluginApiVersion = PluginVersion,
                PluginDescription = Resources.PluginDescriptionKernelMsgLogPlugin,
                PluginState = Resources.ManagerStateActive,
                PoliciesEnforced = true,
                PluginEnabled = true
            };

            // The primary action must exist here because InitializePlugin runs it and reports its
            // status.
            base.PrimaryAction = new PrimaryAction(this, TaskFactory, "Kernel Message Log", 50);
        }

        /// <summary>
        /// Creates an instance of the Kernel Msg Log Plugin.
        /// </summary>
        /// <param name="agent">IAgent from the framework</param>
        public KernelMsgLogPlugin(IAgent agent, ILogHelper logHelper, ISecureStorage secureStorage, IRegistryKeyFactory registryKeyFactory) :
            base(agent, new Guid(PluginId), logHelper, PluginLogId)
        {
            InitializeKernelMsgPlugin(logHelper, secureStorage, registryKeyFactory);
        }

        /// <summary>
        /// Creates an instance of the Kernel Msg Log Plugin.
        /// </summary>
        /// <param name="agent">IAgent from the framework</param>
        public KernelMsgLogPlugin(IAgent agent) : base(agent, new Guid(PluginId), null, PluginLogId)
        {

            // Passing nulls makes InitializeKernelMsgPlugin create the default registry factory
            // and the XML-backed secure storage.
            InitializeKernelMsgPlugin(null, null, null);
        }

        #endregion Constructors / Destructors ...

        #region Private Functions

        private ITrustedDevicePolicyProxy AcquireInterfaceForPolicy()
        {
            LogHelper?.LogInfo("AcquireInterfaceForPolicy - Searching for policy plugin");

            // Looks the policy plugin up by its fixed id; a null result is handled in
            // InitializePlugin through ?..
            return AcquireInterfaceFromPlugin<ITrustedDevicePolicyProxy>("9B01AAD3-86AD-436A-831D-1417850CF421");
        }

        private ISecureEventLogPlugin AcquireInterfaceForSecureEventLog()
        {
            LogHelper?.LogInfo("AcquireInterfaceForSecureEventLog - Searching for Secure Event Log plugin");

            // A null result makes InitializePlugin throw, since every later step needs this
            // manager.
            return AcquireInterfaceFromPlugin<ISecureEventLogPlugin>("B0A297AC-0063-4BA0-97BA-1BBE9BBBE283");
        }

        #endregion Private Functions

        #region Public Functions

        /// <summary>
        /// Called by the Trusted Device framework via the <see cref="IAgentPlugin"/> Interface.
        /// </summary>
        [ExceptionHandling]
        [ExceptionHandling(UnitTestGeneratedException = typeof(InvalidOperationException))]
        public override void InitializePlugin()
        {
            try
            {
                ExceptionHandlerSetup();

                lock (_syncObject)
                {
                    LogHelper?.LogInfo("Kernel Msg Log - InitializePlugin called!");

                    // Must come before MyCreateEventQueue, because TryOpenQueue calls OpenQueue on
                    // this field.
                    _eventLogManager = AcquireInterfaceForSecureEventLog();
                    if (_eventLogManager == null)
                    {
                        throw new InvalidOperationException("Could not find Secure Event Log Manager");
                    }

                    // A missing policy plugin and a missing policy both end up as null here and
                    // raise the same error.
                    var policy = AcquireInterfaceForPolicy()?.GetPolicy<KernelMsgLogPolicy>("KernelMsgLogPolicy");
                    if (policy == null)
                    {
                        throw new InvalidOperationException("Could not load Policy");
                    }

                    // If opening fails in one of the ways TryOpenQueue reports, this is null and
                    // setup continues; log messages are then dropped by the ?. in
                    // MyDoProcessObjects.
                    _kernelMsgsLog = MyCreateEventQueue(KernelMsgsQueueKeyLength, KernelMsgsQueueKeyName, KernelMsgsQueueRecordLength, _kernelMsgsQueueId,
                                                        KernelMsgsQueueName, policy.KernelMsgLogRetentionPeriodInDays);

                    // Runs the primary action and reports its outcome before the driver interface
                    // exists.
                    PrimaryAction.PerformPrimaryAction(out IpcStatusEventArgs primaryActionCompleteArgs);
                    PrimaryAction.ReportStatus(primaryActionCompleteArgs.MessageType, primaryActionCompleteArgs.Message, null, true);

                    // Created only after the queue field is set, so MyDoProcessObjects, handed
                    // over here as the callback, has the queue to post to.
                    _dtdSelInterfaceObject = new DtdSelInterface(new WrapSafeNativeMethods(),
                        this.MyDoProcessObjects);


                    _portId = _dtdSelInterfaceObject.PortID;

                    SetManagerState(ManagerState.Initialized);

                    LogHelper?.LogInfo("Kernel Msg Log - InitializePlugin finished!");
                }
            }

            catch (InvalidOperationException ex)
            {
                // Adds a prefix to the lookup failures thrown above before raising them.
                RaiseException("Could not initialize: " + ex.Message);
            }

            catch (Exception ex)
            {
                // Any other exception is raised as it stands.
                RaiseException(ex);
            }
        }

        /// <summary>
        /// Stops and disposes the driver interface before the queue, so the callback is halted
        /// before its target goes away; the fields are set to null so a later Dispose skips them.
        /// </summary>
        public override void StopPlugin()
        {
            lock (_syncObject)
            {
                InvokeFunction(() =>
                    {
                        LogHelper?.LogDebug($"{PluginName} - StopPlugin called. (port 0x{_portId:x})");
                        SetManagerState(ManagerState.ShuttingDown);
                        if (_dtdSelInterfaceObject != null)
                        {
                            _dtdSelInterfaceObject.StopInterfaceThread();
                            _dtdSelInterfaceObject.Dispose();
                            _dtdSelInterfaceObject = null;
                        }

                        if (_kernelMsgsLog != null)
                        {
                            _kernelMsgsLog.Dispose();
                            _kernelMsgsLog = null;
                        }
                    },

                    // Default to notifying the common helper manager that we've stopped.
                    () => { SetManagerState(ManagerState.Inactive); });
            }

        }

        #endregion Public Functions

        #region

        /// <summary>
        /// Signs with RSA using PKCS#1 padding over SHA-256; the reported key length is the modulus
        /// byte count, e.g. 128 bytes for a 1024-bit modulus.
        /// </summary>
        private static EventQueueSigningParameters BuildEventQueueSigningParameters (RsaSigningKey signingKey)
        {
            // build signing parameters
            return new EventQueueSigningParameters
            {
                SignaturePadding = SecureEventLogSignaturePaddingAlgorithm.Pkcs1PaddingSignature,
                SigningAlgorithm = SecureEventLogSigningAlgorithm.AlgorithmRsa,
                SigningKey = signingKey.GetBytes(),
                SigningKeyLengthInBytes = signingKey.PrivateKey.Modulus.Length,
                HashAlgorithm = SecureEventLogHashAlgorithm.Sha256
            };
        }
        /// <summary>
        /// Builds a time-based queue description in which the retention value passes through
        /// unchanged; it only decides which debug line is written, with 0 logged as keeping logs
        /// forever.
        /// </summary>
        private EventQueueMetadata BuildEventQueueMetadata(int recordLength, string queueName, uint retentionPeriodInDays)
        {
            EventQueueMetadata metadata =
                new EventQueueMetadata
                    {
                        QueueType = EventQueueType.TimeBased,
                        RecordLength = (uint)recordLength,
                        RetentionPeriodInDays = retentionPeriodInDays
                    };

            if (retentionPeriodInDays > 0)
            {
                LogHelper?.LogDebug($"Retaining {queueName} SEL logs for {retentionPeriodInDays} day(s)");
            }
            else
            {
                LogHelper?.LogDebug($"Retaining {queueName} SEL logs forever");
            }

            return metadata;
        }

        /// <summary>
        /// Returns null after reporting a general or not-found Secure Event Log error. A
        /// queue-exists error is reported and rethrown, which ends InitializePlugin through its
        /// exception handling, and any other exception passes through unreported.
        /// </summary>
        private IEventQueue TryOpenQueue(bool create, Guid queueId, string queueName,
                                         EventQueueSigningParameters signingParameters,
                                         EventQueueMetadata metadata)
        {
            IEventQueue eventQueue = null;

            try
            {
                eventQueue = _eventLogManager.OpenQueue(create, queueId, queueName, signingParameters, metadata);
            }
            catch (SecureEventLogGeneralException exception)
            {
                PrimaryAction.LogAndReportException("Secure Event Log exception", exception);
            }
            catch (SecureEventLogQueueExistsException exception)
            {
                // Unlike the other two cases, this one is rethrown after reporting.
                PrimaryAction.LogAndReportException($"Do not have key for log {queueName}, but log exists!", exception);
                throw;
            }
            catch (SecureEventLogQueueNotFoundException exception)
            {
                PrimaryAction.LogAndReportException($"Have key for log {queueName}, but log does not exist", exception);
            }

            return eventQueue;
        }

        /// <summary>
        /// Opens the named signing key from secure storage. Only a KeyNotFoundException creates a
        /// new key and sets create, so OpenQueue is asked to create the queue only in that case. If
        /// Create itself throws, the exception leaves this method.
        /// </summary>
        private IEventQueue MyCreateEventQueue (int keyLength, string keyName, int recordLength, Guid queueId, string queueName, uint retentionPeriodInDays)
        {
            bool create = false;

            LogHelper?.LogVerbose($"Creating or opening {queueName} event log");

            //--------------- open key ------------
            RsaSigningKey signingKey = new RsaSigningKey(keyLength);
            try
            {

                signingKey.Open(_secureStorage, keyName);
            }
            catch (KeyNotFoundException keyEx)
            {
                LogHelper?.LogVerbose($"caught {keyEx.Message} while opening secure storage for {keyName}");
                // Walks the whole inner-exception chain so that nested storage errors are logged,
                // not just the outer message.
                for (Exception innerEx = keyEx.InnerException; innerEx != null; innerEx = innerEx.InnerException)
                {
                    LogHelper?.LogException("Inner exception " + innerEx.Message, innerEx);
                }

                signingKey.Create(_secureStorage, keyName);
                create = true;
            }
            catch (Exception ex)
            {
                // Any other failure is only logged: the key object is used as it stands and create
                // stays false, so the queue is opened, not created.
                LogHelper?.LogVerbose($"unexpected {ex.Message} while opening secure storage for {keyName}");
            }

            // build signing parameters and queue metadata
            var signingParameters = BuildEventQueueSigningParameters(signingKey);

            var metadata = BuildEventQueueMetadata(recordLength, queueName, retentionPeriodInDays);

            return TryOpenQueue(create, queueId, queueName, signingParameters, metadata);
        }


        /// <summary>
        /// Driver callback that returns the load status of the request. Operation 1 answers a
        /// heartbeat and 2 logs a message; any other value returns 0xC0000005 with ReplyLen left at
        /// 0.
        /// </summary>
        private uint MyDoProcessObjects(uint Operation, byte[] RequestData, byte[] ReplyMsg, out int ReplyLen)
        {
            // Set first so that every failure path reports an empty reply.
            ReplyLen = 0;

            if (Operation == 1) //heartbeat
            {
                var request = new DtdSelHeartbeat();
                uint status = request.LoadHeartbeatFromBlob(RequestData);

                if (status == 0)
                {
                    // The reply value is the bitwise complement of the request, e.g. a request of
                    // 0 comes back with every bit set.
                    DtdSelHeartbeat reply = new DtdSelHeartbeat
                    {
                        HeartBeat = ~request.HeartBeat
                    };
                    var buffer = reply.CreateBlobFromHeartbeat();
                    // Copied into the caller's buffer from offset 0; ReplyLen then tells the
                    // caller how many bytes are valid.
                    buffer.CopyTo(ReplyMsg, 0);

                    LogHelper?.LogDebug($"DtdSelInterface - HeartBeat load request value 0x{request.HeartBeat:x}, reply with value 0x{reply.HeartBeat:x}, and buffer length {buffer.Length} on port 0x{_portId:x}");
                    ReplyLen = buffer.Length;
                    return status;
                }
                else
                {
                    LogHelper?.LogInfo($"DtdSelInterface - MyDoProcessObjects heartBeat load fails with status 0x{status:x} on port 0x{this._portId:x}");
                    return status;
                }
            }
            else if (Operation == 2) //logMessage
            {
                var mesg = new DtdSelLogmessage();
                uint status = mesg.LoadMessageFromBlob(RequestData);

                if (status == 0)
                {
                    // Only levels numerically at or below EventSeverity.Information are logged and
                    // posted; higher levels are dropped, yet status 0 is still returned.
                    if (mesg.Level <= (uint)EventSeverity.Information)
                    {
                        LogHelper?.LogInfo($"DtdSelInterface - logMessage recieved Level {mesg.Level}, Category {mesg.Category}, text \"{mesg.MessageText}\" on port 0x{_portId:x}");
                        // The text is stored as UTF-8 bytes under the LINUXDTD_INFORMATION message
                        // id, with the numeric level cast back to EventSeverity.
                        IEventData eventData = new SystemNotificationEventRecord((SystemNotificationEventRecordSystemMessageId)SystemNotificationEventRecordMemberName.LINUXDTD_INFORMATION,
                                                                                 Encoding.UTF8.GetBytes(mesg.MessageText),
                                                                                  (EventSeverity) mesg.Level);
                        _kernelMsgsLog?.Post(eventData);
                    }
                }
                else
                {
                    LogHelper?.LogInfo($"DtdSelInterface - MyDoProcessObjects logMessage load fails with status 0x{status:x} on port 0x{_portId:x}");
                }

                return status;
            }
            else
            {
                return 0xC0000005;
            }
        }

        /// <summary>
        /// Keeps the interface, storage and queue from being disposed twice, while base.Dispose
        /// still runs on every call.
        /// </summary>
        private bool _localDisposedValue = false;
        protected override void Dispose(bool disposing)
        {

            if (!_localDisposedValue)
            {
                if (disposing)
                {
                    lock (_syncObject)
                    {
                        _dtdSelInterfaceObject?.StopInterfaceThread();
                        _dtdSelInterfaceObject?.Dispose();
                        // InitializeKernelMsgPlugin assigns _secureStorage on both of its
                        // branches, so no null check is used here.
                        _secureStorage.Dispose();
                        // Fields already cleared by StopPlugin are skipped by the ?. calls.
                        _kernelMsgsLog?.Dispose();
                    }
                }

                _localDisposedValue = true;
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
