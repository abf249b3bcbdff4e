/*
 * Drives the service's JSON function API over WebSocket (port 6126, and the secure port 6127 for
 * XML), opening one connection per call through ServiceFixture.Connect. Results are checked on
 * their own with BouncyCastle. CMS signatures are checked against the fixture entry's certificate
 * using a GOST 34.11 digest of the signed attributes, and embedded timestamp tokens are checked
 * against the stub server's certificate. The last tests fetch csapi.js over HTTP and HTTPS, serve
 * it through a standalone folder handler with a query in the URL, and check the error texts for
 * bad requests.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;
using Xunit;

namespace GaltaVo.Tests
{
    [Collection("Services")]
    public class CryptoSocketServiceTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("document to sign");
        private readonly ServiceFixture _services;

        public CryptoSocketServiceTests(ServiceFixture services)
        {
            _services = services;
        }

        /// <summary>
        /// Sends {Function, Param}. Param is left out when null, and the missing-param test relies
        /// on that. A fresh connection per call means no state carries over between calls.
        /// </summary>
        private static JObject Call(string function, object param, string url = "ws://127.0.0.1:6126/tumarcsp")
        {
            using (var client = ServiceFixture.Connect(url))
            {
                var request = new JObject { ["Function"] = function };
                if (param != null)
                    request["Param"] = JObject.FromObject(param);
                return JObject.Parse(client.Call(request.ToString(Formatting.None)));
            }
        }

        private static byte[] Gost3411(byte[] data)
        {
            // The digest is built with BouncyCastle's "D-TEST" S-box. The tests compare the
            // service's signatures against this exact value.
            var digest = new Gost3411Digest(Org.BouncyCastle.Crypto.Engines.Gost28147Engine.GetSBox("D-TEST"));
            var result = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(result, 0);
            return result;
        }

        /// <summary>
        /// The token's RSA key signs any digest as a SHA-256 DigestInfo, so that is what the
        /// certificate's key must recover.
        /// </summary>
        private void AssertSignedDigest(byte[] signature, byte[] digest)
        {
            // NONEWITHRSA checks the signature over the bytes as given, so the DigestInfo has to
            // be built by hand.
            var verifier = SignerUtilities.GetSigner("NONEWITHRSA");
            verifier.Init(false, _services.Entry.Certificate.GetPublicKey());
            // The OID is SHA-256's even though the digest inside is a 32-byte GOST 34.11 value;
            // only this exact encoding verifies.
            var digestInfo = new DigestInfo(new AlgorithmIdentifier(new DerObjectIdentifier("2.16.840.1.101.3.4.2.1"), DerNull.Instance), digest).GetDerEncoded();
            verifier.BlockUpdate(digestInfo, 0, digestInfo.Length);
            Assert.True(verifier.VerifySignature(signature));
        }

        [Fact]
        public void ListsTheTokensKeysAndCertificates()
        {
            // Every listing function must echo the id and report result "true". certificate0 is
            // checked only when present, so a listing that returns no certificate still passes.
            foreach (var function in new[] { "GetAllCertificate", "getallkeys", "LoadKeyFromTokens", "LoadProfileFromTokens", "GetProfInfo" })
            {
                var reply = Call(function, new { id = "7", profile = "TALBERA" });
                Assert.Equal("7", (string)reply["id"]);
                Assert.True((string)reply["result"] == "true", reply.ToString());
                if (reply["certificate0"] != null)
                    Assert.Equal(_services.Entry.SerialNumber, (string)reply["certificate0"]["serialNumber"], StringComparer.OrdinalIgnoreCase);
            }
            // Even without a profile, LoadKeyFromTokens must return at least one certificate.
            Assert.NotNull(Call("LoadKeyFromTokens", new { id = "1" })["certificate0"]);
            Assert.Equal("true", (string)Call("LoadKeyFromProfile", new { id = "3", profile = "TALBERA", pass = TestToken.Pin })["result"]);
        }

        [Fact]
        public async System.Threading.Tasks.Task SignsCmsAndNativeSignaturesThatTheCertificateVerifies()
        {
            // The timestamp is fetched first from the fixture's server. It goes in as an unsigned
            // attribute under the CMS timestamp token OID, and the service must keep it valid.
            var stamp = await TalbeRa.Common.TimeStampClient.GetTspResponse(Data, new TalbeRa.Common.TimeStampClientParameters { ServiceUrl = _services.TimeStamps.Url }, System.Threading.CancellationToken.None);
            var unsignattr = new[] { new { oid = "1.2.840.113549.1.9.16.2.14", value = Convert.ToBase64String(stamp.GetEncoded()), isBin = true } };
            var reply = Call("Sign", new { id = "4", profile = "TALBERA", data = Convert.ToBase64String(Data), isConvert = true, detach = false, isCert = true, hashType = 0, unsignattr });
            // The reply names CreatePKCS7 even though the request was Sign.
            Assert.Equal("CreatePKCS7", (string)reply["Function"]);
            var signed = new CmsSignedData(Convert.FromBase64String((string)reply["pkcs7"]));
            // Single throws unless the CMS holds exactly one signer.
            var signer = (SignerInformation)signed.GetSignerInfos().GetSigners().Cast<object>().Single();
            // Because the CMS carries signed attributes, the signature covers their DER encoding
            // and not the data, so the digest is taken over those attributes.
            AssertSignedDigest(signer.GetSignature(), Gost3411(signer.GetEncodedSignedAttributes()));
            var token = signer.UnsignedAttributes[new DerObjectIdentifier("1.2.840.113549.1.9.16.2.14")].AttrValues[0];
            // Validate throws if the token was not signed by the stub server's certificate or has
            // been changed.
            new Org.BouncyCastle.Tsp.TimeStampToken(new CmsSignedData(token.ToAsn1Object().GetEncoded())).Validate(_services.TimeStamps.Certificate);

            var native = Call("NativeSign", new { id = "5", profile = "TALBERA", data = Convert.ToBase64String(Data), isConvert = true });
            // NativeSign returns a bare signature with no CMS around it, taken over the GOST
            // digest of the data itself.
            AssertSignedDigest(Convert.FromBase64String((string)native["response"]), Gost3411(Data));
        }

        [Fact]
        public void SignsXmlOverTheSecurePortWithTheRequestId()
        {
            var xml = Convert.ToBase64String(Encoding.UTF8.GetBytes("<root xmlns=\"urn:a\"><item>1</item></root>"));
            // Goes over wss on 6127, so the secure listener is tested too. The reply must still
            // echo the id "6".
            var reply = Call("SignXML", new { id = "6", profile = "TALBERA", xml }, "wss://127.0.0.1:6127/tumarcsp");
            Assert.Equal("6", (string)reply["id"]);
            Verify.Xml(Encoding.UTF8.GetString(Convert.FromBase64String((string)reply["signxml"])), _services.Entry.Certificate);
        }

        [Theory]
        [InlineData("http://127.0.0.1:6128/csapi.js")]
        [InlineData("https://127.0.0.1:6129/csapi.js")]
        public void ServesCsapiJs(string url)
        {
            // This accepts any server certificate for the whole process, so the HTTPS case passes
            // whatever certificate the service presents.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            var request = (HttpWebRequest)WebRequest.Create(url);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.StartsWith("application/javascript", response.ContentType);
                // The body must match, byte for byte as text, the WebContent/csapi.js file under
                // the test's working directory.
                Assert.Equal(System.IO.File.ReadAllText("WebContent/csapi.js"), reader.ReadToEnd());
            }
        }

        [Fact]
        public void ServesAFolderFileWhoseUrlCarriesAQuery()
        {
            // A separate server on 6130 that has only the folder handler, so the ?v=2 query is the
            // only thing under test.
            var server = new WebSocketSharp.Server.HttpServer(IPAddress.Loopback, 6130, false) { DocumentRootPath = "WebContent" };
            server.OnGet += TalbeRa.ServiceCore.CS.HttpGetHandlerFactory.NewFolderHandler(TalbeRa.Common.LogManager.GetLog());
            server.Start();
            try
            {
                using (var response = (HttpWebResponse)WebRequest.Create("http://127.0.0.1:6130/csapi.js?v=2").GetResponse())
                    Assert.StartsWith("application/javascript", response.ContentType);
            }
            finally
            {
                // Stopping in finally frees port 6130 even when the assert fails.
                server.Stop();
            }
        }

        [Fact]
        public void RefusesAnUnknownFunctionAndAMissingParam()
        {
            Assert.Equal("Function is not supported", (string)Call("NoSuchFunction", new { id = "8" })["error"]);
            // A null param leaves Param out of the request entirely, which gives this error.
            Assert.Equal("Param is null", (string)Call("Sign", null)["error"]);
        }
    }
}
