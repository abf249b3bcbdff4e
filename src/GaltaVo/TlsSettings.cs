using TalbeRa.ServiceCore;
using Newtonsoft.Json;
using System;

namespace GaltaVo
{
    /// <summary>
    /// The local services' TLS material as stored under "tls": the service's PKCS#12 container,
    /// its password encrypted, and the local CA certificate that a user installs.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class TlsSettings
    {
        [JsonProperty("pkcs12", Required = Required.Always)]
        public byte[] Pkcs12 { get; private set; }

        [JsonProperty("pkcs12Password", Required = Required.Always)]
        public string Pkcs12Password { get; private set; }

        [JsonProperty("caCertificate", Required = Required.Always)]
        public byte[] CACertificateBody { get; private set; }

        /// <summary>
        /// Generates a new CA and service key pair; the container's password is random, of
        /// minPasswordLength to maxPasswordLength characters, and is stored encrypted by
        /// encrypt. Returns the plain password with the settings.
        /// </summary>
        public static Tuple<string, TlsSettings> Generate(Func<string, byte[], string> encrypt, int minPasswordLength, int maxPasswordLength)
        {
            var generator = new SelfSignedCertificateGenerator();
            generator.Generate();
            string password = SelfSignedCertificateGenerator.RandomString(minPasswordLength, maxPasswordLength);
            return Tuple.Create(password, new TlsSettings
            {
                Pkcs12 = generator.ExportServicePkcs12Store(password),
                Pkcs12Password = encrypt(password, null),
                CACertificateBody = generator.ExportCaCertificate()
            });
        }
    }
}
