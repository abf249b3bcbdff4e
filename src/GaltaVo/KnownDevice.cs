using TalbeRa.Common;
using Newtonsoft.Json;
using System;
using System.Linq;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace GaltaVo
{
    /// <summary>
    /// A paired token: its id, its PIN encrypted by PincodeEncrypter, and the stored
    /// authentication and signing entries. Stored inside "devices" of application.settings.json
    /// and compared by value.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class KnownDevice
    {
        [JsonProperty("deviceId", Required = Required.Always)]
        public string DeviceId { get; private set; }

        [JsonProperty("pin")]
        public string PINCode { get; private set; }

        [JsonProperty("auth")]
        public KnownDeviceEntry AuthEntry { get; private set; }

        [JsonProperty("sign")]
        public KnownDeviceEntry SignEntry { get; private set; }

        public KnownDevice()
        {
        }

        /// <summary>
        /// Copies what it needs, so the device and entries may be disposed afterwards.
        /// </summary>
        internal KnownDevice(Device device, DeviceEntry auth, DeviceEntry sign, string encryptedPin)
        {
            DeviceId = device?.Id ?? throw new ArgumentNullException(nameof(device));
            PINCode = encryptedPin;
            AuthEntry = auth == null ? null : new KnownDeviceEntry(auth);
            SignEntry = sign == null ? null : new KnownDeviceEntry(sign);
        }

        public KnownDevice(KnownDevice source)
        {
            DeviceId = source.DeviceId;
            PINCode = source.PINCode;
            AuthEntry = source.AuthEntry == null ? null : new KnownDeviceEntry(source.AuthEntry);
            SignEntry = source.SignEntry == null ? null : new KnownDeviceEntry(source.SignEntry);
        }

        public override bool Equals(object obj)
        {
            return obj is KnownDevice other
                && DeviceId == other.DeviceId && PINCode == other.PINCode
                && Equals(AuthEntry, other.AuthEntry) && Equals(SignEntry, other.SignEntry);
        }

        public override int GetHashCode()
        {
            return DeviceId?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// A stored entry of a paired token: its id on the token and the certificate as the token
    /// stores it; Certificate is parsed from that body.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class KnownDeviceEntry
    {
        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; private set; }

        [JsonProperty("certificate", Required = Required.Always)]
        public byte[] CertificateDeviceEncoded { get; private set; }

        public X509Certificate Certificate { get; private set; }

        public KnownDeviceEntry()
        {
        }

        internal KnownDeviceEntry(DeviceEntry entry)
        {
            Id = entry.Id;
            CertificateDeviceEncoded = entry.CertificateDeviceEncoded?.ToArray();
            Certificate = entry.Certificate;
        }

        public KnownDeviceEntry(KnownDeviceEntry source)
        {
            Id = source.Id;
            CertificateDeviceEncoded = source.CertificateDeviceEncoded?.ToArray();
            Certificate = source.Certificate;
        }

        internal void ParseCertificate(CertificateParser certificateParser)
        {
            Certificate = certificateParser.Parse(CertificateDeviceEncoded) ?? throw new Exception($"Failed to parse certificate: {Id}");
        }

        public override bool Equals(object obj)
        {
            return obj is KnownDeviceEntry other && Id == other.Id
                && (CertificateDeviceEncoded ?? new byte[0]).SequenceEqual(other.CertificateDeviceEncoded ?? new byte[0]);
        }

        public override int GetHashCode()
        {
            return Id?.GetHashCode() ?? 0;
        }
    }
}
