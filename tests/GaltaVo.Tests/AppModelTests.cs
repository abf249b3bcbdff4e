/*
 * Tests four pieces of the app model, each on its own. The first builds TLS settings and checks
 * that the decrypted password opens the PKCS#12 and that its certificate really chains to the CA.
 * The next two check PincodeEncrypter's round trip and tamper detection, and how
 * TranslatableException.QueryContents finds a pattern inside wrappers. The last takes a signing
 * entry and a device from a TestToken, pushes a KnownDevice through Newtonsoft JSON and compares
 * what comes back.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Org.BouncyCastle.Pkcs;
using TalbeRa.ServiceCore;
using Xunit;

namespace GaltaVo.Tests
{
    public class AppModelTests
    {
        [Fact]
        public void GeneratedTlsSettingsOpenWithTheDecryptedPasswordAndChainToTheCa()
        {
            // Only the second item of the returned tuple is used. The PKCS#12 password is stored
            // encrypted with StringEncrypt, so it must be decrypted with StringDecrypt before the
            // key pair can open.
            var tls = TlsSettings.Generate(PincodeEncrypter.StringEncrypt, 10, 20).Item2;
            var keyPair = new Pkcs12KeyPair(tls.Pkcs12, PincodeEncrypter.StringDecrypt(tls.Pkcs12Password));
            Assert.True(keyPair.Certificate.HasPrivateKey);
            var ca = new System.Security.Cryptography.X509Certificates.X509Certificate2(tls.CACertificateBody);
            // This compares names only. The next lines check that the CA's key actually signed the
            // certificate.
            Assert.Equal(ca.Subject, keyPair.Certificate.Issuer);
            var server = new Org.BouncyCastle.X509.X509Certificate(keyPair.Certificate.RawData);
            // Verify throws when the signature does not match the CA's public key, so a wrong
            // signer fails the test without an assert.
            server.Verify(new Org.BouncyCastle.X509.X509Certificate(tls.CACertificateBody).GetPublicKey());
        }

        [Fact]
        public void PincodeEncrypterRoundTripsAndRefusesATamperedText()
        {
            var encrypted = PincodeEncrypter.StringEncrypt("123456", null);
            Assert.NotEqual("123456", encrypted);
            Assert.Equal("123456", PincodeEncrypter.StringDecrypt(encrypted));
            var tampered = Convert.FromBase64String(encrypted);
            // XOR with 0x55 always changes the byte. Decryption must then throw a
            // CryptographicException rather than return some other text.
            tampered[tampered.Length / 2] ^= 0x55;
            Assert.ThrowsAny<CryptographicException>(() => PincodeEncrypter.StringDecrypt(Convert.ToBase64String(tampered)));
        }

        [Fact]
        public void QueryContentsFindsTheKeyThroughWrappersAndCancellations()
        {
            var wrappedCancel = new TranslatableException("rkErrorDevicesList", string.Empty, new OperationCanceledException());
            // The outer translatable exception's pattern wins over the cancellation inside it, and
            // the AggregateException around it is looked through.
            Assert.Equal("rkErrorDevicesList", TranslatableException.QueryContents(new AggregateException(wrappedCancel)).translationPattern);
            Assert.Equal("rkErrorCanceled", TranslatableException.QueryContents(new AggregateException(new TaskCanceledException())).translationPattern);
            var plain = TranslatableException.QueryContents(new InvalidOperationException("broken"));
            // An exception that carries no pattern gives an empty pattern, and its message goes
            // into details.
            Assert.Equal(string.Empty, plain.translationPattern);
            Assert.Contains("broken", plain.details);
        }

        [Fact]
        public async Task AKnownDeviceRoundTripsAsJson()
        {
            using (var token = new TestToken())
            {
                var entry = await token.SigningEntry();
                using (var device = await token.Device())
                {
                    // AuthEntry is passed as null, and it must still be null after the JSON round
                    // trip.
                    var known = new KnownDevice(device.Value, null, entry, PincodeEncrypter.StringEncrypt(TestToken.Pin, null));
                    var read = JsonConvert.DeserializeObject<KnownDevice>(JsonConvert.SerializeObject(known));
                    Assert.Equal(known, read);
                    Assert.Equal("1020304050607080", read.DeviceId);
                    Assert.Null(read.AuthEntry);
                    // The certificate is parsed with the token pool's parser before its serial
                    // number is compared with the entry the object was built from.
                    read.SignEntry.ParseCertificate(token.Pool.CertificateParser);
                    Assert.Equal(entry.Certificate.SerialNumber, read.SignEntry.Certificate.SerialNumber);
                    Assert.Equal(TestToken.Pin, PincodeEncrypter.StringDecrypt(read.PINCode));
                }
            }
        }
    }
}
