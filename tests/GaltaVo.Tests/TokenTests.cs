/*
 * Tests the device layer against TestToken's in-memory token: listing, PIN checks and the attempt
 * counter, key generation for three algorithm OIDs, certificate import, and digest signing checked
 * with BouncyCastle. Further tests cover pool reuse after a card is swapped, value equality of
 * ByteVector as a set key, and the length byte of the APDUs sent for a GOST checksum check, which
 * a recording reader captures. Every token test builds its own TestToken and disposes it, so no
 * token or pool state carries between tests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;
using SolriLor;
using Xunit;

namespace GaltaVo.Tests
{
    public class TokenTests
    {
        [Fact]
        public async Task ListsTheTokenWithItsIdAndReader()
        {
            using (var token = new TestToken())
            using (var devices = await token.Pool.ListDevices(CancellationToken.None))
            {
                var json = JObject.Parse(Assert.Single(devices).Value.ToJson());
                Assert.Equal("1020304050607080", (string)json["Id"]);
                Assert.Equal(TestToken.ReaderName, (string)json["ReaderName"]);
            }
        }

        [Fact]
        public async Task VerifiesTheRightPinAndCountsAWrongOne()
        {
            using (var token = new TestToken())
            using (var device = await token.Device())
            {
                Assert.True(await device.Value.VerifyPIN(TestToken.Pin, CancellationToken.None));
                int before = await device.Value.GetLoginAttemptsLeft(CancellationToken.None);
                Assert.False(await device.Value.VerifyPIN("000000", CancellationToken.None));
                // One wrong PIN must lower the attempts left by exactly one.
                Assert.Equal(before - 1, await device.Value.GetLoginAttemptsLeft(CancellationToken.None));
            }
        }

        [Theory]
        [InlineData("1.2.398.3.10.1.1.2.3.2", 131)]
        [InlineData("1.2.398.3.10.1.1.1.2", 66)]
        [InlineData(TestToken.Rsa, 270)]
        public async Task GeneratesAKeyPairForEachAlgorithm(string oid, int publicKeyLength)
        {
            using (var token = new TestToken())
            using (var device = await token.Device())
            {
                // A key size of 0 is passed, so the expected public key lengths come from the
                // token's own key generation.
                var first = await device.Value.GenerateEntry(TestToken.Pin, new AlgorithmIdentifier(new DerObjectIdentifier(oid)), 0, CancellationToken.None);
                var second = await device.Value.GenerateEntry(TestToken.Pin, new AlgorithmIdentifier(new DerObjectIdentifier(oid)), 0, CancellationToken.None);
                // Entry ids on a fresh token are single characters counted from 1 in the order the
                // keys are generated.
                Assert.Equal("\u0001", first.Id);
                Assert.Equal("\u0002", second.Id);
                Assert.Equal(publicKeyLength, first.PublicKeyBytes.Length);
                Assert.NotEqual(first.PublicKeyBytes, second.PublicKeyBytes);
            }
        }

        [Fact]
        public async Task ImportsACertificateOnlyForItsOwnKey()
        {
            using (var token = new TestToken())
            using (var device = await token.Device())
            {
                var entry = await token.SigningEntry();
                Assert.NotNull(entry);
                // ListEntries with a null filter must return exactly the one entry that
                // SigningEntry created.
                var listed = Assert.Single(await device.Value.ListEntries(null, CancellationToken.None));
                Assert.Equal(entry.SerialNumber, listed.SerialNumber);

                var foreignKey = GeneratorUtilities.GetKeyPairGenerator("RSA");
                foreignKey.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 1024));
                var foreign = token.Issue(Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(foreignKey.GenerateKeyPair().Public));
                // A certificate for a key that is not on the token is refused with false rather
                // than an exception.
                Assert.False(await device.Value.ImportCertificate(TestToken.Pin, foreign.CertificateStructure.SignatureAlgorithm,
                    foreign.CertificateStructure.SubjectPublicKeyInfo.PublicKey.GetBytes(), TestToken.Gzip(foreign.GetEncoded()), CancellationToken.None));

                var generated = await device.Value.GenerateEntry(TestToken.Pin, new AlgorithmIdentifier(new DerObjectIdentifier(TestToken.Rsa)), 2048, CancellationToken.None);
                var own = token.Issue(new SubjectPublicKeyInfo(new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), generated.PublicKeyBytes));
                // A certificate for the token's own new key, given the wrong PIN, must throw
                // instead of returning false.
                await Assert.ThrowsAnyAsync<System.Exception>(() => device.Value.ImportCertificate("000000", own.CertificateStructure.SignatureAlgorithm,
                    generated.PublicKeyBytes, TestToken.Gzip(own.GetEncoded()), CancellationToken.None));
            }
        }

        [Fact]
        public async Task SignsADigestThatTheCertificateKeyVerifies()
        {
            using (var token = new TestToken())
            using (var device = await token.Device())
            {
                var entry = await token.SigningEntry();
                var data = System.Text.Encoding.UTF8.GetBytes("document");
                var digest = DigestUtilities.CalculateDigest("SHA-256", data);
                var signature = await device.Value.SignDigest(TestToken.Pin, entry, digest, CancellationToken.None);

                // The verifier hashes data with SHA-256 itself, so the check passes only if
                // SignDigest signed that very digest in the form SHA256WITHRSA expects.
                var verifier = SignerUtilities.GetSigner("SHA256WITHRSA");
                verifier.Init(false, entry.Certificate.GetPublicKey());
                verifier.BlockUpdate(data, 0, data.Length);
                Assert.True(verifier.VerifySignature(signature));
            }
        }

        [Fact]
        public async Task KeepsTheNewCardPooledWhenTheSwappedOutOneIsReleased()
        {
            using (var token = new TestToken())
            {
                // swappedOut is kept outside a using block so that it can be released only after
                // the stub reader's card has been replaced.
                var swappedOut = await token.Device();
                ((GaltaVo.Tests.Stubs.InMemoryPCSC)token.Pool.PCSCInterface).Readers[TestToken.ReaderName] = new GaltaVo.Tests.Stubs.InMemoryToken(TestToken.Pin, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
                using (var swappedIn = token.Pool.AcquireDevice(TestToken.ReaderName, CancellationToken.None))
                {
                    swappedOut.Dispose();
                    using (var again = token.Pool.AcquireDevice(TestToken.ReaderName, CancellationToken.None))
                        Assert.Same(swappedIn, again);
                }
            }
        }

        [Fact]
        public void FindsASeparatelyBuiltPathAsAKey()
        {
            // The set lookup works only if two separately built ByteVectors with the same bytes
            // are equal and hash alike.
            var paths = new HashSet<ByteVector> { new ByteVector(new byte[] { 0x3F, 0x00 }) };
            Assert.Contains(new ByteVector(new byte[] { 0x3F, 0x00 }), paths);
        }

        [Fact]
        public void VerifiesAChecksumOfWholeBlocksInCommandsThatFitTheirLengthByte()
        {
            var reader = new RecordingReader();
            var key = new KSF_GOST28147(new KSF_GOST28147(1, KSFOption.GOST28147_ECB, Role.User, new ByteVector(new byte[] { 0x3F, 0x00 })), new Evrivex(reader.ReaderName, reader));
            // 248 bytes is a whole number of blocks (31 of 8 bytes), and the checksum is 4 bytes.
            Assert.True(key.VerifyCryptographicChecksum(new ByteVector(248, 0x55), new ByteVector(4, 0x01)));
            // Each recorded command must be 5 header bytes (CLA, INS, P1, P2, Lc) plus exactly Lc
            // data bytes, with no Le byte after them.
            Assert.All(reader.Commands, command => Assert.Equal(5 + command[4], command.Length));
        }

        private class RecordingReader : ISmartCardReader
        {
            public readonly List<byte[]> Commands = new List<byte[]>();

            public ByteVector CardATR => new ByteVector();

            public string ReaderName => "Recording Reader";

            public ByteVector TransmitAPDU(ByteVector request)
            {
                Commands.Add(request.ToByteArray());
                // Every command gets the success status 90 00, so the key check never fails on a
                // card error.
                return new ByteVector(new byte[] { 0x90, 0x00 });
            }

            public void Dispose()
            {
            }
        }
    }
}
