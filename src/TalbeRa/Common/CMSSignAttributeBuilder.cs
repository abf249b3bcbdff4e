using TalbeRa.Common;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Cms.Ecc;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;
using System;
using System.Collections;
using System.Collections.Generic;

namespace TalbeRa.Common
{
    /// <summary>
    /// BouncyCastle extensions
    /// </summary>
    internal static class CMSSignAttributeBuilder
    {
        /// <summary>
        /// Create attribute represents basic mandatory attribute "contentType"
        /// </summary>
        /// <param name="contentOid">Content type OID</param>
        /// <returns>Attribute represents basic mandatory attribute "contentType"</returns>
        /// <exception cref="ArgumentException">Invalid content OID</exception>
        public static Org.BouncyCastle.Asn1.Cms.Attribute BuildContentTypeAttribute(string contentOid = "1.2.840.113549.1.7.1")
        {
            // A null or empty OID is rejected here because DerObjectIdentifier cannot encode it;
            // the default is the OID for plain data content.
            if (string.IsNullOrEmpty(contentOid))
                throw new ArgumentException(nameof(contentOid));
            return new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.ContentType,
                new DerSet(new DerObjectIdentifier(contentOid)));
        }

        /// <summary>
        /// Create attribute represents basic mandatory attribute "messageDigest"
        /// </summary>
        /// <param name="digest">Digest of the signing content. Non-<c>null</c> and not empty array</param>
        /// <returns>Attribute represents basic mandatory attribute "messageDigest"</returns>
        /// <exception cref="ArgumentException">Invalid digest</exception>
        public static Org.BouncyCastle.Asn1.Cms.Attribute BuildMessageDigestAttribute(byte[] digest)
        {
            // Both null and an empty array raise ArgumentNullException, so callers catching
            // ArgumentException still catch it.
            if (digest == null || digest.Length < 1)
                throw new ArgumentNullException(nameof(digest));
            return new Org.BouncyCastle.Asn1.Cms.Attribute(
                PkcsObjectIdentifiers.Pkcs9AtMessageDigest,
                new DerSet(new DerOctetString(digest)));
        }

        /// <summary>
        /// Create attribute represents basic attribute "signingTime"
        /// </summary>
        /// <param name="useOnlyGeneralizedTime">Use only GeneralizedTime encoding for signing time</param>
        /// <returns>Attribute represents basic attribute "signingTime"</returns>
        public static Org.BouncyCastle.Asn1.Cms.Attribute BuildSigningTimeAttribute(bool useOnlyGeneralizedTime = false)
        {
            // The default path lets Time choose UTCTime or GeneralizedTime from the date; the
            // other path forces GeneralizedTime for every date.
            if (!useOnlyGeneralizedTime)
            {
                // As per http://tools.ietf.org/html/rfc5652 CAdES, 11: should use UTCTime until 2050.
                return new Org.BouncyCastle.Asn1.Cms.Attribute(
                    PkcsObjectIdentifiers.Pkcs9AtSigningTime,
                    new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(DateTime.UtcNow))
                );
            }
            else
            {
                return new Org.BouncyCastle.Asn1.Cms.Attribute(
                PkcsObjectIdentifiers.Pkcs9AtSigningTime,
                new DerSet(new DerGeneralizedTime(DateTime.UtcNow))
                );
            }
        }

        /// <summary>
        /// Create PKIX EssCertIDv2 signature attribute of a certificate 
        /// </summary>
        public static Org.BouncyCastle.Asn1.Cms.Attribute BuildEssCertIdV2Attribute(byte[] certificateDerBody, IDigest digester)
        {
            // id-smime OBJECT IDENTIFIER ::= { iso(1) member-body(2) us(840) rsadsi(113549) pkcs(1) pkcs9(9) 16 }
            // id-aa OBJECT IDENTIFIER ::= { id-smime 2 }
            // id-aa-signingCertificateV2 OBJECT IDENTIFIER ::= { id-aa 47 }
            var attrOid = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.47");
            // Reset drops any state a caller left in the shared digester, so the hash covers only
            // the certificate bytes.
            digester.Reset();

            // The buffer is sized by the digester, for example 32 bytes for SHA-256.
            var hash = new byte[digester.GetDigestSize()];
            digester.BlockUpdate(certificateDerBody, 0, certificateDerBody.Length);
            digester.DoFinal(hash, 0);

            // The EssCertIDv2 is built from the hash alone, with no hash algorithm or issuer
            // passed in.
            var essCertId2 = new EssCertIDv2(hash);
            var attrValues = new DerSet(new SigningCertificateV2(essCertId2));
            return new Org.BouncyCastle.Asn1.Cms.Attribute(attrOid, attrValues);
        }

        /// <summary>
        /// Create attribute represents signature timestamp attribute (RFC 3161, RFC 5126) based on provided timestamp token
        /// </summary>
        /// <param name="tspResponse">Not-null timestamp response</param>
        /// <returns>Attribute represents signature timestamp attribute (RFC 3161, RFC 5126)</returns>
        /// <exception cref="ArgumentNullException">Invalid parameter value</exception>
        public static Org.BouncyCastle.Asn1.Cms.Attribute BuildTimeStampTokenAttribute(TimeStampResp tspResponse)
        {
            // A response without a token is rejected too, because the attribute value is the token
            // itself.
            if (tspResponse == null || tspResponse.TimeStampToken == null)
                throw new ArgumentNullException(nameof(tspResponse));
            return new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(tspResponse.TimeStampToken));
        }

        /// <summary>
        /// Builds attributes required as basic for most of CMS signing (e.g. "contentType", "signingTime", "messageDigest")
        /// </summary>
        /// <param name="essCertificateDerBody">Certificate's body in DER format</param>
        public static IList<Org.BouncyCastle.Asn1.Cms.Attribute> BuildDefaultAuthenticatedAttributes(byte[] essCertificateDerBody)
        {
            // The content type and signing time always come first; the certificate attribute is
            // only appended when DER bytes are given.
            var attributes = new List<Org.BouncyCastle.Asn1.Cms.Attribute>()
            {
                BuildContentTypeAttribute(),
                BuildSigningTimeAttribute()
            };
            if (essCertificateDerBody != null && essCertificateDerBody.Length > 0)
            {
                // The certificate reference always uses SHA-256, whatever digest the signature
                // itself uses.
                attributes.Add(BuildEssCertIdV2Attribute(essCertificateDerBody, new Sha256Digest()));
            }
            return attributes;
        }
    }
}
