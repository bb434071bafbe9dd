// Stand-in for the kernel driver and its communication port. There is no driver here: the
// plugin's DtdSelInterface connects its callback as the one port, and whoever plays the driver
// hands that port a request through WrapSafeNativeMethods.SendRequest. The message decoders do
// their real work on the bytes, little-endian.
using System;
using System.Buffers.Binary;
using System.Text;
using Torritix.TrustedDevice.TorritixBVInterface.Interfaces;

namespace Torritix.TrustedDevice.TorritixBVInterface.Interfaces
{
    public delegate uint ProcessObjectsCallback(uint operation, byte[] requestData, byte[] replyMsg, out int replyLen);
}

namespace Torritix.TrustedDevice.TorritixBVInterface
{
    public class WrapSafeNativeMethods
    {
        public const uint StatusPortDisconnected = 0xC0000037;
        public const int ReplyBufferLength = 256;

        private static ProcessObjectsCallback _connected;
        private static ulong _lastPortId;

        public ulong ConnectPort(ProcessObjectsCallback callback)
        {
            _connected = callback;
            return ++_lastPortId;
        }

        public void DisconnectPort(ProcessObjectsCallback callback)
        {
            if (_connected == callback)
            {
                _connected = null;
            }
        }

        /// <summary>
        /// The driver's side: hands the connected port a request and returns its status and reply.
        /// </summary>
        public static uint SendRequest(uint operation, byte[] request, out byte[] reply)
        {
            reply = Array.Empty<byte>();
            if (_connected == null)
            {
                return StatusPortDisconnected;
            }

            var buffer = new byte[ReplyBufferLength];
            uint status = _connected(operation, request, buffer, out int replyLength);
            reply = buffer[..replyLength];
            return status;
        }
    }

    public class DtdSelInterface : IDisposable
    {
        private readonly WrapSafeNativeMethods _nativeMethods;
        private readonly ProcessObjectsCallback _callback;

        public DtdSelInterface(WrapSafeNativeMethods nativeMethods, ProcessObjectsCallback callback)
        {
            _nativeMethods = nativeMethods;
            _callback = callback;
            PortID = nativeMethods.ConnectPort(callback);
        }

        public ulong PortID { get; }

        public void StopInterfaceThread() => _nativeMethods.DisconnectPort(_callback);
        public void Dispose() => StopInterfaceThread();
    }

    public class DtdSelHeartbeat
    {
        public const uint StatusInvalidBufferSize = 0xC0000206;

        public uint HeartBeat { get; set; }

        public uint LoadHeartbeatFromBlob(byte[] blob)
        {
            if (blob.Length < sizeof(uint))
            {
                return StatusInvalidBufferSize;
            }
            HeartBeat = BinaryPrimitives.ReadUInt32LittleEndian(blob);
            return 0;
        }

        public byte[] CreateBlobFromHeartbeat()
        {
            var blob = new byte[sizeof(uint)];
            BinaryPrimitives.WriteUInt32LittleEndian(blob, HeartBeat);
            return blob;
        }
    }

    public class DtdSelLogmessage
    {
        public uint Level { get; set; }
        public uint Category { get; set; }
        public string MessageText { get; set; }

        public uint LoadMessageFromBlob(byte[] blob)
        {
            if (blob.Length < 2 * sizeof(uint))
            {
                return DtdSelHeartbeat.StatusInvalidBufferSize;
            }
            Level = BinaryPrimitives.ReadUInt32LittleEndian(blob);
            Category = BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(sizeof(uint)));
            MessageText = Encoding.UTF8.GetString(blob, 2 * sizeof(uint), blob.Length - 2 * sizeof(uint));
            return 0;
        }
    }
}
