/*
 * Builds DER-encoded CMS SignedData whose signature is made by a device context holding the
 * selected key. SignContent has the device digest the content, while SignDigest takes a ready
 * digest. Both pass the digest to SignDigestAndCreateSignerInfo, which wraps it in signed
 * attributes, has the device sign their digest with the PIN, and can attach a TSA timestamp. Pack
 * then wraps that SignerInfo with the signer certificate. AddTimeStamp works on already packed
 * bytes, adding a timestamp token to every signer of a parsed CMS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using TalbeRa.Common;

namespace TalbeRa.Common
{
    internal static class CMSSign
    {
        public static async Task<byte[]> SignContent(
            DataSelectResult selectedDeviceAndEntry, byte[] content,
            CMSSignParameters signParameters,
            CancellationToken cancellationToken)
        {
            // Validates device, entry, certificate and PIN before any of them is dereferenced
            // below.
            CheckDataSelectResult(selectedDeviceAndEntry);

            var certAlgId = selectedDeviceAndEntry.Entry.Certificate.CertificateStructure.SignatureAlgorithm;
            // The digest algorithm follows the certificate's own SignatureAlgorithm, the one its
            // issuer signed it with, as mapped by the device's GetDigester. This DigestParameters
            // object is also used later to hash the signed attributes.
            var digestParameters = selectedDeviceAndEntry.DeviceContext.Value.GetDigester(certAlgId);

            var digest = await selectedDeviceAndEntry.DeviceContext.Value.DigestData(content, digestParameters, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            var signerInfo = await SignDigestAndCreateSignerInfo(selectedDeviceAndEntry, digest, digestParameters, signParameters, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // Unless EncapsulateContent is true, eContent stays null and the result is a detached
            // signature that does not carry the content.
            var content_info = new ContentInfo(CmsObjectIdentifiers.Data, (signParameters?.EncapsulateContent ?? false) ? new DerOctetString(content) : null);
            if (content_info == null)
                throw new Exception("Failed to create ContentInfo");
            cancellationToken.ThrowIfCancellationRequested();

            return await Pack(selectedDeviceAndEntry.Entry.Certificate, signerInfo, content_info, cancellationToken);
        }

        public static async Task<byte[]> SignDigest(
            DataSelectResult selectedDeviceAndEntry, byte[] digest,
            CMSSignParameters signParameters,
            CancellationToken cancellationToken)
        {
            CheckDataSelectResult(selectedDeviceAndEntry);

            var certAlgId = selectedDeviceAndEntry.Entry.Certificate.CertificateStructure.SignatureAlgorithm;
            var digestParameters = selectedDeviceAndEntry.DeviceContext.Value.GetDigester(certAlgId);

            // The caller's digest must come from the same algorithm GetDigester picks; one longer
            // than that digest size is rejected in SignDigestAndCreateSignerInfo.
            var signerInfo = await SignDigestAndCreateSignerInfo(selectedDeviceAndEntry, digest, digestParameters, signParameters, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // SignDigest never has the content, so its output is always detached.
            var content_info = new ContentInfo(CmsObjectIdentifiers.Data, null);
            if (content_info == null)
                throw new Exception("Failed to create ContentInfo");
            cancellationToken.ThrowIfCancellationRequested();

            return await Pack(selectedDeviceAndEntry.Entry.Certificate, signerInfo, content_info, cancellationToken);
        }

        public static async Task<byte[]> AddTimeStamp(byte[] cmsSignedBytes, TimeStampClientParameters tspClientParameters, CancellationToken cancellationToken)
        {
            if (cmsSignedBytes == null || cmsSignedBytes.Length < 1)
                throw new ArgumentNullException(nameof(cmsSignedBytes));

            // Parsing throws on bytes that are not CMS SignedData; every certificate and the
            // content in it carry over unchanged through ReplaceSigners below.
            var cms = new CmsSignedData(cmsSignedBytes);
            if (cms == null)
                throw new Exception("Failed to pars CmsSignedData");
            cancellationToken.ThrowIfCancellationRequested();

            SignerInformationStore infosStore = cms.GetSignerInfos();
            var updatedSigners = new List<SignerInformation>();

            if (infosStore == null)
                throw new Exception("Failed to get SignerInformation store");

            if (infosStore.Count < 1)
                throw new Exception("SignerInformation store is empty");

            // A TSA failure for any signer throws out of the method, so no partly timestamped CMS
            // is returned.
            foreach (SignerInformation signerInformation in infosStore.GetSigners())
            {
                // RFC3161 client request for TSA
                TimeStampResp tspResponse = await TimeStampClient.GetTspResponse(signerInformation.GetSignature(), tspClientParameters, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Existing unsigned attributes are kept and the timestamp token is appended after
                // them.
                var unsignedAttrs = signerInformation.UnsignedAttributes?.ToAsn1EncodableVector();
                if (unsignedAttrs == null)
                    unsignedAttrs = new Asn1EncodableVector();

                unsignedAttrs.Add(CMSSignAttributeBuilder.BuildTimeStampTokenAttribute(tspResponse));
                // SignerInformation is not changed in place; ReplaceUnsignedAttributes returns a
                // new signer that is collected for the new store.
                updatedSigners.Add(SignerInformation.ReplaceUnsignedAttributes(signerInformation, new Org.BouncyCastle.Asn1.Cms.AttributeTable(unsignedAttrs)));
                cancellationToken.ThrowIfCancellationRequested();
            }

            var updatedInfos = new SignerInformationStore(updatedSigners);
            // ReplaceSigners builds a new CmsSignedData with the updated signer store, and its
            // ContentInfo is re-encoded as DER.
            byte[] ret = CmsSignedData.ReplaceSigners(cms, updatedInfos).ContentInfo?.GetDerEncoded();
            if (ret == null || ret.Length < 1)
                throw new Exception("Failed to get DER encoded CMS");

            return ret;
        }

        /// <summary>
        /// Checks run in order from the whole selection down to the PIN, so the first missing piece
        /// decides the exception; a null or empty PIN gives ArgumentNullException.
        /// </summary>
        private static void CheckDataSelectResult(DataSelectResult selectedDeviceAndEntry)
        {
            if (selectedDeviceAndEntry == null)
                throw new ArgumentNullException("selectedDeviceAndEntry");
            if (selectedDeviceAndEntry.DeviceContext?.Value == null)
                throw new ArgumentException("selectedDeviceAndEntry.Device");
            if (selectedDeviceAndEntry.Entry == null)
                throw new ArgumentException("selectedDeviceAndEntry.Entry");
            if (selectedDeviceAndEntry.Entry.Certificate == null)
                throw new ArgumentException("selectedDeviceAndEntry.Entry.Certificate");
            if (string.IsNullOrEmpty(selectedDeviceAndEntry.PINCode))
                throw new ArgumentNullException("PINCode");
        }
        
        /// <summary>
        /// Builds the signed attribute set from the content digest, hashes its DER encoding, has
        /// the device sign that hash and assembles a SignerInfo identified by issuer and serial
        /// number.
        /// </summary>
        private static async Task<SignerInfo> SignDigestAndCreateSignerInfo(
            DataSelectResult selectedDeviceAndEntry, byte[] contentDigest, DigestParameters signedAttributesDigestParameters,
            CMSSignParameters signParameters,
            CancellationToken cancellationToken)
        {
            // A digest shorter than the digester's size passes and only a longer one fails: with a
            // 32-byte digester a 48-byte digest throws, while 32 or fewer bytes go on.
            if (contentDigest.Length > signedAttributesDigestParameters.Digester.GetDigestSize())
                throw new ArgumentOutOfRangeException("contentDigest");

            // MessageDigest - required attr
            var signedAttrs = new Asn1EncodableVector();
            // The computed MessageDigest is added first, and any MessageDigest among the caller's
            // attributes is dropped, so it appears exactly once.
            signedAttrs.Add(CMSSignAttributeBuilder.BuildMessageDigestAttribute(contentDigest));

            // other attrs (ContentType and SigningTime could be skipped)
            if (signParameters?.AuthenticatedAttributes != null)
            {
                foreach(var attr in signParameters?.AuthenticatedAttributes)
                {
                    // A null attribute or one without a type OID aborts the whole signing rather
                    // than being skipped.
                    if (attr == null || attr.AttrType == null || string.IsNullOrEmpty(attr.AttrType.Id))
                        throw new ArgumentException("One of authenticated attributes is invalid");

                    if (attr.AttrType.Id.Equals(CmsAttributes.MessageDigest.Id) == false)
                    {
                        signedAttrs.Add(attr);
                    }
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            // calculate digest
            byte[] signedAttr_DerData = new DerSet(signedAttrs).GetDerEncoded();
            // The digester object is shared with the content digest step, so it is reset to clear
            // any leftover state before hashing the attribute bytes.
            signedAttributesDigestParameters.Digester.Reset();
            byte[] signedAttr_Digest = new byte[signedAttributesDigestParameters.Digester.GetDigestSize()];
            signedAttributesDigestParameters.Digester.BlockUpdate(signedAttr_DerData, 0, signedAttr_DerData.Length);
            signedAttributesDigestParameters.Digester.DoFinal(signedAttr_Digest, 0);
            cancellationToken.ThrowIfCancellationRequested();

            // sign digest
            var signature = await selectedDeviceAndEntry.DeviceContext.Value.SignDigest(selectedDeviceAndEntry.PINCode, selectedDeviceAndEntry.Entry, signedAttr_Digest, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            Asn1EncodableVector unsignedAttrs = null;

            // Unsigned attributes are created only when the caller supplies some or asks for a
            // timestamp; otherwise the SignerInfo is built with none.
            if (signParameters?.UnAuthenticatedAttributes != null && signParameters?.UnAuthenticatedAttributes.Count > 0 || signParameters?.TspParameters != null)
            {
                unsignedAttrs = new Asn1EncodableVector();

                if (signParameters?.UnAuthenticatedAttributes != null && signParameters?.UnAuthenticatedAttributes.Count > 0)
                {
                    foreach (var attr in signParameters?.UnAuthenticatedAttributes)
                    {
                        unsignedAttrs.Add(attr);
                    }
                }

                if (signParameters?.TspParameters != null)
                {
                    // RFC3161 client request for TSA
                    TimeStampResp tspResponse = await TimeStampClient.GetTspResponse(signature, signParameters.TspParameters, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    unsignedAttrs.Add(CMSSignAttributeBuilder.BuildTimeStampTokenAttribute(tspResponse));
                }
            }

            // return signed info
            return new SignerInfo(
                new SignerIdentifier(
                    new IssuerAndSerialNumber(
                        selectedDeviceAndEntry.Entry.Certificate.IssuerDN,
                        selectedDeviceAndEntry.Entry.Certificate.SerialNumber)),
                signedAttributesDigestParameters.Algorithm,
                new DerSet(signedAttrs),
                selectedDeviceAndEntry.Entry.Certificate.CertificateStructure.SignatureAlgorithm,
                new DerOctetString(signature),
                (unsignedAttrs != null) ? new DerSet(unsignedAttrs) : null);
        }

        /// <summary>
        /// Wraps one SignerInfo into SignedData with one digest algorithm, the signer certificate
        /// alone, no CRLs, and the given content. Failures come back as a faulted task, not as a
        /// synchronous throw, so callers see them when they await.
        /// </summary>
        public static Task<byte[]> Pack(X509Certificate signerCertificate, SignerInfo signerInfo, ContentInfo encapsulatedContent, CancellationToken cancellationToken)
        {
            try
            {
                if (signerCertificate == null)
                    throw new ArgumentNullException(nameof(signerCertificate));
                if (signerInfo == null)
                    throw new ArgumentNullException(nameof(signerInfo));
                if (encapsulatedContent == null)
                    throw new ArgumentNullException(nameof(encapsulatedContent));

                // The digest algorithm set holds only this signer's digest algorithm, which fits
                // because exactly one signer is packed.
                var signedData = new SignedData(new DerSet(new Asn1EncodableVector(signerInfo.DigestAlgorithm)),
                    encapsulatedContent,
                    new DerSet(new Asn1EncodableVector(signerCertificate.CertificateStructure)),
                    null,
                    new DerSet(new Asn1EncodableVector(signerInfo)));
                cancellationToken.ThrowIfCancellationRequested();

                // The outer ContentInfo labels the payload as signed-data, while the inner
                // ContentInfo keeps the data type.
                var contentInfo = new ContentInfo(CmsObjectIdentifiers.SignedData, signedData);
                cancellationToken.ThrowIfCancellationRequested();

                byte[] ret = contentInfo.GetDerEncoded();
                if (ret == null || ret.Length < 1)
                    throw new Exception("contentInfo.GetDerEncoded() failed");

                return Task.FromResult(ret);
            }
            catch (Exception ex)
            {
                return Task.FromException<byte[]>(ex);
            }
        }
    }
}
