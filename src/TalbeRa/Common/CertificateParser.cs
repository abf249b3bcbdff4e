using System;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace TalbeRa.Common
{
    /// <summary>
    /// Parses DER or PEM certificate bytes with one shared BouncyCastle parser, one call at a time;
    /// empty input throws.
    /// </summary>
    internal class CertificateParser
    {
        protected static readonly X509CertificateParser _parser = new X509CertificateParser();

        public virtual X509Certificate Parse(byte[] certificateBody)
        {
            if (certificateBody == null || certificateBody.Length < 1)
                throw new ArgumentNullException(nameof(certificateBody));

            // Returns null rather than throwing when the bytes hold no certificate.
            lock (_parser)
                return _parser.ReadCertificate(certificateBody);
        }
    }
}
