/*
 * Turns JSON text requests from a websocket into certificate listings and token signing
 * operations, and returns JSON text replies. HandleTextMessage first lets HandleMessageDirect
 * answer. Otherwise HandleMessageJson decodes the message into a Request and dispatches on its
 * Function name to one private handler. Each handler decodes its own Param object, usually queries
 * the DevicePool or IDataSelector, and serializes a compact JObject. Signing handlers get a
 * DataSelectResult from SelectSigner, record any failure on it, and dispose it in their finally
 * block. Handler failures become error JSON carrying the request id, while cancellations are
 * rethrown up to HandleMessageJson.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

using TalbeRa.Common;

using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace TalbeRa.ServiceCore.CS
{
    /// <summary>
    /// Holds no instance state: every handler is static and works only on its arguments plus the
    /// shared logger and random source below.
    /// </summary>
    internal class WebsocketHandler : IWebsocketMessageHandler
    {
        #region Members

        private static readonly TalbeRa.Common.Logger _logger =
            TalbeRa.Common.LogManager.GetLog();

        /// <summary>
        /// Shared source of the 16 random bytes that form the transaction id attribute when a Sign
        /// request gives no transID.
        /// </summary>
        private static readonly SecureRandom _randomGenerator = new SecureRandom();

        /// <summary>
        /// Function names that HandleMessageJson compares against the request's Function ignoring
        /// case, so "sign", "Sign" and "SIGN" all reach the same handler.
        /// </summary>
        public const string FUNCTION_NAME_GET_ALL_CERTIFICATE = "GetAllCertificate";
        public const string FUNCTION_NAME_GET_ALL_KEYS = "GetAllKeys";
        public const string FUNCTION_NAME_GET_PROF_INFO = "GetProfInfo";
        public const string FUNCTION_NAME_LOAD_KEY_FROM_PROFILE = "LoadKeyFromProfile";
        public const string FUNCTION_NAME_LOAD_PROFILE_FROM_TOKENS = "LoadProfileFromTokens";
        public const string FUNCTION_NAME_LOAD_KEY_FROM_TOKENS = "LoadKeyFromTokens";
        public const string FUNCTION_NAME_NATIVE_SIGN = "NativeSign";
        public const string FUNCTION_NAME_SIGN = "Sign";
        public const string FUNCTION_NAME_SIGN_XML = "SignXML";

        /// <summary>
        /// Profile name written into every certificate entry by GetKeyAndCertInfoFromEntry and into
        /// the single profile that LoadProfileFromTokens lists.
        /// </summary>
        public const string PROFILE_DEFAULT = "TALBERA";

        /// <summary>
        /// Error text used only when HandleMessageDirect sees cancellation; cancellations during
        /// JSON handling send the exception's own message instead.
        /// </summary>
        public const string MSG_CANCELED = "action.canceled";
        public const string MSG_FUNCTION_NOT_SUPPORTED = "Function is not supported";

        /// <summary>
        /// Fixed reply returned by GetInternalServerError; the listing handlers also start rv with
        /// it and then overwrite it on success or on a caught error.
        /// </summary>
        public const string JSON_INTERNAL_SERVER_ERROR =
            "{\"result\":\"false\",\"code\":\"500\",\"error\":\"Internal server error\"}";

        #endregion

        #region IWebsocketMessageHandler implementation

        /// <summary>
        /// Construct object
        /// </summary>
        public WebsocketHandler()
        {
        }

        /// <summary>
        /// </summary>
        public string GetGreetingMessage()
        {
            // Returns null, so this handler supplies no greeting text.
            return null;
        }

        /// <summary>
        /// </summary>
        public string GetInternalServerError()
        {
            return JSON_INTERNAL_SERVER_ERROR;
        }

        /// <summary>
        /// </summary>
        public async Task<string> HandleTextMessage(string message, DevicePool dataProvider, 
            IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            // Logs only the length, because the request text may hold the pass field that signing
            // requests carry.
            _logger.Debug("REQUEST: {0} chars", message?.Length ?? 0);

            // The direct path runs first; when Item1 is true its text is the whole reply and JSON
            // decoding is skipped entirely.
            Tuple<bool, string> directHandleResult = await HandleMessageDirect(message, cancellationToken);
            if (directHandleResult.Item1)
            {
                return directHandleResult.Item2;
            }

            string response = await HandleMessageJson(message, dataProvider, dataSelector, cancellationToken);
            // The full reply is logged at debug level, including any signature or certificate data
            // it carries.
            _logger.Debug("RESPONSE: {0}", response);
            return response;
        }

        /// <summary>
        /// Returns (handled, reply). With a live token it reports not handled and an empty reply. A
        /// token that is already cancelled makes it report handled with a canceled error reply,
        /// which HandleTextMessage then returns without reaching JSON handling.
        /// </summary>
        public async Task<Tuple<bool, string>> HandleMessageDirect(string message, CancellationToken cancellationToken)
        {
            // Maybe it's not possible to handle the message
            string rv = string.Empty;
            bool isHandled;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                isHandled = false;

                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException ex)
            {
                _logger.Info("HandleMessageDirect() cancelled: {0}: {1}", ex.Message, ex.StackTrace);
                isHandled = true;
                // Passing a null Request leaves out id and Function, giving
                // {"result":"false","error":"action.canceled","code":"500"}.
                rv = await EncodeErrorResponse(MSG_CANCELED, 500, (Request)null, false);
            }
            catch (Exception ex)
            {
                _logger.Info("HandleMessageDirect() failed: {0}: {1}", ex.Message, ex.StackTrace);
                isHandled = true;
                rv = await EncodeErrorResponse(ex.Message, 500, (Request)null, false);
            }

            return new Tuple<bool, string>(isHandled, rv);
        }

        /// <summary>
        /// </summary>
        public async Task<string> HandleMessageJson(string message, DevicePool dataProvider, 
            IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            // The thread id is logged so that concurrent requests can be told apart in the debug
            // log.
            _logger.Debug("HandleMessageJson: {0}", Thread.CurrentThread.ManagedThreadId);

            // DecodeRequest is awaited outside the try below, so an empty or malformed message
            // ends as an exception to the caller rather than as an error reply.
            Request decodedRequest = await DecodeRequest(message);
            _logger.Debug("Function: {0}", decodedRequest?.Function);

            // A cancellation at this point also reaches the caller as an exception; only
            // cancellations raised inside the try are turned into JSON.
            cancellationToken.ThrowIfCancellationRequested();

            string rv;
            try
            {
                // Each branch returns the handler's reply directly, and falling past all of them
                // means the name is unknown. A message that is the JSON literal null leaves
                // decodedRequest null; the NullReferenceException raised here is caught below like
                // any other failure.
                if (string.Equals(decodedRequest.Function, FUNCTION_NAME_LOAD_KEY_FROM_PROFILE, 
                    StringComparison.OrdinalIgnoreCase))
                {
                    return await LoadKeyFromProfile(decodedRequest, dataProvider, dataSelector, cancellationToken);
                }

                if (string.Equals(decodedRequest.Function, FUNCTION_NAME_SIGN_XML, StringComparison.OrdinalIgnoreCase))
                {
                    return await SignXML(decodedRequest, dataProvider, dataSelector, cancellationToken);
                }

                if (string.Equals(decodedRequest.Function, FUNCTION_NAME_SIGN, StringComparison.OrdinalIgnoreCase))
                {
                    return await Sign(decodedRequest, dataProvider, dataSelector, cancellationToken);
                }

                if (string.Equals(decodedRequest.Function, FUNCTION_NAME_GET_ALL_CERTIFICATE, 
                    StringComparison.OrdinalIgnoreCase))
                {
                    return await GetAllCertificate(decodedRequest, dataProvider, dataSelector, cancellationToken);
                }

                if (string.Equals(decodedRequest.Function, FUNCTION_NAME_GET_ALL_KEYS, 
                    StringComparison.OrdinalIgnoreCase))
                {
                    return await GetAllKeys(decodedRequest, dataProvider, dataSelector, cancellationToken);
                }

                if (string.Equals(decodedRequest.Function, FUNCTION_NAME_GET_PROF_INFO, 
                    StringComparison.OrdinalIgnoreCase))
                {
                    return await GetProfInfo(decodedRequest, dataProvider, dataSelector, cancellationToken);
                }

                if (string.Equals(decodedRequest.Function, FUNCTION_NAME_NATIVE_SIGN, 
                    StringComparison.OrdinalIgnoreCase))
                {
                    return await NativeSign(decodedRequest, dataProvider, dataSelector, cancellationToken);
                }

                if (string.Equals(decodedRequest.Function, FUNCTION_NAME_LOAD_KEY_FROM_TOKENS, 
                    StringComparison.OrdinalIgnoreCase))
                {
                    return await LoadKeyFromTokens(decodedRequest, dataProvider, dataSelector, cancellationToken);
                }

                if (string.Equals(decodedRequest.Function, FUNCTION_NAME_LOAD_PROFILE_FROM_TOKENS, 
                    StringComparison.OrdinalIgnoreCase))
                {
                    return await LoadProfileFromTokens(decodedRequest, dataProvider, dataSelector, cancellationToken);
                }
            }
            catch (OperationCanceledException ex)
            {
                // Handlers rethrow OperationCanceledException, so a cancellation in any of them
                // ends here. The reply carries the exception message with no id or Function,
                // because null is passed for the request.
                _logger.Info("HandleMessageJson() cancelled: {0}: {1}", ex.Message, ex.StackTrace);
                return await EncodeErrorResponse(ex.Message, 500, (Request)null, false);
            }
            catch (Exception ex)
            {
                // Other failures land here, such as "Param is null" or decode errors that handlers
                // throw before their own try. They become a 500 reply that keeps Function and,
                // when Param still parses, the id.
                _logger.Info("HandleMessageJson() failed: {0}: {1}: {2}", decodedRequest?.Function, ex.Message, ex.StackTrace);
                return await EncodeErrorResponse(ex.Message, 500, decodedRequest, false);
            }

            // Reached only when no branch matched; the reply keeps the unknown Function name and
            // the id so the client can pair it with its request.
            _logger.Warn("HandleMessageJson() not supported function: {0}", decodedRequest.Function);
            rv = await EncodeErrorResponse(MSG_FUNCTION_NOT_SUPPORTED, 500, decodedRequest, false);

            return rv;
        }

        #endregion

        #region Support functions

        // JSON encoding/decoding
        //////////////////////////////////////////////////////////////////////////////////////////
        private static Task<Request> DecodeRequest(string jsonInput)
        {
            // Runs synchronously and wraps the outcome in a Task. Null or empty input becomes
            // ArgumentNullException and bad JSON a failed task, both logged. The text "null"
            // yields a completed task holding a null Request.
            Request rv;
            try
            {
                if (string.IsNullOrEmpty(jsonInput))
                {
                    throw new ArgumentNullException(nameof(jsonInput));
                }

                rv = JsonConvert.DeserializeObject<Request>(jsonInput);
            }
            catch (Exception ex)
            {
                _logger.Error("DecodeRequest() failed: {0}: {1}", ex.Message, ex.StackTrace);
                return Task.FromException<Request>(ex);
            }

            return Task.FromResult(rv);
        }

        /// <summary>
        /// Builds the error reply. JObject keeps insertion order, so idIsLast only moves id to the
        /// front or the end of the text. Example: message "x", code 500, function "Sign", id "7",
        /// idIsLast false gives
        /// {"id":"7","Function":"Sign","result":"false","error":"x","code":"500"}; with true, id
        /// follows code. An empty id or function is left out.
        /// </summary>
        private static Task<string> EncodeErrorResponse(string errorMessage, int code, 
            string functionName, string id, bool idIsLast)
        {
            JObject json = new JObject();
            try
            {
                if (!idIsLast && !string.IsNullOrEmpty(id))
                {
                    json[@"id"] = id;
                }

                if (!string.IsNullOrEmpty(functionName))
                {
                    json[@"Function"] = functionName;
                }

                json[@"result"] = @"false";
                json[@"error"] = errorMessage;
                json[@"code"] = code.ToString();

                if (idIsLast && !string.IsNullOrEmpty(id))
                {
                    json[@"id"] = id;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("EncodeErrorResponse() failed: {0}: {1}", ex.Message, ex.StackTrace);
                return Task.FromException<string>(ex);
            }

            return Task.FromResult(json.ToString(Formatting.None));
        }

        /// <summary>
        /// Recovers the id by parsing request.Param a second time as RequestParam. Any parse
        /// failure is swallowed, so an error reply is still produced, just without id. An empty id
        /// becomes null, which the other overload leaves out.
        /// </summary>
        private static Task<string> EncodeErrorResponse(string errorMessage, int code, Request request, bool idIsLast)
        {
            string id = null;
            try
            {
                if (request != null)
                {
                    if (request.Param?.Value != null)
                    {
                        RequestParam requestParam = JsonConvert.DeserializeObject<RequestParam>(request.Param.Value.ToString());
                        id = requestParam?.id;
                    }
                }
            }
            catch
            {
            }

            return EncodeErrorResponse(errorMessage, code, request?.Function, 
                string.IsNullOrEmpty(id) ? null : id, idIsLast);
        }

        // LoadKeyFromProfile
        //////////////////////////////////////////////////////////////////////////////////////////
        private static async Task<string> LoadKeyFromProfile(Request request, DevicePool dataProvider, 
            IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            // A missing Param throws before this method's try, so HandleMessageJson reports it;
            // every handler below starts with the same check.
            if (request.Param == null || request.Param.Value == null)
            {
                throw new Exception("Param is null");
            }

            RequestParamProfileAndPass options;
            try
            {
                // Param is turned back into text and deserialized into typed options. A JSON null
                // value deserializes to null and is rejected. Only options.id is read by this
                // handler.
                options = JsonConvert.DeserializeObject<RequestParamProfileAndPass>(request.Param.Value.ToString());
                if (options == null)
                {
                    throw new Exception("Failed to parse function parameter");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to decode Param from JSON: {0}: {1}", ex.Message, ex.StackTrace);
                throw new Exception("Failed to decode Param from JSON", ex);
            }

            cancellationToken.ThrowIfCancellationRequested();

            string rv = JSON_INTERNAL_SERVER_ERROR;
            try
            {
                // The dictionary maps each device to its list of entries and is disposed when the
                // block ends; ConfigureAwait(false) lets the rest run on any thread.
                using (DeviceReferenceDictionary devicesAndEntries = await dataProvider
                    .ListDevicesWithEntries(null, cancellationToken).ConfigureAwait(false))
                {
                    if (devicesAndEntries == null)
                    {
                        throw new Exception("ListDevicesWithEntries() returned null");
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Keys are added in the order id, Function, result, then certificateN, and
                    // appear in that order in the reply text.
                    JObject root = new JObject();
                    if (!string.IsNullOrEmpty(options.id))
                    {
                        root[@"id"] = options.id;
                    }

                    root[@"Function"] = request.Function;
                    root[@"result"] = @"true";

                    // counter runs across all devices, so names are consecutive. Example: a device
                    // with two entries followed by one with one entry gives certificate0,
                    // certificate1, certificate2. A device whose entry list is null adds nothing.
                    int counter = 0;
                    foreach (KeyValuePair<DeviceReference, IList<DeviceEntry>> item in devicesAndEntries)
                    {
                        if (item.Value != null)
                        {
                            for (int i = 0; i < item.Value.Count; i++)
                            {
                                // A null entry makes GetKeyAndCertInfoFromEntry throw
                                // ArgumentNullException, which turns the whole reply into an error
                                // response.
                                root[string.Format(@"certificate{0}", counter)] =
                                    GetKeyAndCertInfoFromEntry(PROFILE_DEFAULT, item.Value[i]);

                                cancellationToken.ThrowIfCancellationRequested();

                                ++counter;
                            }
                        }
                    }

                    rv = root.ToString(Formatting.None);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that HandleMessageJson, not this method, builds the
                // reply.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process function: {0}: {1}: {2}", request.Function, 
                    ex.Message, ex.StackTrace);
                // Other errors, including a null dictionary, become an error reply with this
                // request's Function and id placed first.
                rv = await EncodeErrorResponse(ex.Message, 500, request.Function, options.id, false);
            }

            return rv;
        }

        /// <summary>
        /// Describes one entry as a flat JObject: names, validity, key usage, extended usages,
        /// serial, profile, the DER certificate in Base64 and the public key bits in hex.
        /// </summary>
        private static JToken GetKeyAndCertInfoFromEntry(string profile, DeviceEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            // Validity is printed as fourteen digits (yyyyMMddHHmmss) with a literal Z appended;
            // no time zone conversion is done here. algID is the same fixed value for every entry,
            // whatever its key algorithm.
            JObject rv = new JObject
            {
                [@"issuerDN"] = entry.IssuerDn,
                [@"subjectDN"] = entry.SubjectDn,
                [@"validFrom"] = entry.Certificate.NotBefore.ToString(@"yyyyMMddHHmmss", 
                    CultureInfo.InvariantCulture) + "Z",
                [@"validTo"] = entry.Certificate.NotAfter.ToString(@"yyyyMMddHHmmss", 
                    CultureInfo.InvariantCulture) + "Z",
                [@"algID"] = @"10810"
            };

            // A missing or unreadable KeyUsage extension yields two empty strings rather than an
            // error, so the entry is still listed.
            Tuple<string, string> keyUsageInfo = GetCertificateKeyUsageInfo(entry);
            rv[@"usage"] = keyUsageInfo.Item1;
            rv[@"usageStr"] = keyUsageInfo.Item2;

            // Extended key usage OIDs are joined with ';' in certificate order, so two purposes A
            // and B give "A;B". An absent extension gives an empty string.
            string keyEx = string.Empty;
            var extendedKeyUsage = entry.Certificate.GetExtendedKeyUsage();
            if (extendedKeyUsage != null)
            {
                foreach (DerObjectIdentifier it in extendedKeyUsage)
                {
                    if (it != null && !string.IsNullOrEmpty(it.Id))
                    {
                        if (!string.IsNullOrEmpty(keyEx))
                        {
                            keyEx += @";";
                        }

                        keyEx += it.Id;
                    }
                }
            }

            rv[@"keyEx"] = keyEx;
            rv[@"serialNumber"] = entry.SerialNumber;
            rv[@"profile"] = profile;
            // certificateBlob is the entry's stored DER bytes in Base64; keyBlob is the contents
            // of the subject public key bit string, hex-encoded.
            rv[@"certificateBlob"] = Convert.ToBase64String(entry.CertificateDerEncoded);
            rv[@"keyOid"] = entry.KeyAlgorithmOID;
            rv[@"keyBlob"] = Utils.BufferToHexString(
                entry.Certificate.CertificateStructure.SubjectPublicKeyInfo.PublicKeyData.GetOctets());

            return rv;
        }

        /// <summary>
        /// Returns (usage, usageStr): the KeyUsage bit string as a decimal integer and a
        /// comma-separated list of the set flags in a fixed order. Example: a first byte of 0xC0
        /// gives IntValue 192. That value has the DigitalSignature (128) and NonRepudiation (64)
        /// bits, giving ("192", "Digital signature,Non-repudiation").
        /// </summary>
        private static Tuple<string, string> GetCertificateKeyUsageInfo(DeviceEntry entry)
        {
            string usage;
            string usageStr = string.Empty;

            try
            {
                // Find PRIV KEY
                if (entry.Certificate == null)
                {
                    throw new Exception(@"Certificate not present in entry");
                }

                // GetExtensionValue returns the extension wrapped in an OCTET STRING;
                // FromExtensionValue unwraps it before the bit string is read.
                var ext = entry.Certificate.GetExtensionValue(X509Extensions.KeyUsage);
                if (ext == null)
                {
                    throw new Exception(@"KeyUsage extension is not found in certificate");
                }

                int intKeyUsage = DerBitString.GetInstance(X509ExtensionUtilities.FromExtensionValue(ext)).IntValue;
                usage = intKeyUsage.ToString();

                // Each check adds a comma only when a name is already present, so the list never
                // starts or ends with a comma.
                if ((intKeyUsage & KeyUsage.DigitalSignature) != 0)
                {
                    if (!string.IsNullOrEmpty(usageStr))
                    {
                        usageStr += @",";
                    }

                    usageStr += @"Digital signature";
                }

                if ((intKeyUsage & KeyUsage.NonRepudiation) != 0)
                {
                    if (!string.IsNullOrEmpty(usageStr))
                    {
                        usageStr += @",";
                    }

                    usageStr += @"Non-repudiation";
                }

                if ((intKeyUsage & KeyUsage.KeyEncipherment) != 0)
                {
                    if (!string.IsNullOrEmpty(usageStr))
                    {
                        usageStr += @",";
                    }

                    usageStr += @"Key encipherment";
                }

                if ((intKeyUsage & KeyUsage.DataEncipherment) != 0)
                {
                    if (!string.IsNullOrEmpty(usageStr))
                    {
                        usageStr += @",";
                    }

                    usageStr += @"Data encipherment";
                }

                if ((intKeyUsage & KeyUsage.KeyAgreement) != 0)
                {
                    if (!string.IsNullOrEmpty(usageStr))
                    {
                        usageStr += @",";
                    }

                    usageStr += @"Key agreement";
                }


                if ((intKeyUsage & KeyUsage.KeyCertSign) != 0)
                {
                    if (!string.IsNullOrEmpty(usageStr))
                    {
                        usageStr += @",";
                    }

                    usageStr += @"Certificate signing";
                }


                if ((intKeyUsage & KeyUsage.CrlSign) != 0)
                {
                    if (!string.IsNullOrEmpty(usageStr))
                    {
                        usageStr += @",";
                    }

                    usageStr += @"CRL signing";
                }


                if ((intKeyUsage & KeyUsage.EncipherOnly) != 0)
                {
                    if (!string.IsNullOrEmpty(usageStr))
                    {
                        usageStr += @",";
                    }

                    usageStr += @"Encipher only";
                }

                // DecipherOnly sits in the second byte of the bit string, which IntValue also
                // reads, so it is found like the other flags.
                if ((intKeyUsage & KeyUsage.DecipherOnly) != 0)
                {
                    if (!string.IsNullOrEmpty(usageStr))
                    {
                        usageStr += @",";
                    }

                    usageStr += @"Decipher only";
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing certificate or extension, is logged as a
                // warning and both strings are cleared, so callers still emit the entry.
                _logger.Warn("Failed to parse Certificate.KeyUsage: {0}: {1}", ex.Message, ex.StackTrace);
                usage = string.Empty;
                usageStr = string.Empty;
            }

            return new Tuple<string, string>(usage, usageStr);
        }

        /// <summary>
        /// Decides which entry signs and with what PIN, returning a DataSelectResult the caller
        /// must dispose. Given a serial, it first asks the selector for the default entry, and a
        /// password replaces that entry's PIN. If that entry's serial differs, a password triggers
        /// a search of every device. Without a password, or without a serial, the selector's
        /// DeviceEntryWithPin mode is used.
        /// </summary>
        private static async Task<DataSelectResult> SelectSigner(string serialNumber, string password, 
            DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            DataSelectResult rv;
            if (!string.IsNullOrEmpty(serialNumber))
            {
                // either from cache or from pool later
                rv = await dataSelector.Select(
                    new IDataSelector.SelectParameters { Mode = DataSelectorMode.DefaultDeviceEntryWithPin, 
                    Source = dataProvider }, cancellationToken);
                // On cancellation the result obtained so far is disposed before the throw, since
                // no caller will receive it.
                if (cancellationToken.IsCancellationRequested)
                    rv?.Dispose();
                cancellationToken.ThrowIfCancellationRequested();

                if (rv != null)
                {
                    // Serial numbers are compared ignoring case, so hex serials written in upper
                    // or lower case both match.
                    if (string.Equals(serialNumber, rv.Entry?.SerialNumber, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Debug("Default certificate serial number matched: {0}", serialNumber);

                        if (!string.IsNullOrEmpty(password))
                        {
                            _logger.Debug("Use command pass(word)");
                            rv.PINCode = password;
                        }
                    }
                    else
                    {
                        // A default entry with a different serial is released here, so the search
                        // below starts from null.
                        rv.Dispose();
                        rv = null;
                    }
                }

                if (rv == null)
                {
                    // load from the pool
                    if (!string.IsNullOrEmpty(password))
                    {
                        // The device list is disposed after the search; the device that was found
                        // keeps its own reference through Retain below.
                        using (DeviceReferenceList devices = await dataProvider.ListDevices(cancellationToken))
                        {
                            if (devices != null)
                            {
                                foreach (DeviceReference device in devices)
                                {
                                    // Entries are listed per device and the first one whose serial
                                    // matches wins; the outer loop stops as soon as rv is set.
                                    IList<DeviceEntry> entries = await device.Value.ListEntries(null, cancellationToken);
                                    if (entries != null)
                                    {
                                        foreach (DeviceEntry entry in entries)
                                        {
                                            if (string.Equals(serialNumber, entry.SerialNumber, 
                                                StringComparison.OrdinalIgnoreCase))
                                            {
                                                _logger.Debug("Certificate with given serial number found: {0}", 
                                                    serialNumber);

                                                // The selector supplies a factory for empty results;
                                                // a missing factory or a null result is reported as
                                                // OutOfMemoryException.
                                                rv = dataSelector.DataSelectResultCreator()?.Invoke();
                                                if (rv == null)
                                                {
                                                    throw new OutOfMemoryException();
                                                }

                                                rv.DeviceContext = device;
                                                rv.Entry = entry;
                                                rv.PINCode = password;

                                                // rv has tons of error checks so we need to increment reference counter
                                                device.Retain();

                                                break;
                                            }

                                            cancellationToken.ThrowIfCancellationRequested();
                                        }
                                    }

                                    if (rv != null)
                                    {
                                        break;
                                    }
                                }
                            }

                            if (rv == null)
                            {
                                // A password together with an unknown serial fails here instead of
                                // falling back to the selector.
                                throw new Exception(@"Certificate with given serial number not found: " + serialNumber);
                            }
                        }
                    }
                    else
                    {
                        // No password given: the selector's result is used as returned, and the
                        // checks below still require a device, an entry and a PIN.
                        rv = await dataSelector.Select(
                            new IDataSelector.SelectParameters { 
                                Mode = DataSelectorMode.DeviceEntryWithPin, 
                                Source = dataProvider }, cancellationToken);
                    }
                }
            }
            else
            {
                rv = await dataSelector.Select(new IDataSelector.SelectParameters { 
                    Mode = DataSelectorMode.DeviceEntryWithPin, 
                    Source = dataProvider }, cancellationToken);
            }

            if (rv == null)
            {
                throw new Exception(@"Signer selection failed");
            }

            // Error is recorded on the result before it is disposed, the same order the signing
            // handlers use, and that exception is then thrown.
            if (rv.DeviceContext?.Value == null || rv.Entry == null || string.IsNullOrEmpty(rv.PINCode))
            {
                Exception error = new Exception(@"Signer selection failed");
                rv.Error = error;
                rv.Dispose();
                throw error;
            }

            return rv;
        }

        // SignXML
        //////////////////////////////////////////////////////////////////////////////////////////
        private static async Task<string> SignXML(Request request, DevicePool dataProvider, 
            IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if (request.Param == null || request.Param.Value == null)
            {
                throw new Exception("Param is null");
            }

            RequestParamSignXml options;
            try
            {
                // Fields read are xml, sn, pass, nsPref and id.
                options = JsonConvert.DeserializeObject<RequestParamSignXml>(request.Param.Value.ToString());
                if (options == null)
                {
                    throw new Exception("Failed to parse function parameter");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to decode Param from JSON: {0}: {1}", ex.Message, ex.StackTrace);
                throw new Exception("Failed to decode Param from JSON", ex);
            }

            cancellationToken.ThrowIfCancellationRequested();

            string rv = string.Empty;
            try
            {
                // Decode xml
                string xmlToSign;
                try
                {
                    // The xml field must be Base64 of UTF-8 text. Bad Base64 is rewrapped as
                    // "Failed to decode xml" with the original as inner exception, and an empty
                    // decoded string is rejected next.
                    byte[] decoded = Convert.FromBase64String(options.xml);
                    xmlToSign = System.Text.Encoding.UTF8.GetString(decoded, 0, decoded.Length);
                }
                catch (Exception ex)
                {
                    _logger.Warn("FromBase64String() failed: {0}", ex.Message);
                    throw new Exception("Failed to decode xml", ex);
                }

                if (string.IsNullOrEmpty(xmlToSign))
                {
                    throw new Exception("Empty XML");
                }

                // The signer is chosen only after the XML has been decoded and checked, so bad
                // input fails before any device or selector is involved.
                DataSelectResult signer = await SelectSigner(options.sn, options.pass, dataProvider, 
                    dataSelector, cancellationToken);
                try
                {
                    // 1. SIGN()
                    string signedXml = await XMLSign.Document(signer, xmlToSign, options.nsPref, cancellationToken);
                    // XMLSign.Document does the signing with the selected entry and the requested
                    // namespace prefix. The signed text goes back as Base64 of its UTF-8 bytes
                    // under signxml.
                    cancellationToken.ThrowIfCancellationRequested();

                    // 2. Encode result to JSON
                    JObject root = new JObject
                    {
                        [@"Function"] = request.Function,
                        [@"signxml"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(signedXml)),
                        [@"result"] = @"true"
                    };
                    if (!string.IsNullOrEmpty(options.id))
                    {
                        root[@"id"] = options.id;
                    }

                    rv = root.ToString(Formatting.None);
                }
                catch (Exception ex)
                {
                    // The failure is recorded on the signer before the finally block disposes it,
                    // then rethrown to the outer catch, which builds the error reply.
                    if (signer != null)
                    {
                        signer.Error = ex;
                    }
                    throw;
                }
                finally
                {
                    if (signer != null)
                    {
                        signer.Dispose();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes up to HandleMessageJson unchanged.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process function: {0}: {1}: {2}", request.Function, 
                    ex.Message, ex.StackTrace);
                // The error reply keeps request.Function and the id, with id first.
                rv = await EncodeErrorResponse(ex.Message, 500, request.Function, options.id, false);
            }

            return rv;
        }

        // Sign
        //////////////////////////////////////////////////////////////////////////////////////////
        private static async Task<string> Sign(Request request, DevicePool dataProvider, 
            IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if (request.Param == null || request.Param.Value == null)
            {
                throw new Exception("Param is null");
            }

            RequestParamSign options;
            try
            {
                // Fields used are pkcs7, data, isConvert, detach, hash, hashType, sn, pass,
                // signattr, unsignattr, transID, ocsp, tsp, isCert, cert and id.
                options = JsonConvert.DeserializeObject<RequestParamSign>(request.Param.Value.ToString());
                if (options == null)
                {
                    throw new Exception("Failed to parse function parameter");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to decode Param from JSON: {0}: {1}", ex.Message, ex.StackTrace);
                throw new Exception("Failed to decode Param from JSON", ex);
            }

            cancellationToken.ThrowIfCancellationRequested();

            string rv = string.Empty;
            try
            {
                // Any non-empty pkcs7 value is refused with an error reply.
                if (!string.IsNullOrEmpty(options.pkcs7))
                {
                    throw new Exception("Not supported option: pkcs7");
                }

                byte[] content = null;
                // There are three input forms. Without data, detach and a Base64 hash are
                // required, content stays null, and the hash is used as the message digest. With
                // isConvert, data is Base64 of raw bytes. Otherwise data is ASCII-encoded, and any
                // character outside ASCII becomes '?' before signing.
                if (string.IsNullOrEmpty(options.data))
                {
                    if (!options.detach)
                    {
                        throw new Exception("If data not set, then detach must be set");
                    }

                    if (string.IsNullOrEmpty(options.hash))
                    {
                        throw new Exception("Both data and hash are not given");
                    }
                }
                else if (options.isConvert)
                {
                    content = Convert.FromBase64String(options.data);
                }
                else
                {
                    content = System.Text.Encoding.ASCII.GetBytes(options.data);
                }

                // The signer is chosen after the input checks, so invalid parameters never reach
                // the device or selector.
                DataSelectResult signer = await SelectSigner(options.sn, options.pass, dataProvider, 
                    dataSelector, cancellationToken);
                try
                {
                    // 1. Build authenticated attributes
                    List<Attribute> authenticatedAttrs = SignBuildAuthenticatedAttributes(content, signer, 
                        options, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    // 2. Build unauthenticated attributes
                    List<Attribute> unAuthenticatedAttrs = SignBuildUnauthenticatedAttributes(signer, options, 
                        cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    // 3. Prepare for CMS sign - create DIGEST parameters
                    DigestParameters digestParameters = new DigestParameters(
                        new AlgorithmIdentifier(
                            new DerObjectIdentifier(@"1.2.398.3.10.1.3.1.1.0"), DerNull.Instance),
                        new Gost3411Digest(Gost28147Engine.GetSBox(@"D-TEST")));
                    // The same algorithm identifier, with NULL parameters, and the same GOST 34.11
                    // digester with the named S-box are used for the signed attributes, SignerInfo
                    // and SignedData. DigestContentIfNeeded builds the same digester for the
                    // message digest value, so the two must stay in step.
                    cancellationToken.ThrowIfCancellationRequested();

                    // 4. Calculate CMS attributes DIGEST
                    // 4.1. Create Asn1EncodableVector of CMS attributes
                    Asn1EncodableVector signedAttributesVector = new Asn1EncodableVector(authenticatedAttrs.ToArray());

                    // 4.2. Encode Asn1EncodableVector to DER
                    byte[] encodedSignedAttrs = new DerSet(signedAttributesVector).GetDerEncoded();

                    // 4.3. Digest
                    byte[] attributesDigested = new byte[digestParameters.Digester.GetDigestSize()];
                    // The device signs a digest of the DER-encoded attribute SET, not of the
                    // content; the content enters only through the message digest attribute.
                    digestParameters.Digester.BlockUpdate(encodedSignedAttrs, 0, encodedSignedAttrs.Length);
                    digestParameters.Digester.DoFinal(attributesDigested, 0);
                    cancellationToken.ThrowIfCancellationRequested();

                    // 5. Sign CMS attributes DIGEST
                    byte[] signatureBytes = await signer.DeviceContext.Value.SignDigest(
                        signer.PINCode, signer.Entry, attributesDigested, cancellationToken);
                    // The bytes returned by SignDigest are stored unchanged as the SignerInfo
                    // signature.
                    cancellationToken.ThrowIfCancellationRequested();

                    // 6. Possibly Unathenticated attributes
                    Asn1EncodableVector unauthenticatedAttributes = null;
                    // An empty unsigned attribute list leaves the unsignedAttrs field out of
                    // SignerInfo instead of writing an empty set. The SignerInfo names the signer
                    // by its certificate's issuer and serial and copies the certificate's own
                    // SignatureAlgorithm.
                    if (unAuthenticatedAttrs != null && unAuthenticatedAttrs.Count > 0)
                    {
                        unauthenticatedAttributes = new Asn1EncodableVector(unAuthenticatedAttrs.ToArray());
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // 7. Create signer info
                    SignerInfo signerInfo = new SignerInfo(
                        new SignerIdentifier(
                            new IssuerAndSerialNumber(
                                signer.Entry.Certificate.CertificateStructure.Issuer, 
                                signer.Entry.Certificate.CertificateStructure.SerialNumber)),
                        digestParameters.Algorithm, 
                        new DerSet(signedAttributesVector), 
                        signer.Entry.Certificate.CertificateStructure.SignatureAlgorithm, 
                        new DerOctetString(signatureBytes), 
                        unauthenticatedAttributes == null ? null : new DerSet(unauthenticatedAttributes));
                    // In the SignedData built next, digestAlgorithms holds only the one digest
                    // algorithm, and the encapsulated content is omitted when detach is set. With
                    // isCert, the certificates set holds either the DER certificate decoded from
                    // options.cert or the signer's own certificate. No CRLs are included.
                    cancellationToken.ThrowIfCancellationRequested();

                    // 8. Create CMS signed data
                    SignedData signedData = new SignedData(
                        new DerSet(new Asn1EncodableVector(digestParameters.Algorithm)),
                        new ContentInfo(
                            new DerObjectIdentifier(@"1.2.840.113549.1.7.1"), 
                            options.detach ? null : new DerOctetString(content)),
                        options.isCert ? new DerSet(string.IsNullOrEmpty(options.cert) ?
                            new Asn1EncodableVector(signer.Entry.Certificate.CertificateStructure) :
                            new Asn1EncodableVector(Asn1Object.FromByteArray(Convert.FromBase64String(options.cert)))) : null,
                        null, 
                        new DerSet(new Asn1EncodableVector(signerInfo)));
                    cancellationToken.ThrowIfCancellationRequested();

                    // 9. Content Info (Outer)
                    ContentInfo signedContentInfo = new ContentInfo(
                        CmsObjectIdentifiers.SignedData, signedData);
                    // The SignedData is wrapped in an outer ContentInfo of type signedData, and
                    // its DER bytes are returned in Base64 under pkcs7.
                    byte[] signedCmsBytes = signedContentInfo.GetDerEncoded();
                    cancellationToken.ThrowIfCancellationRequested();

                    // 10. Encode result to JSON
                    JObject root = new JObject
                    {
                        [@"pkcs7"] = Convert.ToBase64String(signedCmsBytes),
                        [@"Function"] = @"CreatePKCS7",
                        [@"result"] = @"true"
                    };
                    // The reply names CreatePKCS7 as its Function whatever the request used. The
                    // error reply below does the same and places id last.
                    if (!string.IsNullOrEmpty(options.id))
                    {
                        root[@"id"] = options.id;
                    }

                    rv = root.ToString(Formatting.None);
                }
                catch (Exception ex)
                {
                    if (signer != null)
                    {
                        signer.Error = ex;
                    }
                    throw;
                }
                finally
                {
                    if (signer != null)
                    {
                        signer.Dispose();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process function: {0}: {1}: {2}", request.Function, 
                    ex.Message, ex.StackTrace);
                rv = await EncodeErrorResponse(ex.Message, 500, @"CreatePKCS7", options.id, true);
            }

            return rv;
        }

        /// <summary>
        /// Returns the value for the message digest: the GOST 34.11 hash of content when content is
        /// given, otherwise the Base64-decoded hash with no length check. The int and
        /// DataSelectResult parameters are not read, so hashType does not change the algorithm.
        /// Example: content null and hash "AAEC" return the three bytes 00 01 02.
        /// </summary>
        private static byte[] DigestContentIfNeeded(byte[] decodedContent, int _0, string hash, 
            DataSelectResult _1, CancellationToken cancellationToken)
        {
            byte[] digestValue;
            if (decodedContent != null)
            {
                Gost3411Digest digest = new Gost3411Digest(Gost28147Engine.GetSBox(@"D-TEST"));
                if (digest == null)
                {
                    throw new Exception(@"Failed to create Gost3411Digest object");
                }

                digestValue = new byte[digest.GetDigestSize()];
                digest.BlockUpdate(decodedContent, 0, decodedContent.Length);
                cancellationToken.ThrowIfCancellationRequested();

                digest.DoFinal(digestValue, 0);
                cancellationToken.ThrowIfCancellationRequested();
            }
            else
            {
                // An invalid Base64 hash throws FormatException, which the calling handler turns
                // into an error reply.
                digestValue = Convert.FromBase64String(hash);
            }

            return digestValue;
        }

        /// <summary>
        /// Builds the signed attribute list. Caller attributes from signattr come first, then the
        /// method's own attributes in a fixed order. Optional ocsp and tsp attributes and a default
        /// description are added only when the caller has not supplied that id.
        /// </summary>
        private static List<Attribute> SignBuildAuthenticatedAttributes(byte[] decodedContent, 
            DataSelectResult signer, RequestParamSign options, CancellationToken cancellationToken)
        {
            // A null result from EncodeSupported counts as no caller attributes.
            List<Attribute> rv = SignAttribute.EncodeSupported(options.signattr) ?? new List<Attribute>();
            cancellationToken.ThrowIfCancellationRequested();

            #region Set Default authenticated attributes
            // Ids the caller may not set through signattr. The last three are added explicitly
            // below, so a caller copy would duplicate them.
            string[] defaultAttrIds = {
                @"1.2.840.113549.1.9.3",
                @"1.2.840.113549.1.9.5",
                @"1.2.840.113549.1.9.4",
                @"2.16.840.1.113733.1.9.7",
                @"1.3.6.1.4.1.6801.2.8",
                @"1.2.840.113549.1.9.21"
            };

            foreach (Attribute attr in rv)
            {
                // An attribute without a type id is rejected with ArgumentException rather than
                // skipped.
                if (attr == null || attr.AttrType == null || string.IsNullOrEmpty(attr.AttrType.Id))
                {
                    throw new ArgumentException(@"One of authenticated attributes is invalid");
                }

                if (Array.IndexOf(defaultAttrIds, attr.AttrType.Id) >= 0)
                {
                    throw new Exception(@"CMS attribute can not be set by command: " + attr.AttrType.Id);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            // This content type must match the type of the encapsulated ContentInfo that Sign
            // builds, which uses the same id.
            rv.Add(CMSSignAttributeBuilder.BuildContentTypeAttribute(@"1.2.840.113549.1.7.1"));
            cancellationToken.ThrowIfCancellationRequested();

            rv.Add(CMSSignAttributeBuilder.BuildSigningTimeAttribute(true));
            cancellationToken.ThrowIfCancellationRequested();

            // The digest covers the content, or is the supplied hash when content is null.
            rv.Add(CMSSignAttributeBuilder.BuildMessageDigestAttribute(
                DigestContentIfNeeded(decodedContent, options.hashType, options.hash, signer, cancellationToken)));
            cancellationToken.ThrowIfCancellationRequested();

            // The signer's subject name and the certificate serial bytes are added as two further
            // attributes, both taken from the selected entry.
            rv.Add(new Attribute(new DerObjectIdentifier(@"1.3.6.1.4.1.6801.2.8"), 
                new DerSet(signer.Entry.Certificate.CertificateStructure.Subject)));
            cancellationToken.ThrowIfCancellationRequested();

            // ToByteArray gives the signed big-endian form, so a serial of 128 is stored as the
            // two bytes 00 80.
            rv.Add(new Attribute(new DerObjectIdentifier(@"1.2.840.113549.1.9.21"), 
                new DerSet(new DerOctetString(signer.Entry.Certificate.SerialNumber.ToByteArray()))));
            cancellationToken.ThrowIfCancellationRequested();

            // Without transID, a fresh value is made from 16 random bytes rendered as hex; a given
            // transID is used as is.
            if (string.IsNullOrEmpty(options.transID))
            {
                byte[] randomBytes = new byte[16];
                _randomGenerator.NextBytes(randomBytes);

                rv.Add(new Attribute(new DerObjectIdentifier(@"2.16.840.1.113733.1.9.7"), 
                    new DerSet(new DerPrintableString(Utils.BufferToHexString(randomBytes)))));
            }
            else
            {
                rv.Add(new Attribute(new DerObjectIdentifier(@"2.16.840.1.113733.1.9.7"), 
                    new DerSet(new DerPrintableString(options.transID))));
            }
            cancellationToken.ThrowIfCancellationRequested();

            // ocsp is Base64 data stored as an OCTET STRING. It is added only when signattr did
            // not already bring an attribute with that id, so a caller's copy wins.
            if (!string.IsNullOrEmpty(options.ocsp))
            {
                if (!rv.Any(attr => string.Equals(attr.AttrType.Id, @"1.3.6.1.5.5.7.48.1.1")))
                {
                    rv.Add(new Attribute(new DerObjectIdentifier(@"1.3.6.1.5.5.7.48.1.1"), 
                        new DerSet(new DerOctetString(Convert.FromBase64String(options.ocsp)))));
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            if (!string.IsNullOrEmpty(options.tsp))
            {
                if (!rv.Any(attr => string.Equals(attr.AttrType.Id, @"1.2.840.113549.1.9.16.2.14")))
                {
                    // tsp must be Base64 DER of a TimeStampResp. It is parsed and re-encoded
                    // inside the attribute, so malformed input throws and becomes an error reply.
                    Asn1InputStream asn1Input = new Asn1InputStream(Convert.FromBase64String(options.tsp));
                    TimeStampResp timeStampResp = TimeStampResp.GetInstance(asn1Input.ReadObject());
                    rv.Add(new Attribute(new DerObjectIdentifier(@"1.2.840.113549.1.9.16.2.14"), new DerSet(timeStampResp)));
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            // A fixed description text is added only when the caller supplied none under that id.
            if (!rv.Any(attr => string.Equals(attr.AttrType.Id, @"1.2.840.113549.1.9.13")))
            {
                rv.Add(new Attribute(new DerObjectIdentifier(@"1.2.840.113549.1.9.13"), 
                    new DerSet(new DerPrintableString(@"TumarCSP Signature"))));
                cancellationToken.ThrowIfCancellationRequested();
            }
            #endregion

            return rv;
        }

        /// <summary>
        /// Unsigned attributes come only from unsignattr; the signer and token parameters are not
        /// used.
        /// </summary>
        private static List<Attribute> SignBuildUnauthenticatedAttributes(DataSelectResult _0, RequestParamSign options, 
            CancellationToken _1)
        {
            return SignAttribute.EncodeSupported(options.unsignattr) ?? new List<Attribute>();
        }

        // GetAllCertificate
        //////////////////////////////////////////////////////////////////////////////////////////
        private static async Task<string> GetAllCertificate(Request request, DevicePool dataProvider, 
            IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if (request.Param == null || request.Param.Value == null)
            {
                throw new Exception("Param is null");
            }

            RequestParam options;
            try
            {
                // Only id is read from Param.
                options = JsonConvert.DeserializeObject<RequestParam>(request.Param.Value.ToString());
                if (options == null)
                {
                    throw new Exception("Failed to parse function parameter");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to decode Param from JSON: {0}: {1}", ex.Message, ex.StackTrace);
                throw new Exception("Failed to decode Param from JSON", ex);
            }

            cancellationToken.ThrowIfCancellationRequested();

            string rv = JSON_INTERNAL_SERVER_ERROR;
            try
            {
                // Unlike the other listing handlers, this await has no ConfigureAwait(false), so
                // the rest runs on the captured context if there is one.
                using (DeviceReferenceDictionary devicesAndEntries = await dataProvider
                    .ListDevicesWithEntries(null, cancellationToken))
                {
                    if (devicesAndEntries == null)
                    {
                        throw new Exception("ListDevicesWithEntries() returned null");
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Key order here is Function, result, then id, whereas LoadKeyFromProfile puts
                    // id first; the certificateN entries are built the same way.
                    JObject root = new JObject
                    {
                        [@"Function"] = request.Function,
                        [@"result"] = @"true"
                    };
                    if (!string.IsNullOrEmpty(options.id))
                    {
                        root[@"id"] = options.id;
                    }

                    // Numbering runs across all devices, exactly as in LoadKeyFromProfile.
                    int counter = 0;
                    foreach (KeyValuePair<DeviceReference, IList<DeviceEntry>> item in devicesAndEntries)
                    {
                        if (item.Value != null)
                        {
                            for (int i = 0; i < item.Value.Count; i++)
                            {
                                root[string.Format(@"certificate{0}", counter)] = 
                                    GetKeyAndCertInfoFromEntry(PROFILE_DEFAULT, item.Value[i]);

                                cancellationToken.ThrowIfCancellationRequested();

                                ++counter;
                            }
                        }
                    }

                    rv = root.ToString(Formatting.None);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process function: {0}: {1}: {2}", request.Function, 
                    ex.Message, ex.StackTrace);
                // A null dictionary or a bad entry ends here as an error reply with Function and
                // id.
                rv = await EncodeErrorResponse(ex.Message, 500, request.Function, options.id, false);
            }

            return rv;
        }

        // GetAllKeys
        //////////////////////////////////////////////////////////////////////////////////////////
        private static async Task<string> GetAllKeys(Request request, DevicePool dataProvider, 
            IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            // JSON param decode
            if (request.Param == null || request.Param.Value == null)
            {
                throw new Exception("Param is null");
            }

            RequestParamGetAllKeys options;
            try
            {
                // Only id is read from the decoded options.
                options = JsonConvert.DeserializeObject<RequestParamGetAllKeys>(request.Param.Value.ToString());
                if (options == null)
                {
                    throw new Exception("Failed to parse function parameter");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to decode Param from JSON: {0}: {1}", ex.Message, ex.StackTrace);
                throw new Exception("Failed to decode Param from JSON", ex);
            }

            cancellationToken.ThrowIfCancellationRequested();

            string rv = JSON_INTERNAL_SERVER_ERROR;
            try
            {
                using (DeviceReferenceDictionary devicesAndEntries = await dataProvider
                    .ListDevicesWithEntries(null, cancellationToken).ConfigureAwait(false))
                {
                    if (devicesAndEntries == null)
                    {
                        throw new Exception("ListDevicesWithEntries() returned null");
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    JObject root = new JObject();
                    if (!string.IsNullOrEmpty(options.id))
                    {
                        root[@"id"] = options.id;
                    }
                    root[@"Function"] = request.Function;
                    root[@"result"] = @"true";
                    // response starts empty; profiles is created when the first supported key is
                    // seen.
                    root[@"response"] = new JObject();

                    int counter = 0;
                    if (devicesAndEntries != null)
                    {
                        foreach (KeyValuePair<DeviceReference, IList<DeviceEntry>> item in devicesAndEntries)
                        {
                            if (item.Value != null)
                            {
                                for (int i = 0; i < item.Value.Count; i++)
                                {
                                    // Null entries and entries with an unsupported key algorithm
                                    // return null and are skipped without using a number, so keys
                                    // stay consecutive: key0, key1 and so on.
                                    JToken keyInfo = GetAllKeysSingleKeyInfoFromEntry(item.Value[i]);
                                    if (keyInfo != null)
                                    {
                                        if (counter < 1)
                                        {
                                            // All keys go under one fixed profile key inside
                                            // profiles, whichever device they came from.
                                            root[@"response"][@"profiles"] = new JObject
                                            {
                                                [@"Profile://TALBERA"] = new JObject()
                                            };
                                        }

                                        root[@"response"][@"profiles"][@"Profile://TALBERA"][
                                            string.Format(@"key{0}", counter)] = keyInfo;
                                        ++counter;
                                    }

                                    cancellationToken.ThrowIfCancellationRequested();
                                }
                            }
                        }
                    }

                    // With no supported keys, profiles becomes an empty string instead of an
                    // object, e.g.
                    // {"Function":"GetAllKeys","result":"true","response":{"profiles":""}}.
                    if (counter < 1)
                    {
                        root[@"response"][@"profiles"] = @"";
                    }

                    rv = root.ToString(Formatting.None);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process function: {0}: {1}: {2}", request.Function, 
                    ex.Message, ex.StackTrace);
                rv = await EncodeErrorResponse(ex.Message, 500, request.Function, options.id, false);
            }

            return rv;
        }

        /// <summary>
        /// Builds one key description with a nested certificate object. It returns null for a null
        /// entry or an unknown key algorithm, and GetAllKeys skips those.
        /// </summary>
        private static JToken GetAllKeysSingleKeyInfoFromEntry(DeviceEntry entry)
        {
            if (entry == null)
            {
                return null;
            }

            string algID;
            string publicKey = Utils.BufferToHexString(
                entry.Certificate.CertificateStructure.SubjectPublicKeyInfo.PublicKeyData.GetOctets());
            // Two OIDs share one algID and drop the first 4 hex characters of the key; a third OID
            // gets another algID and drops 32. Any other OID is logged and skipped. A key string
            // shorter than the cut throws ArgumentOutOfRangeException, which fails the whole
            // GetAllKeys reply.
            switch (entry.KeyAlgorithmOID)
            {
                case @"1.2.398.3.10.1.1.1.1":
                case @"1.2.398.3.10.1.1.1.1.1":
                    algID = @"10810";
                    publicKey = publicKey.Substring(4);
                    break;
                case @"1.3.6.1.4.1.6801.1.5.8":
                    algID = @"43578";
                    publicKey = publicKey.Substring(32);
                    break;
                default:
                    _logger.Debug("Not supported KeyAlgorithmOID: {0}", entry.KeyAlgorithmOID);
                    return null;
            }

            JObject certInfo = new JObject
            {
                [@"issuerDN"] = entry.IssuerDn,
                [@"subjectDN"] = entry.SubjectDn,
                [@"validFrom"] = entry.Certificate.NotBefore.ToString(@"yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z",
                [@"validTo"] = entry.Certificate.NotAfter.ToString(@"yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z",
                [@"algID"] = algID
            };

            // Usage fields come from the same helper as in the certificate listings, so missing
            // KeyUsage gives empty strings here too.
            Tuple<string, string> keyUsageInfo = GetCertificateKeyUsageInfo(entry);

            certInfo[@"usage"] = keyUsageInfo.Item1;
            certInfo[@"usageStr"] = keyUsageInfo.Item2;

            string keyEx = string.Empty;
            var extendedKeyUsage = entry.Certificate.GetExtendedKeyUsage();
            if (extendedKeyUsage != null)
            {
                foreach (DerObjectIdentifier it in extendedKeyUsage)
                {
                    if (it != null && !string.IsNullOrEmpty(it.Id))
                    {
                        if (!string.IsNullOrEmpty(keyEx))
                        {
                            keyEx += @";";
                        }

                        keyEx += it.Id;
                    }
                }
            }

            certInfo[@"keyEx"] = keyEx;
            certInfo[@"serialNumber"] = entry.SerialNumber;

            // createTime repeats validFrom, serialNum repeats serialNumber, and state is always
            // "0".
            JObject rv = new JObject
            {
                [@"algID"] = algID,
                [@"state"] = @"0",
                [@"OID"] = entry.KeyAlgorithmOID,
                [@"createTime"] = certInfo[@"validFrom"],
                [@"serialNum"] = certInfo[@"serialNumber"],
                [@"publicKey"] = publicKey,
                [@"certificateBlob"] = Convert.ToBase64String(entry.CertificateDerEncoded),
                [@"certificate"] = certInfo
            };

            return rv;
        }

        // GetProfInfo
        //////////////////////////////////////////////////////////////////////////////////////////
        private static async Task<string> GetProfInfo(Request request, DevicePool _0, IDataSelector _1, 
            CancellationToken cancellationToken)
        {
            // JSON param decode
            if (request.Param == null || request.Param.Value == null)
            {
                throw new Exception("Param is null");
            }

            RequestParamProfileAndPass options;
            try
            {
                // Only id is read; the other decoded fields do not change the reply.
                options = JsonConvert.DeserializeObject<RequestParamProfileAndPass>(request.Param.Value.ToString());
                if (options == null)
                {
                    throw new Exception("Failed to parse function parameter");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to decode Param from JSON: {0}: {1}", ex.Message, ex.StackTrace);
                throw new Exception("Failed to decode Param from JSON", ex);
            }

            cancellationToken.ThrowIfCancellationRequested();

            string rv;
            try
            {
                // Every field other than Function and id is a fixed literal, so the reply is the
                // same for any profile or password.
                JObject root = new JObject
                {
                    [@"Function"] = request.Function,
                    [@"result"] = @"true",
                    [@"name"] = @"NONAME",
                    [@"dev"] = @"newoids",
                    [@"user"] = @"ESEDO004",
                    [@"param"] = @"ElbeVik LLP. EVRIVEX 0",
                    [@"cont"] = @"tok"
                };

                if (!string.IsNullOrEmpty(options.id)) {
                    root[@"id"] = options.id;
                }

                rv = root.ToString(Formatting.None);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process function: {0}: {1}: {2}", request.Function, 
                    ex.Message, ex.StackTrace);
                // The error reply places id last.
                rv = await EncodeErrorResponse(ex.Message, 500, request.Function, options.id, true);
            }

            return rv;
        }

        // NativeSign
        //////////////////////////////////////////////////////////////////////////////////////////
        private static async Task<string> NativeSign(Request request, DevicePool dataProvider, 
            IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if (request.Param == null || request.Param.Value == null)
            {
                throw new Exception("Param is null");
            }

            RequestParamNativeSign options;
            try
            {
                // Fields read are data, isConvert, hash, hashType, sn, pass and id.
                options = JsonConvert.DeserializeObject<RequestParamNativeSign>(request.Param.Value.ToString());
                if (options == null)
                {
                    throw new Exception("Failed to parse function parameter");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to decode Param from JSON: {0}: {1}", ex.Message, ex.StackTrace);
                throw new Exception("Failed to decode Param from JSON", ex);
            }

            cancellationToken.ThrowIfCancellationRequested();

            string rv = string.Empty;
            try
            {
                byte[] content = null;
                // Unlike Sign, no detach flag is needed: with no data, the Base64 hash is signed
                // as given.
                if (string.IsNullOrEmpty(options.data))
                {
                    if (string.IsNullOrEmpty(options.hash))
                    {
                        throw new Exception("Both data and hash are not given");
                    }
                }
                else if (options.isConvert)
                {
                    content = Convert.FromBase64String(options.data);
                }
                else
                {
                    content = System.Text.Encoding.ASCII.GetBytes(options.data);
                }

                // Input checks come first, so bad data or a missing hash fails before any signer
                // is chosen.
                DataSelectResult signer = await SelectSigner(options.sn, options.pass, dataProvider, 
                    dataSelector, cancellationToken);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // 1. If hash is given, use hash, else - calculate content digest
                    byte[] digest = DigestContentIfNeeded(content, options.hashType, options.hash, 
                        signer, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    // 2. Sign DIGEST
                    byte[] signatureBytes = await signer.DeviceContext.Value.SignDigest(signer.PINCode, 
                        signer.Entry, digest, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    // 3. Encode result to JSON
                    JObject root = new JObject();
                    if (!string.IsNullOrEmpty(options.id))
                    {
                        root[@"id"] = options.id;
                    }
                    root[@"Function"] = request.Function;
                    root[@"result"] = @"true";
                    // response holds the raw signature bytes in Base64, with no CMS structure or
                    // attributes around them.
                    root[@"response"] = Convert.ToBase64String(signatureBytes);

                    rv = root.ToString(Formatting.None);
                }
                catch (Exception ex)
                {
                    // The failure is stored on the signer before it is disposed, then rethrown to
                    // the outer catch for the error reply.
                    if (signer != null)
                    {
                        signer.Error = ex;
                    }
                    throw;
                }
                finally
                {
                    if (signer != null)
                    {
                        signer.Dispose();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process function: {0}: {1}: {2}", request.Function, 
                    ex.Message, ex.StackTrace);
                rv = await EncodeErrorResponse(ex.Message, 500, request.Function, options.id, false);
            }

            return rv;
        }

        // LoadKeysFromToken
        ////////////////////////////////////////////////////////////////////////////////////////////////
        private static async Task<string> LoadKeyFromTokens(Request request, DevicePool dataProvider, 
            IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if (request.Param == null || request.Param.Value == null)
            {
                throw new Exception("Param is null");
            }

            RequestParamLoadKeyFromTokens options;
            try
            {
                // Only id is read from the decoded options.
                options = JsonConvert.DeserializeObject<RequestParamLoadKeyFromTokens>(request.Param.Value.ToString());
                if (options == null)
                {
                    throw new Exception("Failed to parse function parameter");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to decode Param from JSON: {0}: {1}", ex.Message, ex.StackTrace);
                throw new Exception("Failed to decode Param from JSON", ex);
            }

            cancellationToken.ThrowIfCancellationRequested();

            string rv = JSON_INTERNAL_SERVER_ERROR;
            try
            {
                // The reply is built exactly like LoadKeyFromProfile's: id first, then
                // certificate0, certificate1 and so on across all devices.
                using (DeviceReferenceDictionary devicesAndEntries = await dataProvider
                    .ListDevicesWithEntries(null, cancellationToken).ConfigureAwait(false))
                {
                    if (devicesAndEntries == null)
                    {
                        throw new Exception("ListDevicesWithEntries() returned null");
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    JObject root = new JObject();
                    if (!string.IsNullOrEmpty(options.id))
                    {
                        root[@"id"] = options.id;
                    }
                    root[@"Function"] = request.Function;
                    root[@"result"] = @"true";

                    int counter = 0;
                    foreach (KeyValuePair<DeviceReference, IList<DeviceEntry>> item in devicesAndEntries)
                    {
                        if (item.Value != null)
                        {
                            for (int i = 0; i < item.Value.Count; i++)
                            {
                                root[string.Format(@"certificate{0}", counter)] = GetKeyAndCertInfoFromEntry(PROFILE_DEFAULT, item.Value[i]);

                                cancellationToken.ThrowIfCancellationRequested();

                                ++counter;
                            }
                        }
                    }

                    rv = root.ToString(Formatting.None);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process function: {0}: {1}: {2}", request.Function, 
                    ex.Message, ex.StackTrace);
                // A null dictionary or a bad entry ends here as an error reply with Function and
                // id.
                rv = await EncodeErrorResponse(ex.Message, 500, request.Function, options.id, false);
            }

            return rv;
        }

        // LoadProfileFromToken
        ////////////////////////////////////////////////////////////////////////////////////////////////
        private static async Task<string> LoadProfileFromTokens(Request request, DevicePool dataProvider, 
            IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if (request.Param == null || request.Param.Value == null)
            {
                throw new Exception("Param is null");
            }

            RequestParamLoadProfileFromTokens options;
            try
            {
                // Only id is read from the decoded options.
                options = JsonConvert.DeserializeObject<RequestParamLoadProfileFromTokens>(request.Param.Value.ToString());
                if (options == null)
                {
                    throw new Exception("Failed to parse function parameter");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to decode Param from JSON: {0}: {1}", ex.Message, ex.StackTrace);
                throw new Exception("Failed to decode Param from JSON", ex);
            }

            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Only the device list is needed here, not the entries on each device.
                using (DeviceReferenceList devices = await dataProvider.ListDevices(cancellationToken).ConfigureAwait(false))
                {
                    if (devices == null)
                    {
                        throw new Exception("ListDevices() returned null");
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    JObject root = new JObject();
                    if (!string.IsNullOrEmpty(options.id))
                    {
                        root[@"id"] = options.id;
                    }
                    root[@"Function"] = request.Function;
                    root[@"result"] = @"true";

                    JArray response = new JArray();

                    // Any device count above zero yields one profile object with fixed profile and
                    // reader strings; no devices yields an empty array. Example: with two devices,
                    // response is an array holding a single object.
                    if (devices.Count > 0)
                    {
                        response.Add(new JObject
                        {
                            [@"profile"] = PROFILE_DEFAULT,
                            [@"reader"] = @"ElbeVik LLP. EVRIVEX 0"
                        });
                    }
                    root[@"response"] = response;

                    // The reply is returned from inside the using block, so the list is disposed
                    // after serialization.
                    return root.ToString(Formatting.None);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process function: {0}: {1}: {2}", request.Function, ex.Message, ex.StackTrace);
                // A null device list ends here as an error reply with Function and id placed
                // first.
                return await EncodeErrorResponse(ex.Message, 500, request.Function, options.id, false);
            }
        }

        #endregion
    }
}
