/*
 * Sets up a device pool over an in-memory PC/SC stub with one reader holding one in-memory token,
 * plus a fresh 2048-bit RSA CA key for each instance. Device() hands out a retained reference
 * taken from the pool's listing, and the caller must dispose it. SigningEntry builds on Device()
 * and Issue: it generates a key on the token, has the CA certify its public key, imports the
 * gzipped certificate, and reads the entry back by id. The assembly attribute turns off parallel
 * test runs for the whole test assembly. Dispose releases the pool.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using GaltaVo.Tests.Stubs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TalbeRa.Common;
using TalbeRa.ServiceCore;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GaltaVo.Tests
{
    /// <summary>
    /// A DevicePool joined as App joins it, with EvrivexDevice.Factory, over one stand-in reader
    /// and token, and an RSA test CA that issues certificates for the token's keys.
    /// </summary>
    internal class TestToken : IDisposable
    {
        /// <summary>
        /// The PIN the token is created with; the tests pass it to every PIN-protected call.
        /// </summary>
        public const string Pin = "123456";
        public const string ReaderName = "Stand-in Reader 0";
        /// <summary>
        /// The sha256WithRSAEncryption OID; it is also passed to GenerateEntry to ask for an RSA
        /// key.
        /// </summary>
        public const string Rsa = "1.2.840.113549.1.1.11";

        /// <summary>
        /// TokenTests expects these eight bytes to show up as the device Id "1020304050607080".
        /// </summary>
        public readonly InMemoryToken Token = new InMemoryToken(Pin, new byte[] { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80 });
        public readonly DevicePool Pool;
        private readonly AsymmetricCipherKeyPair _caKey;

        public TestToken()
        {
            var pcsc = new InMemoryPCSC();
            pcsc.Readers[ReaderName] = Token;
            Pool = new DevicePool(pcsc, new CertificateParserZipped(), new DeviceEntryCache(), EvrivexDevice.Factory);
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            // A new 2048-bit key pair is generated in every constructor, so each TestToken is
            // costly to build.
            _caKey = generator.GenerateKeyPair();
        }

        public async Task<DeviceReference> Device()
        {
            using (var devices = await Pool.ListDevices(CancellationToken.None))
            {
                // The reference is retained before the using block disposes the listing, so it
                // stays valid for the caller, who must dispose it.
                devices[0].Retain();
                return devices[0];
            }
        }

        /// <summary>
        /// A certificate for the public key, signed by the test CA under sha256WithRSAEncryption,
        /// with the key usage that a signing certificate has.
        /// </summary>
        public X509Certificate Issue(SubjectPublicKeyInfo publicKey)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(new X509Name("CN=Test CA"));
            generator.SetSubjectDN(new X509Name("CN=Test Signer,O=Test"));
            // The certificate is valid from one day before now to thirty days after.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(PublicKeyFactory.CreateKey(publicKey));
            // The extension is marked critical.
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _caKey.Private));
        }

        public static byte[] Gzip(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // The GZipStream must be closed by its using block before ToArray; otherwise the
                // compressed tail would not yet be written to output.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// A new RSA key on the token with its certificate imported; returns the listed entry.
        /// </summary>
        public async Task<DeviceEntry> SigningEntry()
        {
            using (var device = await Device())
            {
                var generated = await device.Value.GenerateEntry(Pin, new AlgorithmIdentifier(new Org.BouncyCastle.Asn1.DerObjectIdentifier(Rsa)), 2048, CancellationToken.None);
                // Wraps the token's raw public key bytes as an rsaEncryption SubjectPublicKeyInfo
                // with NULL parameters, so Issue can read the key.
                var certificate = Issue(new SubjectPublicKeyInfo(new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, Org.BouncyCastle.Asn1.DerNull.Instance), generated.PublicKeyBytes));
                // The public key bytes let the device match the certificate to the key that was
                // just generated.
                await device.Value.ImportCertificate(Pin, certificate.CertificateStructure.SignatureAlgorithm, generated.PublicKeyBytes, Gzip(certificate.GetEncoded()), CancellationToken.None);
                return await device.Value.GetEntryById(generated.Id, null, CancellationToken.None);
            }
        }

        public void Dispose()
        {
            Pool.Dispose();
        }
    }
}
