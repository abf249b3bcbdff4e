/*
 * Produces a Base64-encoded detached CMS SignedData over a digest supplied by the client,
 * assembling each structure itself with BouncyCastle ASN.1 classes. CreateCMSFromBase64Hash
 * decodes three string arguments and selects a device entry. It then builds the signed attribute
 * set, hashes that set's DER encoding with a GOST R 34.11 digester, and has the device sign that
 * hash with the selection's PIN. The signature, signer certificate and attributes are then wrapped
 * into SignerInfo, SignedData and ContentInfo and DER-encoded. HandleRequest follows the same
 * validation, dispatch and error mapping as the nca handler.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;

using Newtonsoft.Json.Linq;

using TalbeRa.Common;

namespace TalbeRa.ServiceCore.NCA
{
    /// <summary>
    /// Handler for the "talbera.esedo.ucgo" module. Unlike the nca module, it builds the CMS
    /// SignedData by hand: it hashes the signed attributes itself and asks the device to sign only
    /// that digest.
    /// </summary>
    static class WebsocketHandlerTalbeRaEsedoUcgo
    {
        public const string MODULE_NAME = "talbera.esedo.ucgo";

        private const string METHOD_CREATE_CMS_FROM_BASE64_HASH = @"createCMSFromBase64Hash";

        /// <summary>
        /// Null inputs give a fixed error string, and only the exact method name is served.
        /// Cancellation and selector failures map to the same codes as in the nca handler, and any
        /// other exception message is sent as the error.
        /// </summary>
        public static async Task<string> HandleRequest(Request request,
            DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            _logger.Debug(@"HandleRequest: {0}", Thread.CurrentThread.ManagedThreadId);

            string rv = @"{""code"":""500"",""message"":""Internal server error""}";

            JToken responseResult = null;

            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException(nameof(request));
                }
                if (dataProvider == null)
                {
                    throw new ArgumentNullException(nameof(dataProvider));
                }
                if (dataSelector == null)
                {
                    throw new ArgumentNullException(nameof(dataSelector));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(@"Failed to validate parameters: {0}: {1}", ex.Message, ex.StackTrace);
                return @"{""code"":""500"",""message"":""Internal server error""}";
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (request.Method == METHOD_CREATE_CMS_FROM_BASE64_HASH)
                {
                    responseResult = await CreateCMSFromBase64Hash(request,
                        dataProvider, dataSelector, cancellationToken);
                }
                else
                {
                    _logger.Warn(@"Not supported method: {0}", request.Method);
                    rv = @"{""code"":""500"",""message"":""Method is not supported""}";
                }

                cancellationToken.ThrowIfCancellationRequested();
                if (responseResult != null)
                {
                    rv = await WebsocketHandlerUtils.EncodeSucceedResponse(responseResult, 200);
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.Info(@"Request processing cancelled: {0}: {1}", ex.Message, ex.StackTrace);
                rv = await WebsocketHandlerUtils.EncodeErrorResponse("action.canceled", 500);
            }
            catch (InvalidDataPreSelectedInfo ex)
            {
                _logger.Info(@"Failed to process request selector: {0}: {1}: {2}", ex.Message, ex.FailureType, ex.StackTrace);
                string failureReason = "selector.invalid";
                switch (ex.FailureType)
                {
                    case InvalidDataPreSelectedInfo.FailureTypeEnum.Device:
                        failureReason = "storage.not.found";
                        break;
                    case InvalidDataPreSelectedInfo.FailureTypeEnum.DeviceEntry:
                        failureReason = "entry.not.found";
                        break;
                    case InvalidDataPreSelectedInfo.FailureTypeEnum.PINCode:
                        failureReason = "invalid.password";
                        break;
                }
                rv = await WebsocketHandlerUtils.EncodeErrorResponse(failureReason, 500);
            }
            catch (Exception ex)
            {
                _logger.Info(@"Failed to process request: {0}: {1}", ex.Message, ex.StackTrace);
                rv = await WebsocketHandlerUtils.EncodeErrorResponse(ex.Message, 500);
            }

            _logger.Debug(@"Request processing response: {0}", rv);
            return rv;
        }

        private static async Task<JToken> CreateCMSFromBase64Hash(Request request,
            DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            // Requires exactly three string arguments: the Base64 content digest, the text for one
            // signed attribute, and a Base64 blob embedded as an octet string. There is no key
            // type argument, and a fourth argument makes the call fail.
            if ((request.Args == null) || (request.Args.Count != 3))
            {
                throw new ArgumentException("Invalid parameters count");
            }

            if (request.Args[0].GetType() != typeof(string))
            {
                throw new ArgumentException("contentHashBase64 must be a string");
            }
            byte[] contentHashBytes;
            try
            {
                // The decoded bytes go into the message digest attribute unchanged; their length
                // is not checked against the 32 bytes the GOST R 34.11 digest produces.
                contentHashBytes = Convert.FromBase64String((string)request.Args[0]);
            }
            catch (Exception ex)
            {
                _logger.Warn(@"FromBase64String() failed: {0}", ex.Message);
                throw new Exception("Failed to decode contentHashBase64", ex);
            }

            if (request.Args[1].GetType() != typeof(string))
            {
                throw new ArgumentException("attribute77Content must be a String");
            }
            string attribute77Content = (string)request.Args[1];

            if (request.Args[2].GetType() != typeof(string))
            {
                throw new ArgumentException("ocspResponseBase64 must be a String");
            }
            byte[] ocspResponseBytes;
            try
            {
                ocspResponseBytes = Convert.FromBase64String((string)request.Args[2]);
            }
            catch (Exception ex)
            {
                _logger.Warn(@"FromBase64String() failed: {0}", ex.Message);
                throw new Exception("Failed to decode ocspResponseBase64", ex);
            }

            cancellationToken.ThrowIfCancellationRequested();

            string cmsBase64 = string.Empty;
            DataSelectResult selected = null;
            try
            {
                try
                {
                    // No key type comes from the request, so the mode is whatever
                    // GetSelectModeByString returns for an empty string with the same flag the nca
                    // handler passes.
                    selected = await dataSelector.Select(new IDataSelector.SelectParameters()
                    {
                        Mode = WebsocketHandlerUtils.GetSelectModeByString(string.Empty, true),
                        Selector = request.Selector,
                        Source = dataProvider
                    }, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception selectException) when (selectException is ServiceCoreException || selectException is InvalidDataPreSelectedInfo)
                {
                    throw;
                }
                catch (OperationCanceledException ex)
                {
                    throw new Exception("action.canceled", ex);
                }
                catch (Exception ex)
                {
                    _logger.Error(@"Select() failed: {0}", ex.Message);
                    throw new Exception("storage.not.found", ex);
                }

                if ((selected == null) || (selected.DeviceContext == null) || (selected.DeviceContext.Value == null) ||
                    (selected.Entry == null) || (selected.Entry.Certificate == null))
                {
                    throw new Exception("storage.empty");
                }

                // Pairs the algorithm identifier written into SignedData and SignerInfo with the
                // BouncyCastle GOST R 34.11 digester that hashes the signed attributes. The
                // digester uses the S-box named by the string given to GetSBox, and the identifier
                // carries an explicit NULL as its parameters.
                var digestParameters = new DigestParameters(
                    new AlgorithmIdentifier(new DerObjectIdentifier(@"1.2.398.3.10.1.3.1"),
                        DerNull.Instance),
                    new Org.BouncyCastle.Crypto.Digests.Gost3411Digest(
                        Org.BouncyCastle.Crypto.Engines.Gost28147Engine.GetSBox(@"D-TEST")));

                cancellationToken.ThrowIfCancellationRequested();

                // Seven attributes are signed. Compared with the nca handler, the printable string
                // gains a trailing U+0000 character, the content type OID differs, and signing
                // time is built with flag true. A message digest attribute also carries the
                // client's hash, since nothing else here adds one.
                Asn1EncodableVector signedAttributesVector = new Asn1EncodableVector(
                    new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(@"1.2.840.113549.1.9.13"),
                        new DerSet(new DerPrintableString("ESEDO\x0000"))),
                    CMSSignAttributeBuilder.BuildContentTypeAttribute(@"1.3.6.1.4.1.6801.11.1.9"),
                    CMSSignAttributeBuilder.BuildSigningTimeAttribute(true),
                    CMSSignAttributeBuilder.BuildMessageDigestAttribute(contentHashBytes),
                    new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(@"1.2.840.113549.1.9.77"),
                        new DerSet(new DerUtf8String(attribute77Content))),
                    new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(@"1.3.6.1.4.1.6801.2.8"),
                        new DerSet(selected.Entry.Certificate.CertificateStructure.Subject)),
                    new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(@"1.3.6.1.5.5.7.48.1.1"),
                        new DerSet(new DerOctetString(ocspResponseBytes)))
                );

                cancellationToken.ThrowIfCancellationRequested();
                // The bytes hashed here and the signed attributes placed in SignerInfo both come
                // from new DerSet over this same vector, so they encode identically. Changing the
                // vector after this point, or building the set differently in one place, makes the
                // signature fail to verify.
                var signedAttributesDERBytes = new DerSet(signedAttributesVector).GetDerEncoded();
                // Reset clears any digester state before the single BlockUpdate and DoFinal;
                // DoFinal writes GetDigestSize bytes, 32 for this digest, into the buffer at
                // offset 0.
                digestParameters.Digester.Reset();
                byte[] signedAttributesDERDigest = new byte[digestParameters.Digester.GetDigestSize()];
                digestParameters.Digester.BlockUpdate(signedAttributesDERBytes, 0, signedAttributesDERBytes.Length);
                digestParameters.Digester.DoFinal(signedAttributesDERDigest, 0);

                cancellationToken.ThrowIfCancellationRequested();

                // The device receives only the 32-byte hash of the attributes, not the content
                // digest, together with the PIN and entry from the selection.
                byte[] signBytes = await selected.DeviceContext.Value.SignDigest(selected.PINCode,
                    selected.Entry, signedAttributesDERDigest, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                // Identifies the signer by the certificate's issuer and serial number. The
                // signature algorithm field is copied from the certificate's own
                // SignatureAlgorithm, and the final null leaves out unsigned attributes.
                var signerInfo = new SignerInfo(
                    new SignerIdentifier(new IssuerAndSerialNumber(selected.Entry.Certificate.CertificateStructure.Issuer,
                        selected.Entry.Certificate.CertificateStructure.SerialNumber)),
                    digestParameters.Algorithm,
                    new DerSet(signedAttributesVector),
                    selected.Entry.Certificate.CertificateStructure.SignatureAlgorithm,
                    new DerOctetString(signBytes),
                    null);

                cancellationToken.ThrowIfCancellationRequested();

                // The digest algorithm set holds the one algorithm used above. The encapsulated
                // content reuses the content type attribute's OID with null content, so the
                // document itself is not embedded. The certificate set carries only the signer
                // certificate, and CRLs are null.
                var signedData = new SignedData(new DerSet(new Asn1EncodableVector(digestParameters.Algorithm)),
                    new ContentInfo(new DerObjectIdentifier(@"1.3.6.1.4.1.6801.11.1.9"), null),
                    new DerSet(new Asn1EncodableVector(selected.Entry.Certificate.CertificateStructure)),
                    null, new DerSet(new Asn1EncodableVector(signerInfo)));

                cancellationToken.ThrowIfCancellationRequested();

                // The outer ContentInfo with the SignedData content type is the structure whose
                // DER encoding is returned as the CMS.
                var cmsSignedData = new ContentInfo(CmsObjectIdentifiers.SignedData, signedData);
                var cmsBytes = cmsSignedData.GetDerEncoded();

                // Cancellation is checked between each stage, so a cancel arriving after the
                // device has signed still discards the result.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    cmsBase64 = Convert.ToBase64String(cmsBytes);
                }
                catch (Exception ex)
                {
                    _logger.Warn(@"ToBase64String() failed: {0}", ex.Message);
                    throw new Exception("Failed to encode CMS in Base64", ex);
                }
            }
            catch (Exception ex)
            {
                // Error is set before finally disposes the selection, and the rethrown exception's
                // message becomes the error code in HandleRequest.
                if (selected != null)
                {
                    selected.Error = ex;
                }
                throw;
            }
            finally
            {
                if (selected != null)
                {
                    selected.Dispose();
                }
            }

            return JValue.CreateString(cmsBase64);
        }

        private static readonly Logger _logger = Common.LogManager.GetLog();
    }
}
