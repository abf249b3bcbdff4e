using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;


namespace TalbeRa.ServiceCore
{
    internal class SelfSignedCertificateGenerator
    {
        /// <summary>
        /// One SecureRandom is shared by every instance and static method here: key generation,
        /// serial numbers, signing and PKCS#12 salts.
        /// </summary>
        private static readonly SecureRandom random = new SecureRandom();

        // As a Unified Security Solution provider, Bouncy Castle Java 
        // makes 3DES-CBC as its default private key encryption algorithm 
        // when using OpenSSL PEM encoding generator.
        public static readonly DerObjectIdentifier Pkcs12KeyEncryptionAlgorithm = PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc;
        /// <summary>
        /// Certificate bags use the same 3DES PBE scheme as key bags.
        /// </summary>
        public static readonly DerObjectIdentifier Pkcs12CertificateEncryptionAlgorithm = PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc;

        /// <summary>
        /// Генерирует последовательность ASCII char в диапазоне [A-Za-z0-9+/]
        /// </summary>
        /// <param name="minimalLength"></param>
        /// <param name="maximalLength"></param>
        /// <returns></returns>
        public static string RandomString(int minimalLength, int maximalLength)
        {
            // Base64 of n bytes has at least n characters before any padding, so cutting to no
            // more than maximalLength characters never reaches an '='.
            byte[] initialData = new byte[maximalLength];
            random.NextBytes(initialData);

            // Разные длины строки достигаются простой обрезкой объекта string
            int length = minimalLength;
            // random.Next(delta) returns 0 to delta-1, so the length falls between minimalLength
            // and maximalLength-1. For example, (8, 12) encodes 12 bytes to 16 characters and
            // keeps 8 to 11 of them. When minimalLength is not below maximalLength, exactly
            // minimalLength characters are taken.
            if (minimalLength < maximalLength)
            {
                int delta = maximalLength - minimalLength;
                length = (minimalLength + random.Next(delta));
            }

            // If minimalLength exceeds the encoded length, Substring throws
            // ArgumentOutOfRangeException.
            return System.Convert.ToBase64String(initialData).Substring(0, length);
        }

        public static byte[] ConvertFromWeakPKCS12(byte[] oldEncrypted, string password)
        {
            using (MemoryStream newStream = new MemoryStream())
            {
                try
                {
                    // Whatever the source container used, the key and certificate encryption on
                    // save come from the two fields above.
                    Pkcs12Store pkcs =  new Pkcs12StoreBuilder()
                                .SetKeyAlgorithm(Pkcs12KeyEncryptionAlgorithm)
                                .SetCertAlgorithm(Pkcs12CertificateEncryptionAlgorithm)
                                .Build();

                    using (MemoryStream old = new MemoryStream(oldEncrypted))
                    {
                        // Load needs the correct password. The same password then protects the
                        // re-saved store.
                        pkcs.Load(old, password.ToCharArray());
                        pkcs.Save(newStream, password.ToCharArray(), random);
                    }

                }
                catch (Exception ex)
                {
                    // Any failure, wrong password or malformed data alike, is wrapped in a plain
                    // Exception with the cause as inner exception.
                    throw new Exception("Failed to ConvertFromWeakPKCS12()", ex);
                }

                return newStream.ToArray();
            } 
        }


        private AsymmetricCipherKeyPair? caKeyPair;

        private X509Certificate? caCertificate;

        private Pkcs12Store? servicePkcs12Store;


        /// <summary>
        /// The CA runs first because the server certificate's issuer, authority key identifier and
        /// signature all come from caCertificate and caKeyPair.
        /// </summary>
        public void Generate(string caDName = "CN=TalbeRa local CA,O=Local,OU=Local,C=Local" )
        {
            GenerateCaCertificate(caDName);
            GenerateServerCertificate();
        }


        /// <summary>
        /// The password only protects this export. servicePkcs12Store is null until Generate has
        /// run.
        /// </summary>
        public byte[] ExportServicePkcs12Store(string password)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                servicePkcs12Store.Save(ms, password.ToCharArray(), random);
                return ms.ToArray();
            }
        }


        public byte[] ExportCaCertificate()
        {
            // Returns the DER encoding of the CA certificate. caCertificate is null until Generate
            // has run.
            return caCertificate.GetEncoded();
        }


        private void GenerateCaCertificate(string? caDName)
        {
            X509V3CertificateGenerator cerGen = new X509V3CertificateGenerator();

            // Critical key usage limits the CA key to signatures, certificate signing and CRL
            // signing.
            cerGen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            cerGen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true)); // is CRITICAL 'Basic Constraints cA: TRUE' ???

            // The serial is random, between 1 and Int64.MaxValue, so every run gives a new serial.
            BigInteger serialNumber = BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(Int64.MaxValue), random);

            cerGen.SetSerialNumber(serialNumber);

            // Issuer and subject are the same name, which makes the certificate self-signed. Both
            // validity bounds use UTC, ten years apart.
            X509Name talbeRaCaDN = new X509Name(caDName);
            cerGen.SetIssuerDN(talbeRaCaDN);
            cerGen.SetSubjectDN(talbeRaCaDN);

            DateTime notBefore = DateTime.UtcNow;
            DateTime notAfter = notBefore.AddYears(10);

            cerGen.SetNotBefore(notBefore);
            cerGen.SetNotAfter(notAfter);
            
            ECKeyPairGenerator eckpgen = new ECKeyPairGenerator("ECDSA");
            // Strength 256 makes the generator use its default 256-bit curve.
            eckpgen.Init(new KeyGenerationParameters(random, /*Strength*/256));

            caKeyPair = eckpgen.GenerateKeyPair();
            cerGen.SetPublicKey(caKeyPair.Public);


            const string SIGN_ALGORITHM_MODE_DOWNSTREAM = "SHA256WITHECDSA";

            // Ref: https://msdn.microsoft.com/en-us/library/windows/desktop/ee309387(v=vs.85).aspx
            SubjectKeyIdentifier subKeyId = new SubjectKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(caKeyPair.Public));
            // The subject key identifier is derived from the CA public key so that issued
            // certificates can point back to it.
            cerGen.AddExtension(X509Extensions.SubjectKeyIdentifier.Id, false, subKeyId);

            // The CA signs its own certificate with its freshly generated private key.
            Asn1SignatureFactory signFactory = new Asn1SignatureFactory(SIGN_ALGORITHM_MODE_DOWNSTREAM, caKeyPair.Private, random);
            caCertificate = cerGen.Generate(signFactory);

        }


        private void GenerateServerCertificate()
        {
            X509V3CertificateGenerator cerGen = new X509V3CertificateGenerator();

            // BasicConstraints false, marked critical, stops the server certificate from acting as
            // a CA.
            cerGen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));

            // Critical extended key usage allows both TLS server and TLS client authentication.
            cerGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(
                KeyPurposeID.id_kp_serverAuth,
                KeyPurposeID.id_kp_clientAuth));

            cerGen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(
                KeyUsage.DigitalSignature |
                KeyUsage.KeyEncipherment));

            // SubjectAlternativeName: IP-адреса уходят в IPv6 :-( 
            Asn1Encodable[] subjectAlternativeApNames = {
                new GeneralName(GeneralName.DnsName, "localhost"),
                new GeneralName(GeneralName.IPAddress, "127.0.0.1"),
            };

            // The subject alternative names carry the DNS name localhost and the IP address
            // 127.0.0.1.
            DerSequence subjectAlternativeNames = new DerSequence(subjectAlternativeApNames);
            cerGen.AddExtension(X509Extensions.SubjectAlternativeName, false, subjectAlternativeNames);	

            // serialNumber может быть таким же соновление структуры сертификата (AppleWebKit)
            BigInteger serialNumber = BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(Int64.MaxValue), random);
            cerGen.SetSerialNumber(serialNumber);

            const string SERVER_CERT_SUBJECT_DN = "CN=127.0.0.1,O=Local,OU=Local,C=Local";
            X509Name serverDN = new X509Name(SERVER_CERT_SUBJECT_DN);

            // The issuer must equal the CA subject so that a chain can be built to the CA
            // certificate.
            cerGen.SetIssuerDN(caCertificate.SubjectDN);
            cerGen.SetSubjectDN(serverDN);

            DateTime notBefore = DateTime.UtcNow;
            DateTime notAfter = notBefore.AddYears(10);

            cerGen.SetNotBefore(notBefore);
            cerGen.SetNotAfter(notAfter);

            // Ref: https://tools.ietf.org/html/rfc6960#section-2.1
            AuthorityKeyIdentifier keyId = new AuthorityKeyIdentifier(
                caCertificate.CertificateStructure.SubjectPublicKeyInfo,
                new GeneralNames(new GeneralName(caCertificate.SubjectDN)), caCertificate.SerialNumber);

            cerGen.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, keyId);

            // server key pair
            ECKeyPairGenerator eckpgen = new ECKeyPairGenerator("ECDSA");
            eckpgen.Init(new KeyGenerationParameters(random, /*Strength*/256));
            AsymmetricCipherKeyPair ecKeyPair = eckpgen.GenerateKeyPair();
            cerGen.SetPublicKey(ecKeyPair.Public);

            // The server certificate gets its own key pair but is signed with the CA private key.
            Asn1SignatureFactory  signFactory = new Asn1SignatureFactory("SHA256WITHECDSA", caKeyPair.Private, random);
            X509Certificate legacyTlsCertificate = cerGen.Generate(signFactory);

            // NOTE: не DER формат
            servicePkcs12Store = new Pkcs12StoreBuilder().Build();
            X509CertificateEntry serverCertificate = new X509CertificateEntry(legacyTlsCertificate);
            // The certificate and key entries share one alias, the subject DN string. The key
            // entry's chain holds only the server certificate, not the CA.
            servicePkcs12Store.SetCertificateEntry(SERVER_CERT_SUBJECT_DN, serverCertificate);
            servicePkcs12Store.SetKeyEntry(SERVER_CERT_SUBJECT_DN, new AsymmetricKeyEntry(ecKeyPair.Private), new X509CertificateEntry[] 
                { 
                    serverCertificate
                });
        }
    };
}
