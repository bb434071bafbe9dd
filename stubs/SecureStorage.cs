// Replacement for the agent's secure storage and signing key: named values kept through an
// IDataStorage, here an XML file, and an RSA signing key kept in that storage. The agent's own
// storage also protects the values it keeps; this one keeps them in plain base64.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Torritix.TrustedDevice.SelCrypt.Interfaces;

namespace Torritix.TrustedDevice.SelCrypt.Interfaces
{
    public interface IDataStorage
    {
        void Open(string location);
        byte[] Read(string name);
        void Write(string name, byte[] value);
    }

    public interface ISecureStorage : IDisposable
    {
        string StorageParameterName { get; }
        string StorageOpenString { get; }
        void Initialize(Dictionary<string, object> parameters);

        /// <exception cref="KeyNotFoundException">No value has that name.</exception>
        byte[] Read(string name);
        void Write(string name, byte[] value);
    }
}

namespace Torritix.TrustedDevice.SelCrypt
{
    public class SecureStorage : ISecureStorage
    {
        private IDataStorage _dataStorage;

        public string StorageParameterName => "DataStorage";
        public string StorageOpenString => "OpenString";

        public void Initialize(Dictionary<string, object> parameters)
        {
            _dataStorage = (IDataStorage)parameters[StorageParameterName];
            _dataStorage.Open((string)parameters[StorageOpenString]);
        }

        public byte[] Read(string name) => _dataStorage.Read(name);
        public void Write(string name, byte[] value) => _dataStorage.Write(name, value);

        // Nothing is held open: the data storage writes each value as it is given.
        public void Dispose()
        {
        }
    }

    public class XmlDataStorage : IDataStorage
    {
        private string _path;
        private XElement _values;

        public void Open(string location)
        {
            _path = location;
            _values = File.Exists(location) ? XElement.Load(location) : new XElement("values");
        }

        public byte[] Read(string name)
        {
            var value = Find(name).FirstOrDefault() ?? throw new KeyNotFoundException($"No value {name} in {_path}");
            return Convert.FromBase64String(value.Value);
        }

        public void Write(string name, byte[] value)
        {
            Find(name).Remove();
            _values.Add(new XElement("value", new XAttribute("name", name), Convert.ToBase64String(value)));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            _values.Save(_path);
        }

        private IEnumerable<XElement> Find(string name) => _values.Elements("value").Where(e => (string)e.Attribute("name") == name);
    }
}

namespace Torritix.TrustedDevice.SecureEventLog.Cryptography
{
    public class RsaSigningKey
    {
        private readonly RSA _rsa;

        public RsaSigningKey(int keyLengthInBits)
        {
            _rsa = RSA.Create(keyLengthInBits);
        }

        public RSAParameters PrivateKey => _rsa.ExportParameters(true);

        public void Open(ISecureStorage storage, string name) => _rsa.ImportRSAPrivateKey(storage.Read(name), out _);
        public void Create(ISecureStorage storage, string name) => storage.Write(name, GetBytes());
        public byte[] GetBytes() => _rsa.ExportRSAPrivateKey();
    }
}
