// Replacement for the Secure Event Log plugin: each queue is one file in a folder. Its first line
// keeps the queue's metadata; each posted record follows on a line of its own: its time, the
// record padded to the record length and its signature (SHA-256, PKCS#1), both in base64.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.Common.Exceptions;
using Torritix.TrustedDevice.Sel.Interfaces;

namespace Torritix.TrustedDevice.Common.Exceptions
{
    public class SecureEventLogGeneralException : Exception
    {
        public SecureEventLogGeneralException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class SecureEventLogQueueExistsException : Exception
    {
        public SecureEventLogQueueExistsException(string message) : base(message)
        {
        }
    }

    public class SecureEventLogQueueNotFoundException : Exception
    {
        public SecureEventLogQueueNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Torritix.TrustedDevice.Sel.Interfaces
{
    public enum EventQueueType
    {
        TimeBased
    }

    public enum SecureEventLogSignaturePaddingAlgorithm
    {
        Pkcs1PaddingSignature
    }

    public enum SecureEventLogSigningAlgorithm
    {
        AlgorithmRsa
    }

    public enum SecureEventLogHashAlgorithm
    {
        Sha256
    }

    public class EventQueueSigningParameters
    {
        public SecureEventLogSignaturePaddingAlgorithm SignaturePadding { get; set; }
        public SecureEventLogSigningAlgorithm SigningAlgorithm { get; set; }
        public byte[] SigningKey { get; set; }
        public int SigningKeyLengthInBytes { get; set; }
        public SecureEventLogHashAlgorithm HashAlgorithm { get; set; }
    }

    public class EventQueueMetadata
    {
        public EventQueueType QueueType { get; set; }
        public uint RecordLength { get; set; }
        public uint RetentionPeriodInDays { get; set; }
    }

    public interface IEventData
    {
        byte[] GetBytes();
    }

    public interface IEventQueue : IDisposable
    {
        void Post(IEventData eventData);
    }

    public interface ISecureEventLogPlugin
    {
        IEventQueue OpenQueue(bool create, Guid queueId, string queueName, EventQueueSigningParameters signingParameters, EventQueueMetadata metadata);
    }

    public class SecureEventLogPlugin : ISecureEventLogPlugin
    {
        public const string PluginId = "B0A297AC-0063-4BA0-97BA-1BBE9BBBE283";

        private readonly string _folder;

        public SecureEventLogPlugin(string folder)
        {
            _folder = folder;
        }

        public IEventQueue OpenQueue(bool create, Guid queueId, string queueName, EventQueueSigningParameters signingParameters, EventQueueMetadata metadata)
        {
            var path = QueuePath(queueId);
            if (create && File.Exists(path))
            {
                throw new SecureEventLogQueueExistsException($"Queue {queueName} exists");
            }
            if (!create && !File.Exists(path))
            {
                throw new SecureEventLogQueueNotFoundException($"Queue {queueName} does not exist");
            }

            var key = RSA.Create();
            try
            {
                key.ImportRSAPrivateKey(signingParameters.SigningKey, out _);
            }
            catch (CryptographicException exception)
            {
                throw new SecureEventLogGeneralException($"Unusable signing key for queue {queueName}", exception);
            }

            if (create)
            {
                Directory.CreateDirectory(_folder);
                var kept = new { Name = queueName, metadata.QueueType, metadata.RecordLength, metadata.RetentionPeriodInDays };
                File.WriteAllText(path, JsonSerializer.Serialize(kept) + Environment.NewLine);
            }
            return new EventQueue(path, key, (int)metadata.RecordLength);
        }

        public EventQueueMetadata ReadMetadata(Guid queueId)
        {
            return JsonSerializer.Deserialize<EventQueueMetadata>(File.ReadLines(QueuePath(queueId)).First());
        }

        public List<(DateTime Time, byte[] Record, byte[] Signature)> ReadRecords(Guid queueId)
        {
            // A queue that was never opened, or whose file is gone, has no records.
            var path = QueuePath(queueId);
            if (!File.Exists(path))
            {
                return new List<(DateTime, byte[], byte[])>();
            }
            return File.ReadLines(path).Skip(1).Select(line => line.Split(' '))
                .Select(fields => (DateTime.Parse(fields[0], null, DateTimeStyles.RoundtripKind),
                                   Convert.FromBase64String(fields[1]), Convert.FromBase64String(fields[2])))
                .ToList();
        }

        private string QueuePath(Guid queueId) => Path.Combine(_folder, queueId + ".queue");

        private class EventQueue : IEventQueue
        {
            private readonly string _path;
            private readonly RSA _key;
            private readonly int _recordLength;

            public EventQueue(string path, RSA key, int recordLength)
            {
                _path = path;
                _key = key;
                _recordLength = recordLength;
            }

            public void Post(IEventData eventData)
            {
                var record = eventData.GetBytes();
                if (record.Length > _recordLength)
                {
                    throw new SecureEventLogGeneralException($"Record of {record.Length} bytes is longer than {_recordLength}");
                }
                Array.Resize(ref record, _recordLength);
                var signature = _key.SignData(record, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                File.AppendAllText(_path, $"{DateTime.UtcNow:O} {Convert.ToBase64String(record)} {Convert.ToBase64String(signature)}{Environment.NewLine}");
            }

            public void Dispose() => _key.Dispose();
        }
    }
}

namespace Torritix.TrustedDevice.Sel.Common.DataElements
{
    public enum SystemNotificationEventRecordMemberName
    {
        LINUXDTD_INFORMATION
    }

    public enum SystemNotificationEventRecordSystemMessageId
    {
    }

    /// <summary>
    /// Its bytes: the message id and the severity, each 32 bits, then the data.
    /// </summary>
    public class SystemNotificationEventRecord : IEventData
    {
        private readonly SystemNotificationEventRecordSystemMessageId _messageId;
        private readonly byte[] _data;
        private readonly EventSeverity _severity;

        public SystemNotificationEventRecord(SystemNotificationEventRecordSystemMessageId messageId, byte[] data, EventSeverity severity)
        {
            _messageId = messageId;
            _data = data;
            _severity = severity;
        }

        public byte[] GetBytes()
        {
            return BitConverter.GetBytes((int)_messageId).Concat(BitConverter.GetBytes((int)_severity)).Concat(_data).ToArray();
        }
    }
}
