/*
 * Extends DeviceEntry with a KSF byte identifier and an optional certificate file name. One
 * constructor builds the entry from an X.509 certificate and its device encoding. The other builds
 * it from raw public key bytes plus a signature algorithm OID.
 */
using TalbeRa.Common;
using Org.BouncyCastle.X509;
using System.Linq;

namespace TalbeRa.ServiceCore
{
    internal class EvrivexDeviceEntry : DeviceEntry
    {
        public byte KsfID { get; }
        public byte[]? CertificateFileName { get; }

        public EvrivexDeviceEntry(string id,
            X509Certificate certificate,
            byte[] certificateDeviceEncoded,
            byte ksfID,
            byte[]? certificateFileName)
            :base(id, certificate, certificateDeviceEncoded)
        {
            if (certificateFileName != null)
            {
                // The file name is copied, so later changes to the caller's array do not reach
                // this entry. When it is null the property stays null.
                CertificateFileName = certificateFileName.ToArray();
            }
            KsfID = ksfID;
        }

        public EvrivexDeviceEntry(string id, byte ksfID, byte[] publicKeyBytes, string signAlgorithmOID)
            :base (id, publicKeyBytes)
        {
            KsfID = ksfID;
            // SignAlgorithmOID is set on the base class, and only this constructor sets it.
            SignAlgorithmOID = signAlgorithmOID;
        }
    }
}
