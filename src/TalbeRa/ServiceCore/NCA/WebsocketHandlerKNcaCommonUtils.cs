/*
 * Serves the common-utils calls of a websocket signing API. HandleRequest checks its inputs,
 * routes request.Method by exact name to one private handler, and turns the handler's JToken into
 * a JSON reply string through WebsocketHandlerUtils. Handlers read positional values from
 * request.Args and check each by its exact runtime type. The handlers that sign first pick a key
 * entry through the IDataSelector, then sign with it, record any failure on the selection and
 * dispose it in finally. Failures travel up as exceptions whose message is a short id such as
 * storage.empty, and HandleRequest puts that message into the error reply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;
using Org.BouncyCastle.Asn1;
using TalbeRa.Common;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Diagnostics;
using System.Windows.Documents;
using System.Net;
using System.Net.WebSockets;
using TalbeRa.ServiceCore.CS;
using static NLog.Time.TimeSource;
using TalbeRa.ServiceCore.NCA;
using System.Xml.Schema;

namespace TalbeRa.ServiceCore.NCA
{
    static class WebsocketHandlerKNcaCommonUtils
    {
        private static readonly TalbeRa.Common.Logger _logger = LogManager.GetLog();

        public const string MODULE_NAME = "kz.gov.pki.knca.commonUtils";

        /// <summary>
        /// Method names compared in the switch of HandleRequest; a C# string switch compares
        /// ordinally, so a name with different letter case falls to the unsupported branch.
        /// </summary>
        private const string METHOD_GET_ACTIVE_TOKENS = "getActiveTokens";
        /// <summary>
        /// Full reply text returned as is for getActiveTokens, without touching any device: code
        /// 200 and a one-item list holding a fixed store name.
        /// </summary>
        private const string METHOD_GET_ACTIVE_TOKENS_REPLY = "{\"code\":\"200\",\"responseObject\":[\"AKEvrivexStore\"]}";
        private const string METHOD_GET_KEY_INFO = "getKeyInfo";
        private const string METHOD_CREATE_CADES_FROM_BASE64 = "createCAdESFromBase64";
        private const string METHOD_SIGN_XML = "signXml";
        private const string METHOD_SIGN_XML_ARRAY = "signXmls";
        private const string METHOD_APPLY_CADEST = "applyCAdEST";
        private const string METHOD_CREATE_CMS_FROM_BASE64 = "createCMSSignatureFromBase64";
        private const string METHOD_CHANGE_LOCALE = "changeLocale";
        private const string METHOD_CREATE_CADES_FROM_BASE64_HASH = "createCAdESFromBase64Hash";

        /// <summary>
        /// Обработка NCA CommonUtils API запроса без освобождения контекста запроса.
        /// Запрос и ответ, закодированные через JSON, передаутся строками.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> HandleRequest(Request request, DevicePool dataProvider, IDataSelector dataSelector, System.Threading.CancellationToken cancellationToken)
        {
            _logger.Debug("HandleRequest: {0}", System.Threading.Thread.CurrentThread.ManagedThreadId);

            // Fallback reply that survives only when a handler completes with a null token,
            // because the encode step below runs just for non-null results.
            string rv = "{\"code\":\"500\",\"message\":\"Internal server error\"}";
            JToken replyResult = null;

            // Input checks run in their own try, so a missing argument yields this fixed literal
            // reply at once, without the cancellation check or the error encoder.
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
                _logger.Error("Failed to validate parameters: {0}: {1}", ex.Message, ex.StackTrace);
                return "{\"code\":\"500\",\"message\":\"Internal server error\"}";
            }
            
            try
            {
                // A request cancelled before dispatch is answered with action.canceled by the
                // OperationCanceledException catch below.
                cancellationToken.ThrowIfCancellationRequested();
                
                // Each case awaits one handler; a handler that throws skips the rest of this try,
                // and its exception picks the reply in the catch blocks.
                switch (request.Method)
                {
                    case METHOD_GET_ACTIVE_TOKENS:
                        // Leaving replyResult null keeps the encode step from overwriting the
                        // canned reply just assigned.
                        replyResult = null;
                        rv = METHOD_GET_ACTIVE_TOKENS_REPLY;
                        break;

                    case METHOD_GET_KEY_INFO:
                        replyResult = await GetKeyInfo(request, dataProvider, dataSelector, cancellationToken);
                        break;

                    case METHOD_CHANGE_LOCALE:
                        replyResult = await ChangeLocale(request, dataProvider, dataSelector, cancellationToken);
                        break;

                    case METHOD_CREATE_CADES_FROM_BASE64:
                        replyResult = await CreateCAdESFromBase64(request, dataProvider, dataSelector, cancellationToken);
                        break;

                    case METHOD_CREATE_CADES_FROM_BASE64_HASH:
                        replyResult = await CreateCAdESFromBase64Hash(request, dataProvider, dataSelector, cancellationToken);
                        break;

                    case METHOD_APPLY_CADEST:
                        replyResult = await ApplyCAdEST(request, dataProvider, dataSelector, cancellationToken);
                        break;

                    case METHOD_CREATE_CMS_FROM_BASE64:
                        replyResult = await CreateCMSSignatureFromBase64(request, dataProvider, dataSelector, cancellationToken);
                        break;

                    case METHOD_SIGN_XML:
                        replyResult = await SignXml(request, dataProvider, dataSelector, cancellationToken);
                        break;

                    case METHOD_SIGN_XML_ARRAY:
                        replyResult = await SignXmlArray(request, dataProvider, dataSelector, cancellationToken);
                        break;

                    default:
                        // replyResult stays null here too, so this message reply is returned; it
                        // uses code 500, the same code as real failures.
                        _logger.Warn("Not supported method: {0}", request.Method);
                        rv = "{\"code\":\"500\",\"message\":\"Method is not supported\"}";
                        break;
                }

                // Checked again after the handler returns, so a cancellation that arrives during
                // the work discards a finished result and replies action.canceled instead.
                cancellationToken.ThrowIfCancellationRequested();

                // A JValue made by CreateUndefined, as ChangeLocale returns, is still non-null;
                // the encoder then leaves out responseObject, giving {"code":"200"}.
                if (replyResult != null)
                {
                    rv = await WebsocketHandlerUtils.EncodeSucceedResponse(replyResult, (int)HttpStatusCode.OK);
                }
            }
            catch (OperationCanceledException oce)
            {
                // Reached by the two ThrowIfCancellationRequested calls and by any cancellation a
                // handler lets escape unwrapped; handlers that rethrow a cancellation as an
                // Exception with the message action.canceled end in the general catch instead,
                // which sends that same id.
                _logger.Info("Request processing cancelled: {0}: {1}", oce.Message, oce.StackTrace);
                rv = await WebsocketHandlerUtils.EncodeErrorResponse("action.canceled", (int)HttpStatusCode.InternalServerError);
            }
            catch (InvalidDataPreSelectedInfo idpe)
            {
                // Turns the selector failure type into a message id, and any type not listed keeps
                // selector.invalid; for example FailureType PINCode replies invalid.password.
                _logger.Info("Failed to process request selector: {0}: {1}: {2}", idpe.Message, idpe.FailureType, idpe.StackTrace);
                string id = "selector.invalid";
                switch (idpe.FailureType)
                {
                    case InvalidDataPreSelectedInfo.FailureTypeEnum.Device:
                        id = "storage.not.found";
                        break;
                    case InvalidDataPreSelectedInfo.FailureTypeEnum.DeviceEntry:
                        id = "entry.not.found";
                        break;
                    case InvalidDataPreSelectedInfo.FailureTypeEnum.PINCode:
                        id = "invalid.password";
                        break;
                    default:
                        break;
                }
                rv = await WebsocketHandlerUtils.EncodeErrorResponse(id, (int)HttpStatusCode.InternalServerError);
            }
            catch (Exception ex)
            {
                // Any other exception uses its Message as the reply text, which is why handlers
                // throw exceptions whose message is an id like storage.empty or entry.not.found;
                // argument errors send their plain English text.
                _logger.Info("Failed to process request: {0}: {1}", ex.Message, ex.StackTrace);
                rv = await WebsocketHandlerUtils.EncodeErrorResponse(ex.Message, (int)HttpStatusCode.InternalServerError);
            }

            _logger.Debug("Request processing response: {0}", rv);

            return rv;
        }

        /// <summary>
        /// Returns certificate details of one key entry. It needs one string argument, which is
        /// type-checked but not read further. Without request.Selector the entry comes from
        /// dataSelector.Select; with one it is resolved through dataProvider.LoadPreSelected.
        /// Unlike the signing handlers, the mode is fixed and has no PIN form.
        /// </summary>
        private static async System.Threading.Tasks.Task<JToken> GetKeyInfo(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            // Args must hold at least one value; a null or empty list is rejected before any
            // indexing.
            if ((null == request.Args) || (request.Args.Count < 1))
            {
                throw new ArgumentException("Invalid parameters count");
            }

            // storageName
            if (typeof(string) != request.Args[0].GetType())
            {
                // The check is an exact type match on the element; a null element makes GetType
                // throw NullReferenceException first, and that message then becomes the reply
                // text.
                throw new ArgumentException("storageName must be a string");
            }
            // DeviceEntry is used directly instead of GetSelectModeByString, so the key type and
            // PIN forms of the mode never apply here.
            var mode = DataSelectorMode.DeviceEntry;
            DataSelectResult selected = null;

            try
            {
                if (null == request.Selector)
                {
                    selected = await dataSelector.Select(new IDataSelector.SelectParameters
                    { Mode = mode, Source = dataProvider }, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Resolves the caller-supplied selector against the device pool, with a result
                    // object built by the data selector.
                    selected = await dataProvider.LoadPreSelected(
                        mode,
                        dataSelector.DataSelectResultCreator(), request.Selector, null, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (ServiceCoreException)
            {
                // Just forward exact code
                throw;
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is rethrown as a plain Exception carrying the action.canceled id,
                // so HandleRequest answers through its general catch with that id.
                throw new Exception("action.canceled", ex);
            }
            catch (Exception ex)
            {
                // Any other selection failure is only logged and turned into selected = null, so
                // the caller sees entry.not.found below; the first logged value is true when no
                // selector was supplied.
                _logger.Error(
                    String.Format(
                    "Select() failed: {0}: {1}: {2}",
                        null == request.Selector ? true : false,
                        ex.Message,
                        ex.StackTrace));
                selected = null;
            }

            if (null == selected)
            {
                throw new Exception("entry.not.found");
            }

            try
            {
                // Rejects a selection with no entry, or an entry without a certificate, using the
                // same id as a failed selection.
                if (null == selected.Entry?.Certificate)
                {
                    throw new Exception("entry.not.found");
                }

                // All twelve fields are read while the selection is still alive; the finally block
                // disposes it only after this object is built.
                return new JObject
                {
                    ["certNotBefore"] = selected.Entry.CertNotBefore,
                    ["issuerCn"] = selected.Entry.IssuerCn,
                    ["authorityKeyIdentifier"] = selected.Entry.AuthorityKeyIdentifier,
                    ["serialNumber"] = selected.Entry.SerialNumber,
                    ["certNotAfter"] = selected.Entry.CertNotAfter,
                    ["issuerDn"] = selected.Entry.IssuerDn,
                    ["keyId"] = selected.Entry.KeyId,
                    ["alias"] = selected.Entry.Alias,
                    ["pem"] = selected.Entry.CertificatePemEncoded,
                    ["subjectCn"] = selected.Entry.SubjectCn,
                    ["algorithm"] = selected.Entry.Algorithm,
                    ["subjectDn"] = selected.Entry.SubjectDn
                };
            }
            catch (Exception ex)
            {
                // The exception is stored on the selection before rethrowing, and the finally
                // block disposes the selection on both paths.
                selected.Error = ex;
                throw;
            }
            finally
            {
                selected.Dispose();
            }
        }

        /// <summary>
        /// Only validates the requested locale and changes no state. The method is not async, so
        /// each failure is returned as a faulted task, and awaiting it in HandleRequest rethrows
        /// the exception into the general catch.
        /// </summary>
        private static System.Threading.Tasks.Task<JToken> ChangeLocale(Request request, DevicePool _, IDataSelector __, CancellationToken ___)
        {
            try
            {
                if ((null == request.Args) || (request.Args.Count < 1))
                {
                    throw new ArgumentException("Invalid parameters count");
                }

                // language
                if (typeof(string) != request.Args[0].GetType())
                {
                    throw new ArgumentException("language must be a String");
                }

                string locale = (string)request.Args[0];
                bool isSupported = false;
                // A null or empty locale leaves isSupported false and is rejected like an unknown
                // one; a null list of supported locales rejects every value.
                if (!string.IsNullOrEmpty(locale))
                {
                    if (Constants.SupportedLocales != null)
                    {
                        foreach (string it in Constants.SupportedLocales)
                        {
                            // Case-insensitive ordinal match, so EN matches an entry en.
                            isSupported = string.Equals(locale, it, StringComparison.OrdinalIgnoreCase);
                            // The break keeps a match; without it a later non-matching entry would
                            // set isSupported back to false.
                            if (isSupported) break;
                        }
                    }
                }

                if (!isSupported)
                {
                    // The reply message then reads Locale not supported: followed by the value
                    // sent.
                    throw new Exception("Locale not supported: " + locale);
                }
            }
            catch (Exception ex)
            {
                return System.Threading.Tasks.Task.FromException<JToken>(ex);
            }

            // An undefined JValue, so the reply carries only the success code and no
            // responseObject.
            return Task.FromResult((JToken)JValue.CreateUndefined());
        }

        /// <summary>
        /// Builds a CMS signature over whole content. Args are the storage name (type-checked
        /// only), the key type, the base64 content and a Boolean attached flag that decides whether
        /// the content is encapsulated. The signed CMS is returned as one base64 string.
        /// </summary>
        private static async System.Threading.Tasks.Task<JToken> CreateCAdESFromBase64(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            // Four values are required; any extra values are ignored.
            if ((null == request.Args) || (request.Args.Count < 4))
            {
                throw new ArgumentException("Invalid parameters count");
            }

            // storageName
            if (typeof(string) != request.Args[0].GetType())
            {
                throw new ArgumentException("storageName must be a string");
            }

            // certKeyType
            if (typeof(string) != request.Args[1].GetType())
            {
                throw new ArgumentException("keyType must be a String");
            }

            // needPin is true, so SIGN or SIGNATURE gives DeviceSignatureEntryWithPin, AUTH or
            // AUTHENTICATION gives DeviceAuthenticationEntryWithPin, ignoring letter case, and
            // anything else, such as an empty string, gives DeviceEntryWithPin.
            DataSelectorMode selectMode = WebsocketHandlerUtils.GetSelectModeByString((string)request.Args[1], true);
            
            // base64ToSign
            if (typeof(String) != request.Args[2].GetType())
            {
                throw new ArgumentException("base64ToSign must be a String");
            }
            byte[] content;
            try
            {
                // Malformed base64 throws FormatException, which is wrapped so that the reply
                // reads Failed to decode base64ToSign.
                content = Convert.FromBase64String((string)request.Args[2]);
            }
            catch (Exception ex)
            {
                _logger.Warn("FromBase64String() failed: {0}", ex.Message);
                throw new Exception("Failed to decode base64ToSign", ex);
            }

            // attached
            if (typeof(bool) != request.Args[3].GetType())
            {
                throw new ArgumentException("attached must be a Boolean");
            }
            bool attached = (bool)request.Args[3];

            string signature = String.Empty;
            DataSelectResult selected = null;

            try
            {
                // Unlike GetKeyInfo, both the selector and the mode go to dataSelector.Select,
                // with no LoadPreSelected branch.
                selected = await dataSelector.Select(new IDataSelector.SelectParameters
                { Mode = selectMode, Selector = request.Selector, Source = dataProvider }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception selectException) when (selectException is ServiceCoreException || selectException is InvalidDataPreSelectedInfo)
            {
                // Just forward exact code
                throw;
            }
            catch (OperationCanceledException ex)
            {
                // Same conversion as in GetKeyInfo: HandleRequest replies action.canceled through
                // its general catch.
                throw new Exception("action.canceled", ex);
            }
            catch (Exception ex)
            {
                _logger.Error("Select() failed: " + ex.Message + ": " + ex.StackTrace);
                // Other selection failures become storage.not.found; the original exception is
                // kept as the inner one, while the reply uses only this message.
                throw new Exception("storage.not.found", ex);
            }
            try
            {
                // Signing needs both an opened device context and a chosen entry; a null selection
                // also lands here because of the null-conditional reads.
                if ((null == selected?.DeviceContext?.Value) || (null == selected?.Entry))
                {
                    throw new Exception("storage.empty");
                }

                // Authenticated attributes are built from the DER certificate of the chosen entry;
                // attached maps to EncapsulateContent, and no time-stamp parameters are set.
                byte[] cmsData = await TalbeRa.Common.CMSSign.SignContent(selected, content, 
            
                new CMSSignParameters {
                    EncapsulateContent = attached,
                    AuthenticatedAttributes = CMSSignAttributeBuilder.BuildDefaultAuthenticatedAttributes(selected?.Entry?.CertificateDerEncoded)
                }, cancellationToken);
                // Base64 encoding has its own catch so its failure gets a distinct message; the
                // outer catch still records it on the selection.
                try
                {
                    signature = Convert.ToBase64String(cmsData);
                }
                catch (Exception ex)
                {
                    _logger.Warn("ToBase64String() failed: {0}", ex.Message);
                    throw new Exception("Failed to encode CMS to Base64", ex);
                }
            }
            catch (Exception ex)
            {
                // The selection is null here only when Select returned null, so the error is
                // recorded only on an existing result before rethrowing.
                if (selected != null)
                {
                    selected.Error = ex;
                }
                throw;
            }
            finally
            {
                // Disposal runs on success and on failure; the null-conditional call covers a null
                // selection.
                selected?.Dispose();
            }

            return JValue.CreateString(signature);
        }

        /// <summary>
        /// Like CreateCAdESFromBase64, but the third value is a base64 digest that is signed as is
        /// through SignDigest, and there is no attached flag, so only three values are required.
        /// </summary>
        private static async System.Threading.Tasks.Task<JToken> CreateCAdESFromBase64Hash(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if ((null == request.Args) || (request.Args.Count < 3))
            {
                throw new ArgumentException("Invalid parameters count");
            }

            // storageName
            if (typeof(string) != request.Args[0].GetType())
            {
                throw new ArgumentException("storageName must be a string");
            }

            // certKeyType
            if (typeof(string) != request.Args[1].GetType())
            {
                throw new ArgumentException("keyType must be a String");
            }

            DataSelectorMode selectMode = WebsocketHandlerUtils.GetSelectModeByString((string)request.Args[1], true);
            
            // base64MessageDigestToSign
            if (typeof(String) != request.Args[2].GetType())
            {
                throw new ArgumentException("base64MessageDigestToSign must be a String");
            }
            byte[] contentDigest;
            try
            {
                // The digest length is not checked here; any valid base64 passes on to SignDigest.
                contentDigest = Convert.FromBase64String((string)request.Args[2]);
            }
            catch (Exception ex)
            {
                _logger.Warn("FromBase64String() failed: {0}", ex.Message);
                throw new Exception("Failed to decode base64MessageDigestToSign", ex);
            }

            string signature = String.Empty;
            DataSelectResult selected = null;

            try
            {
                selected = await dataSelector.Select(new IDataSelector.SelectParameters
                { Mode = selectMode, Selector = request.Selector, Source = dataProvider }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception selectException) when (selectException is ServiceCoreException || selectException is InvalidDataPreSelectedInfo)
            {
                // Just forward exact code
                throw;
            }
            catch (OperationCanceledException ex)
            {
                throw new Exception("action.canceled", ex);
            }
            catch (Exception ex)
            {
                _logger.Error("Select() failed: " + ex.Message + ": " + ex.StackTrace);
                // Unlike the content variant, the original exception is not attached here; it
                // survives only in the log line above.
                throw new Exception("storage.not.found");
            }
            try
            {
                if ((null == selected?.DeviceContext?.Value) || (null == selected?.Entry))
                {
                    throw new Exception("storage.empty");
                }

                // Only the authenticated attributes are set; the content flag and time-stamp
                // parameters keep their defaults.
                byte[] cmsData = await TalbeRa.Common.CMSSign.SignDigest(selected, contentDigest, 
                
                new CMSSignParameters { 
                    AuthenticatedAttributes = CMSSignAttributeBuilder.BuildDefaultAuthenticatedAttributes(selected?.Entry?.CertificateDerEncoded)
                }, cancellationToken);

                try
                {
                    signature = Convert.ToBase64String(cmsData);
                }
                catch (Exception ex)
                {
                    _logger.Warn("ToBase64String() failed: {0}", ex.Message);
                    throw new Exception("Failed to encode CMS to Base64", ex);
                }
            }
            catch (Exception ex)
            {
                if (selected != null)
                {
                    selected.Error = ex;
                }
                throw;
            }
            finally
            {
                selected?.Dispose();
            }

            return JValue.CreateString(signature);
        }

        /// <summary>
        /// Adds a time stamp to an existing CMS without selecting any key, so the pool and selector
        /// parameters are discarded. The storage name and key type are only type-checked; the third
        /// value is the base64 CMS, and the stamped CMS comes back as base64.
        /// </summary>
        private static async System.Threading.Tasks.Task<JToken> ApplyCAdEST(Request request, DevicePool _, IDataSelector __, CancellationToken cancellationToken)
        {
            if ((null == request.Args) || (request.Args.Count < 3))
            {
                throw new ArgumentException("Invalid parameters count");
            }

            // storageName
            if (typeof(string) != request.Args[0].GetType())
            {
                throw new ArgumentException("storageName must be a string");
            }

            // certKeyType
            if (typeof(string) != request.Args[1].GetType())
            {
                throw new ArgumentException("keyType must be a String");
            }

            // cmsForTS
            if (typeof(String) != request.Args[2].GetType())
                throw new ArgumentException("cmsForTS must be a String in Base64");
            byte[] cmsForTs;
            try
            {
                // Malformed base64 is reported as Failed to decode cmsForTs.
                cmsForTs = Convert.FromBase64String((string)request.Args[2]);
            }
            catch (Exception ex)
            {
                _logger.Warn("FromBase64String() failed: {0}", ex.Message);
                throw new Exception("Failed to decode cmsForTs", ex);
            }

            // No try surrounds this call, so its exceptions reach HandleRequest unchanged; an
            // OperationCanceledException thrown here is answered with action.canceled.
            byte[] cmsData = await TalbeRa.Common.CMSSign.AddTimeStamp(cmsForTs, null, cancellationToken);
            string signature;
            try
            {
                signature = Convert.ToBase64String(cmsData);
            }
            catch (Exception ex)
            {
                _logger.Warn("ToBase64String() failed: {0}", ex.Message);
                throw new Exception("Failed to encode CMS to Base64", ex);
            }

            return JValue.CreateString(signature);
        }

        /// <summary>
        /// Same arguments and flow as CreateCAdESFromBase64; the one difference is that
        /// TspParameters are set from TimeStampClient defaults when signing.
        /// </summary>
        private static async System.Threading.Tasks.Task<JToken> CreateCMSSignatureFromBase64(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken) 
        {
            if ((null == request.Args) || (request.Args.Count < 4))
            {
                throw new ArgumentException("Invalid parameters count");
            }

            // storageName
            if (typeof(string) != request.Args[0].GetType())
            {
                throw new ArgumentException("storageName must be a string");
            }

            // certKeyType
            if (typeof(string) != request.Args[1].GetType())
            {
                throw new ArgumentException("keyType must be a String");
            }

            DataSelectorMode selectMode = WebsocketHandlerUtils.GetSelectModeByString((string)request.Args[1], true);
            
            // base64ToSign
            if (typeof(String) != request.Args[2].GetType())
            {
                throw new ArgumentException("base64ToSign must be a String");
            }
            byte[] content;
            try
            {
                content = Convert.FromBase64String((string)request.Args[2]);
            }
            catch (Exception ex)
            {
                _logger.Warn("FromBase64String() failed: {0}", ex.Message);
                throw new Exception("Failed to decode base64ToSign", ex);
            }

            // attached
            if (typeof(bool) != request.Args[3].GetType())
            {
                throw new ArgumentException("attached must be a Boolean");
            }
            bool attached = (bool)request.Args[3];

            string signature = String.Empty;
            DataSelectResult selected = null;

            try
            {
                selected = await dataSelector.Select(new IDataSelector.SelectParameters
                { Mode = selectMode, Selector = request.Selector, Source = dataProvider }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception selectException) when (selectException is ServiceCoreException || selectException is InvalidDataPreSelectedInfo)
            {
                // Just forward exact code
                throw;
            }
            catch (OperationCanceledException ex)
            {
                throw new Exception("action.canceled", ex);
            }
            catch (Exception ex)
            {
                _logger.Error("Select() failed: " + ex.Message + ": " + ex.StackTrace);
                // As in the digest variant, the original exception is only logged, not attached.
                throw new Exception("storage.not.found");
            }
            try
            {
                if ((null == selected?.DeviceContext?.Value) || (null == selected?.Entry))
                {
                    throw new Exception("storage.empty");
                }

                // TspParameters are the only addition over CreateCAdESFromBase64, handing the
                // signer the default time-stamp settings.
                byte[] cmsData = await TalbeRa.Common.CMSSign.SignContent(selected, content, 
                
                new CMSSignParameters {
                    EncapsulateContent = attached,
                    AuthenticatedAttributes = CMSSignAttributeBuilder.BuildDefaultAuthenticatedAttributes(selected?.Entry?.CertificateDerEncoded),
                    TspParameters = TimeStampClient.GetDefaultParameters()
                }, cancellationToken);

                try
                {
                    signature = Convert.ToBase64String(cmsData);
                }
                catch (Exception ex)
                {
                    _logger.Warn("ToBase64String() failed: {0}", ex.Message);
                    throw new Exception("Failed to encode CMS to Base64", ex);
                }
            }
            catch (Exception ex)
            {
                if (selected != null)
                {
                    selected.Error = ex;
                }
                throw;
            }
            finally
            {
                selected?.Dispose();
            }

            return JValue.CreateString(signature);
        }

        /// <summary>
        /// Signs one XML document. Args are the storage name (type-checked only), the key type and
        /// the XML text; the signed XML string from XMLSign.Document is the result.
        /// </summary>
        private static async System.Threading.Tasks.Task<JToken> SignXml(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if ((null == request.Args) || (request.Args.Count < 3))
            {
                throw new ArgumentException("Invalid parameters count");
            }

            // storageName
            if (typeof(string) != request.Args[0].GetType())
            {
                throw new ArgumentException("storageName must be a string");
            }
            // certKeyType
            if (typeof(string) != request.Args[1].GetType())
            {
                throw new ArgumentException("keyType must be a String");
            }

            DataSelectorMode selectMode = WebsocketHandlerUtils.GetSelectModeByString((string)request.Args[1], true);

            // xmlToSign
            if (typeof(String) != request.Args[2].GetType())
            {
                throw new ArgumentException("xmlToSign must be a String");
            }

            string signature = String.Empty;
            DataSelectResult selected = null;

            try
            {
                selected = await dataSelector.Select(new IDataSelector.SelectParameters
                { Mode = selectMode, Selector = request.Selector, Source = dataProvider }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception selectException) when (selectException is ServiceCoreException || selectException is InvalidDataPreSelectedInfo)
            {
                // Just forward exact code
                throw;
            }
            catch (OperationCanceledException ex)
            {
                throw new Exception("action.canceled", ex);
            }
            catch (Exception ex)
            {
                _logger.Error("Select() failed: " + ex.Message + ": " + ex.StackTrace);
                throw new Exception("storage.not.found", ex);
            }

            try
            {
                if ((null == selected?.DeviceContext?.Value) || (null == selected?.Entry))
                {
                    throw new Exception("storage.empty");
                }
                
                // The XML text goes unparsed to XMLSign.Document with the prefix ds; errors from
                // it propagate and are recorded on the selection.
                signature = await TalbeRa.Common.XMLSign.Document(selected, (string)request.Args[2], "ds", cancellationToken);
            }
            catch (Exception ex)
            {
                if (selected != null)
                {
                    selected.Error = ex;
                }
                throw;
            }
            finally
            {
                selected?.Dispose();
            }

            return JValue.CreateString(signature);
        }

        /// <summary>
        /// Signs several XML documents with one key selection, so the device and entry are chosen
        /// once for the whole batch. The third value must be a JSON array of XML strings; the
        /// result is a JSON array of signed strings.
        /// </summary>
        private static async System.Threading.Tasks.Task<JToken> SignXmlArray(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if ((null == request.Args) || (request.Args.Count < 3))
            {
                throw new ArgumentException("Invalid parameters count");
            }

            // storageName
            if (typeof(string) != request.Args[0].GetType())
            {
                throw new ArgumentException("storageName must be a string");
            }
            // certKeyType
            if (typeof(string) != request.Args[1].GetType())
            {
                throw new ArgumentException("keyType must be a String");
            }

            DataSelectorMode selectMode = WebsocketHandlerUtils.GetSelectModeByString((string)request.Args[1], true);
            
            // XmlsToSign
            if (typeof(JArray) != request.Args[2].GetType())
            {
                // Only a JArray passes; a single string is rejected here instead of being treated
                // as a one-item list.
                throw new ArgumentException("XmlsToSign must be an Array");
            }
            List<string> xmlsToSign;
            try
            {
                // Elements that Json.NET cannot convert to string make ToObject throw, which is
                // reported as Failed to decode xmls to sign array.
                xmlsToSign = ((JArray)request.Args[2]).ToObject<List<string>>();
            }
            catch (Exception ex)
            {
                _logger.Warn("JArray.ToObject() failed: {0}", ex.Message);
                throw new Exception("Failed to decode xmls to sign array", ex);
            }

            IList<string> signatures = null;
            DataSelectResult selected = null;

            try
            {
                selected = await dataSelector.Select(new IDataSelector.SelectParameters
                { Mode = selectMode, Selector = request.Selector, Source = dataProvider }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception selectException) when (selectException is ServiceCoreException || selectException is InvalidDataPreSelectedInfo)
            {
                // Just forward exact code
                throw;
            }
            catch (System.OperationCanceledException ex)
            {
                throw new Exception("action.canceled", ex);
            }
            catch (Exception ex)
            {
                _logger.Error("Select() failed: " + ex.Message + ": " + ex.StackTrace);
                throw new Exception("storage.not.found");
            }

            try
            {
                if ((null == selected?.DeviceContext?.Value) || (null == selected?.Entry))
                {
                    throw new Exception("storage.empty");
                }

                signatures = await TalbeRa.Common.XMLSign.DocumentsArray(selected, xmlsToSign, "ds", cancellationToken).ConfigureAwait(false);
                // A null list is turned into an exception here, so the JArray built after the
                // finally block never sees null.
                if (null == signatures)
                {
                    throw new Exception("SignXmlArray() returned null signatures array");
                }
            }
            catch (Exception ex)
            {
                if (selected != null)
                {
                    selected.Error = ex;
                }
                throw;
            }
            finally
            {
                selected?.Dispose();
            }

            // Each signature becomes one string item of the returned JArray.
            object[] resultArray = signatures.ToArray();
            return new JArray(resultArray);
        }
    }
}
