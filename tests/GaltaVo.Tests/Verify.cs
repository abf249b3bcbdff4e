using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Xunit;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace GaltaVo.Tests
{
    /// <summary>
    /// Checks of what the services return, made with BouncyCastle and the framework's SignedXml.
    /// </summary>
    internal static class Verify
    {
        /// <summary>
        /// The one signer verifies against the certificate; the signed content is the one given,
        /// encapsulated when detachedContent is null.
        /// </summary>
        public static SignerInformation Cms(byte[] cms, X509Certificate certificate, byte[] content, byte[] detachedContent = null)
        {
            var signed = detachedContent == null ? new CmsSignedData(cms) : new CmsSignedData(new CmsProcessableByteArray(detachedContent), cms);
            if (detachedContent == null)
            {
                var encapsulated = new System.IO.MemoryStream();
                signed.SignedContent.Write(encapsulated);
                Assert.Equal(content, encapsulated.ToArray());
            }
            var signer = Assert.Single(signed.GetSignerInfos().GetSigners().Cast<SignerInformation>());
            Assert.True(signer.Verify(certificate));
            return signer;
        }

        /// <summary>
        /// The signer's timestamp token is signed by the test TSA over its signature.
        /// </summary>
        public static void TimeStamp(SignerInformation signer, X509Certificate tsaCertificate)
        {
            var attribute = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            Assert.NotNull(attribute);
            var token = new TimeStampToken(new CmsSignedData(attribute.AttrValues[0].ToAsn1Object().GetEncoded()));
            token.Validate(tsaCertificate);
            Assert.Equal(Org.BouncyCastle.Security.DigestUtilities.CalculateDigest("SHA-256", signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
        }

        public static void Xml(string xml, X509Certificate certificate)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            var signed = new SignedXml(document);
            signed.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            Assert.True(signed.CheckSignature(new X509Certificate2(certificate.GetEncoded()).PublicKey.Key));
        }
    }
}
