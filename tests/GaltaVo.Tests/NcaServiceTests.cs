/*
 * Talks to the service's wss endpoint on 13579 using module/method/args JSON requests. Each Call
 * opens a connection, reads and drops the greeting frame, then sends one request. Replies from the
 * commonUtils, basics, extensions and esedo modules are checked with the Verify helpers against
 * the fixture's token entry and timestamp certificate. The tests also cover error codes and
 * messages. Some tests change the shared fixture's Selector flags, so a flag left set would leak
 * into other tests of the Services collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

namespace GaltaVo.Tests
{
    [Collection("Services")]
    public class NcaServiceTests
    {
        private const string CommonUtils = "kz.gov.pki.knca.commonUtils";
        private const string Basics = "kz.gov.pki.knca.basics";
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("document to sign");
        private static readonly string Data64 = Convert.ToBase64String(Data);
        private readonly ServiceFixture _services;

        public NcaServiceTests(ServiceFixture services)
        {
            _services = services;
        }

        private static JObject Call(object request)
        {
            using (var client = ServiceFixture.Connect("wss://127.0.0.1:13579/"))
            {
                // The server sends a greeting frame on connect. It is read and dropped so that
                // Call returns the reply to its own request.
                client.Receive();
                return JObject.Parse(client.Call(JsonConvert.SerializeObject(request)));
            }
        }

        /// <summary>
        /// Args are serialized with their JSON types, so passing a number where the service expects
        /// text gives a bad-argument reply.
        /// </summary>
        private static JObject Call(string module, string method, params object[] args) => Call(new { module, method, args });

        private static byte[] Result64(JObject reply)
        {
            // Code "200" marks success, and the base64 result is in responseObject. On failure the
            // whole reply is shown in the assert message.
            Assert.True((string)reply["code"] == "200", reply.ToString());
            return Convert.FromBase64String((string)reply["responseObject"]);
        }

        [Fact]
        public void GreetsEchoesTheHeartbeatAndClosesOnAFrameThatIsNoRequest()
        {
            using (var client = ServiceFixture.Connect("wss://127.0.0.1:13579/"))
            {
                // The greeting comes first and carries version "1.3".
                Assert.Equal("1.3", (string)JObject.Parse(client.Receive())["result"]["version"]);
                // The heartbeat frame is sent back as it is, not wrapped in JSON.
                Assert.Equal("--heartbeat--", client.Call("--heartbeat--"));
                // A frame that is not a JSON request gets code "500".
                Assert.Equal("500", (string)JObject.Parse(client.Call("not a request"))["code"]);
            }
        }

        [Fact]
        public void RefusesAConnectionOverTls10()
        {
            // Offers TLS 1.0 only and accepts any certificate, so a failed handshake can only mean
            // the server refuses that protocol version.
            using (var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", 13579))
            using (var tls = new System.Net.Security.SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) => true))
                Assert.ThrowsAny<Exception>(() => tls.AuthenticateAsClient("127.0.0.1", null, System.Security.Authentication.SslProtocols.Tls, false));
        }

        [Fact]
        public void ListsActiveTokensAndTheSelectedKeyAndChangesLocale()
        {
            // The first active token's name is AKEvrivexStore, and every later call passes that
            // name.
            Assert.Equal("AKEvrivexStore", (string)Call(CommonUtils, "getActiveTokens")["responseObject"][0]);
            var keyInfo = Call(CommonUtils, "getKeyInfo", "AKEvrivexStore");
            // The serial number is searched for anywhere in the reply text, ignoring case.
            Assert.Contains(_services.Entry.SerialNumber, keyInfo.ToString(), StringComparison.OrdinalIgnoreCase);
            Assert.Equal("200", (string)Call(CommonUtils, "changeLocale", "ru")["code"]);
        }

        [Fact]
        public void CreatesAttachedCmsAndCmsWithATimestamp()
        {
            // The last argument is true here and false in the next call, and Verify.Cms receives
            // Data in the third place for the first and in the fourth for the second.
            Verify.Cms(Result64(Call(CommonUtils, "createCAdESFromBase64", "AKEvrivexStore", "SIGNATURE", Data64, true)), _services.Entry.Certificate, Data);
            var signer = Verify.Cms(Result64(Call(CommonUtils, "createCMSSignatureFromBase64", "AKEvrivexStore", "SIGNATURE", Data64, false)), _services.Entry.Certificate, null, Data);
            // The second CMS must also carry a timestamp token issued by the fixture's server.
            Verify.TimeStamp(signer, _services.TimeStamps.Certificate);
        }

        [Fact]
        public void SignsADigestAndAddsATimestampToAnExistingCms()
        {
            // The service receives only the SHA-256 digest. Because the original data is passed to
            // Verify.Cms, the signed digest must match that data.
            var digest = DigestUtilities.CalculateDigest("SHA-256", Data);
            var cms = Result64(Call(CommonUtils, "createCAdESFromBase64Hash", "AKEvrivexStore", "SIGNATURE", Convert.ToBase64String(digest)));
            Verify.Cms(cms, _services.Entry.Certificate, null, Data);
            // applyCAdEST takes the existing CMS. The result must still verify with the same data
            // and now carry a timestamp token.
            var stamped = Result64(Call(CommonUtils, "applyCAdEST", "AKEvrivexStore", "SIGNATURE", Convert.ToBase64String(cms)));
            Verify.TimeStamp(Verify.Cms(stamped, _services.Entry.Certificate, null, Data), _services.TimeStamps.Certificate);
        }

        [Fact]
        public void SignsXmlAlsoUnderADefaultNamespace()
        {
            var signed = Call(CommonUtils, "signXml", "AKEvrivexStore", "SIGNATURE", "<root xmlns=\"urn:a\"><item>1</item></root>");
            Verify.Xml((string)signed["responseObject"], _services.Entry.Certificate);
            // A comment before the root must be kept in front of it, not dropped.
            var commented = Call(CommonUtils, "signXml", "AKEvrivexStore", "SIGNATURE", "<!-- note --><root>1</root>");
            // Pins the exact output: this XML declaration, the comment kept ahead of the root, and
            // the ds:Signature appended inside the root right after its text.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?><!-- note --><root>1<ds:Signature", (string)commented["responseObject"]);
            // Two documents, the second with a prefixed namespace. One signed result must come
            // back for each, and each is verified on its own.
            var many = Call(CommonUtils, "signXmls", "AKEvrivexStore", "SIGNATURE", new[] { "<a>1</a>", "<p:b xmlns:p=\"urn:b\">2</p:b>" });
            Assert.Equal(2, many["responseObject"].Count());
            foreach (var xml in many["responseObject"])
                Verify.Xml((string)xml, _services.Entry.Certificate);
        }

        /// <summary>
        /// The basics module takes a single argument object. It holds the format, the data array,
        /// signingParams, and signerParams with an empty extKeyUsageOids list.
        /// </summary>
        private static JObject BasicsSign(string format, object signingParams, params string[] data) => Call(new
        {
            module = Basics,
            method = "sign",
            args = new object[] { new { format, data, signingParams, signerParams = new { extKeyUsageOids = new string[0] } } }
        });

        /// <summary>
        /// Only the first PEM object in body.result is read, and its DER content is returned.
        /// </summary>
        private static byte[] Pem(JToken reply) => new PemReader(new System.IO.StringReader((string)reply["body"]["result"])).ReadPemObject().Content;

        [Fact]
        public void BasicsSignsCmsWithATimestampDigestsAndXml()
        {
            var cms = Pem(BasicsSign("cms", new { decode = true, encapsulate = true }, Data64));
            // With encapsulate true, the data is passed in the third place, as for the attached
            // commonUtils CMS, and a timestamp must be present.
            Verify.TimeStamp(Verify.Cms(cms, _services.Entry.Certificate, Data), _services.TimeStamps.Certificate);
            var digest = Convert.ToBase64String(DigestUtilities.CalculateDigest("SHA-256", Data));
            // digested is true and the data sent is the SHA-256 digest, yet the CMS must still
            // verify against the original data.
            Verify.Cms(Pem(BasicsSign("cms", new { decode = true, encapsulate = false, digested = true }, digest)), _services.Entry.Certificate, null, Data);
            var xml = BasicsSign("xml", new { }, "<root xmlns=\"urn:a\"/>", "<other/>");
            // Two documents go in, so body.result is an array and each signed XML is verified
            // separately.
            foreach (var item in xml["body"]["result"])
                Verify.Xml((string)item, _services.Entry.Certificate);
        }

        [Fact]
        public void GeneratesACsrForANewTokenKeyAndImportsItsCertificate()
        {
            var reply = Call(Basics, "generateCsr", new { dn = new Dictionary<string, string> { ["2.5.4.3"] = "New Key" }, @params = new[] { new { algorithm = TestToken.Rsa, length = 2048 } } });
            var csr = new Pkcs10CertificationRequest(new PemReader(new System.IO.StringReader((string)reply["body"]["pems"][0])).ReadPemObject().Content);
            // This verifies the CSR's own signature with the public key it carries.
            Assert.True(csr.Verify());

            // The fixture's token issues a certificate for the CSR's public key, so the import has
            // a matching key to bind it to.
            var certificate = _services.Token.Issue(csr.GetCertificationRequestInfo().SubjectPublicKeyInfo);
            var pem = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.GetEncoded()) + "\n-----END CERTIFICATE-----\n";
            var imported = Call(Basics, "importCertificate", new { certificates = new[] { pem } });
            // The null-conditional and the bool? cast turn a missing body into null, so the assert
            // fails with the reply as its message instead of throwing.
            Assert.True((bool?)imported["body"]?["result"] == true, imported.ToString());
            var keys = Call("kz.elbevik.mobile.extensions", "getKeysInfo", "AKEvrivexStore", "1020304050607080", "SIGNATURE");
            // BigInteger.ToString(16) gives hex without leading zeros. The reply is matched
            // ignoring case.
            Assert.Contains(certificate.SerialNumber.ToString(16), keys.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void ExtensionsReportVersionTokensAndKeys()
        {
            Assert.Equal("GaltaVo", (string)Call("kz.elbevik.mobile.extensions", "getVersion")["responseObject"]["name"]);
            Assert.Contains("1020304050607080", Call("kz.elbevik.mobile.extensions", "getTokensInfo").ToString());
            Assert.Contains(_services.Entry.SerialNumber, Call("kz.elbevik.mobile.extensions", "getKeysInfo", "AKEvrivexStore", "1020304050607080", "SIGNATURE").ToString(), StringComparison.OrdinalIgnoreCase);
        }

        [Theory]
        [InlineData("talbera.esedo.nca", "SIGNATURE")]
        [InlineData("talbera.esedo.ucgo", null)]
        public void EsedoSignsAHashWithItsSignedAttributes(string module, string keyType)
        {
            var digest = Convert.ToBase64String(DigestUtilities.CalculateDigest("SHA-256", Data));
            var args = new object[] { digest, "attribute 77", Convert.ToBase64String(new byte[] { 0x30, 0x00 }) };
            // Only the nca module takes a key type first; for ucgo the args are sent without it.
            var reply = Call(module, "createCMSFromBase64Hash", keyType == null ? args : new object[] { keyType }.Concat(args).ToArray());
            var signer = Assert.Single(new Org.BouncyCastle.Cms.CmsSignedData(Result64(reply)).GetSignerInfos().GetSigners().Cast<Org.BouncyCastle.Cms.SignerInformation>());
            // The signer must be identified by the fixture entry certificate's serial number.
            Assert.Equal(_services.Entry.Certificate.SerialNumber, signer.SignerID.SerialNumber);
            var attribute77 = signer.SignedAttributes[new Org.BouncyCastle.Asn1.DerObjectIdentifier("1.2.840.113549.1.9.77")];
            // The text passed as the second argument must come back as the first value of signed
            // attribute 1.2.840.113549.1.9.77.
            Assert.Equal("attribute 77", attribute77.AttrValues[0].ToString());
        }

        [Fact]
        public void AppletAndRequestsWithoutModuleAnswerNotSupported()
        {
            // These replies report failure under errorCode, not code.
            Assert.Equal("500", (string)Call("kz.gov.pki.knca.applet.Applet", "browseKeyStore")["errorCode"]);
            // A request with no module at all is answered the same way.
            Assert.Equal("500", (string)Call(new { method = "loadSlotList" })["errorCode"]);
        }

        [Fact]
        public void ReportsCancelWrongPasswordUnknownModuleMethodAndBadArguments()
        {
            // The flag is set on the shared fixture's selector, so the signing call below must
            // come back as action.canceled.
            _services.Selector.CancelNext = true;
            Assert.Equal("action.canceled", (string)Call(CommonUtils, "createCAdESFromBase64", "AKEvrivexStore", "SIGNATURE", Data64, true)["message"]);
            // The selector names the device, entry and password directly, so the wrong password
            // 000000 reaches the token.
            var wrongPassword = Call(new
            {
                module = CommonUtils,
                method = "createCAdESFromBase64",
                selector = new { deviceId = "1020304050607080", entryId = _services.Entry.Id, password = "000000" },
                args = new object[] { "AKEvrivexStore", "SIGNATURE", Data64, true }
            });
            Assert.Equal("invalid.password", (string)wrongPassword["message"]);
            Assert.Equal("Module is not supported", (string)Call("no.such.module", "sign")["message"]);
            Assert.Equal("500", (string)Call(CommonUtils, "noSuchMethod")["code"]);
            // A number where the base64 data is expected gives code "500".
            Assert.Equal("500", (string)Call(CommonUtils, "createCAdESFromBase64", "AKEvrivexStore", "SIGNATURE", 5, true)["code"]);
            // Resetting the flag in finally stops a failed assert from leaving later tests with no
            // device to select.
            _services.Selector.SelectNothing = true;
            try
            {
                Assert.Contains("Device not found", Call(Basics, "importCertificate", new { certificates = new[] { "-" } }).ToString());
            }
            finally
            {
                _services.Selector.SelectNothing = false;
            }
        }
    }
}
