/*
 * Turns a websocket request for one method into a JSON reply carrying a Base64 CMS signature, or
 * into an error code. HandleRequest checks its inputs and dispatches on the method name. It
 * converts every outcome, including cancellation and selector failures, into an encoded response
 * with code 200 or 500. CreateCMSFromBase64Hash validates four string arguments, selects a device
 * entry through the data selector, and hands the caller's digest plus a fixed attribute list to
 * CMSSign.SignDigest. That method owns the selection result and disposes it before it returns or
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;

using Newtonsoft.Json.Linq;

using TalbeRa.Common;

namespace TalbeRa.ServiceCore.NCA
{
    /// <summary>
    /// Handler for the "talbera.esedo.nca" module. It supports one method, which signs a
    /// caller-supplied content digest with the selected token key and adds the extra signed
    /// attributes used in the ESEDO workflow.
    /// </summary>
    static class WebsocketHandlerTalbeRaEsedoNca
    {
        public const string MODULE_NAME = "talbera.esedo.nca";

        private const string METHOD_CREATE_CMS_FROM_BASE64_HASH = @"createCMSFromBase64Hash";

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
                // Null arguments get this fixed string instead of an encoded error, and the
                // handler stops before any device work.
                return @"{""code"":""500"",""message"":""Internal server error""}";
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Method names are compared ordinally and case-sensitively, unlike the module
                // routing, so "createcmsfrombase64hash" is rejected as not supported.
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

                // A cancellation that arrives after signing has finished discards the CMS and
                // replies "action.canceled" instead.
                cancellationToken.ThrowIfCancellationRequested();
                // responseResult stays null on the unsupported-method path, so the "Method is not
                // supported" reply set above is kept.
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
                string failureReason = @"selector.invalid";
                // Any failure type without a case here keeps the default "selector.invalid", so a
                // new enum member still yields a response.
                switch (ex.FailureType)
                {
                    case InvalidDataPreSelectedInfo.FailureTypeEnum.Device:
                        failureReason = @"storage.not.found";
                        break;
                    case InvalidDataPreSelectedInfo.FailureTypeEnum.DeviceEntry:
                        failureReason = @"entry.not.found";
                        break;
                    case InvalidDataPreSelectedInfo.FailureTypeEnum.PINCode:
                        failureReason = @"invalid.password";
                        break;
                }
                rv = await WebsocketHandlerUtils.EncodeErrorResponse(failureReason, 500);
            }
            catch (Exception ex)
            {
                _logger.Info(@"Failed to process request: {0}: {1}", ex.Message, ex.StackTrace);
                // The exception message itself becomes the error code, so the plain exceptions
                // thrown by the signing method, such as "storage.empty" or "storage.not.found",
                // reach the client as those codes.
                rv = await WebsocketHandlerUtils.EncodeErrorResponse(ex.Message, 500);
            }

            _logger.Debug(@"Request processing response: {0}", rv);
            return rv;
        }

        /// <summary>
        /// Expects at least four string arguments: a key type turned into the selector mode, the
        /// Base64 content digest, the text for one signed attribute, and a Base64 blob embedded as
        /// an octet string. Arguments after the fourth are ignored. Returns the DER-encoded CMS as
        /// a Base64 JSON string.
        /// </summary>
        private static async Task<JToken> CreateCMSFromBase64Hash(Request request,
            DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if ((request.Args == null) || (request.Args.Count < 4))
            {
                throw new ArgumentException(@"Invalid parameters count");
            }

            // Any value whose runtime type is not exactly string is rejected here rather than
            // converted.
            if (request.Args[0].GetType() != typeof(string))
            {
                throw new ArgumentException(@"keyTypeValue must be a String");
            }
            DataSelectorMode selectorMode = WebsocketHandlerUtils.GetSelectModeByString((string)request.Args[0], true);

            if (request.Args[1].GetType() != typeof(string))
            {
                throw new ArgumentException(@"contentHashBase64 must be a string");
            }
            byte[] contentDigest;
            try
            {
                // Only Base64 validity is checked and the decoded length is not compared with any
                // digest size. For example, "abc" has a length that is not a multiple of four, so
                // it fails and the client receives "Failed to decode contentHashBase64".
                contentDigest = Convert.FromBase64String((string)request.Args[1]);
            }
            catch (Exception ex)
            {
                _logger.Warn(@"FromBase64String() failed: {0}", ex.Message);
                throw new Exception("Failed to decode contentHashBase64", ex);
            }

            if (request.Args[2].GetType() != typeof(string))
            {
                throw new ArgumentException(@"attribute77Content must be a String");
            }
            string attribute77Content = (string)request.Args[2];

            if (request.Args[3].GetType() != typeof(string))
            {
                throw new ArgumentException(@"ocspResponseBase64 must be a String");
            }
            byte[] ocspResponseBytes;
            try
            {
                ocspResponseBytes = Convert.FromBase64String((string)request.Args[3]);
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
                    // ConfigureAwait(false) lets the rest of this method continue on whatever
                    // thread completes the selection.
                    selected = await dataSelector.Select(new IDataSelector.SelectParameters()
                    {
                        Mode = selectorMode,
                        Selector = request.Selector,
                        Source = dataProvider
                    }, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception selectException) when (selectException is ServiceCoreException || selectException is InvalidDataPreSelectedInfo)
                {
                    // Selector and service errors are rethrown unchanged so HandleRequest can map
                    // the selector failure type to its code.
                    throw;
                }
                catch (OperationCanceledException ex)
                {
                    // Cancellation becomes a plain exception named "action.canceled", which
                    // HandleRequest's generic catch sends as the same code its cancellation catch
                    // would give.
                    throw new Exception("action.canceled", ex);
                }
                catch (Exception ex)
                {
                    _logger.Error(@"Select() failed: {0}", ex.Message);
                    // Any other selection failure reaches the client as "storage.not.found"; the
                    // original message is only logged.
                    throw new Exception("storage.not.found", ex);
                }

                // Signing needs a device context with a value, an entry and that entry's
                // certificate; if any is missing, the error is "storage.empty".
                if ((selected == null) || (selected.DeviceContext == null) || (selected.DeviceContext.Value == null) ||
                    (selected.Entry == null) || (selected.Entry.Certificate == null))
                {
                    throw new Exception("storage.empty");
                }

                // The digest is passed separately, and this list has no message digest attribute
                // of its own. It holds content type, signing time with flag false, and four
                // attributes under fixed OIDs: the printable string "ESEDO", the caller's text as
                // UTF-8, the signer certificate's subject name, and the decoded blob as an octet
                // string.
                byte[] cmsBytes = await CMSSign.SignDigest(selected,
                    contentDigest, new CMSSignParameters()
                    {
                        AuthenticatedAttributes = new List<Org.BouncyCastle.Asn1.Cms.Attribute>()
                        {
                            CMSSignAttributeBuilder.BuildContentTypeAttribute(@"1.2.840.113549.1.7.1"),
                            CMSSignAttributeBuilder.BuildSigningTimeAttribute(false),
                            new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(@"1.2.840.113549.1.9.13"),
                                new DerSet(new DerPrintableString(@"ESEDO"))),
                            new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(@"1.2.840.113549.1.9.77"),
                                new DerSet(new DerUtf8String(attribute77Content))),
                            new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(@"1.3.6.1.4.1.6801.2.8"),
                                new DerSet(selected.Entry.Certificate.CertificateStructure.Subject)),
                            new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(@"1.3.6.1.5.5.7.48.1.1"),
                                new DerSet(new DerOctetString(ocspResponseBytes))),
                        }
                    }, cancellationToken);

                try
                {
                    cmsBase64 = Convert.ToBase64String(cmsBytes);
                }
                catch (Exception ex)
                {
                    _logger.Warn(@"ToBase64String() failed: {0}", ex.Message);
                    throw new Exception("Failed to encode CMS to Base64", ex);
                }
            }
            catch (Exception ex)
            {
                // The catch runs before finally, so the failure is recorded on the selection
                // before it is disposed; the original exception is then rethrown unchanged.
                if (selected != null)
                {
                    selected.Error = ex;
                }
                throw;
            }
            finally
            {
                // Disposal runs on success and on every failure after selection began, releasing
                // the selection once per call.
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
