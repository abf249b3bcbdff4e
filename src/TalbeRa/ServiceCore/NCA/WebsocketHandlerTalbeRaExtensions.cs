/*
 * Handles requests for one module by dispatching on the method name to handlers that list the
 * pool's devices, list key entries on one chosen device, or report the assembly version.
 * HandleRequest checks its arguments and calls a handler, which returns a JToken. It encodes that
 * token with WebsocketHandlerUtils.EncodeSucceedResponse, and turns any exception into an error
 * response through EncodeErrorResponse. The handlers signal failures with exceptions whose
 * messages are client error ids such as "storage.not.found". Device lists and the chosen device
 * reference are disposed through using blocks, and one static logger is shared by all methods.
 */
using TalbeRa.Common;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Signers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TalbeRa.ServiceCore.NCA
{

    static class WebsocketHandlerTalbeRaExtensions
	{
		public const string MODULE_NAME = "kz.elbevik.mobile.extensions";

        /// <summary>
        /// These names are compared exactly and case-sensitively against request.Method in the
        /// switch below.
        /// </summary>
        const string METHOD_GET_TOKENS_INFO = "getTokensInfo";
        const string METHOD_GET_KEYS_INFO = "getKeysInfo";
        const string METHOD_GET_VERSION = "getVersion";

        /// <summary>
        /// Exceptions from argument checks and from the handlers are logged and returned as an
        /// encoded JSON string rather than passed to the caller.
        /// </summary>
        public static async Task<string> HandleRequest(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            _logger.Debug($"HandleRequest: {Thread.CurrentThread.ManagedThreadId}");

            // Fallback result. A recognised method with non-null data replaces it with a success
            // response, and the unsupported-method branch replaces it with its own message.
            string rv = "{\"code\":\"500\",\"message\":\"Internal server error\"}".ToString();
            try
            {
                if (request == null)
                    throw new ArgumentNullException(nameof(request));
                if (dataProvider == null)
                    throw new ArgumentNullException(nameof(dataProvider));
                if (dataSelector == null)
                    throw new ArgumentNullException(nameof(dataSelector));
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to validate parameters: {ex.Message}: {ex.StackTrace}");
                return "{\"code\":\"500\",\"message\":\"Internal server error\"}".ToString();
            }

            try
            {
                // Checking here keeps a request that was cancelled before dispatch from touching
                // any device.
                cancellationToken.ThrowIfCancellationRequested();
                JToken data = null;

                switch (request.Method)
                {
                    case METHOD_GET_TOKENS_INFO:
                        data = await GetTokensInfo(request, dataProvider, dataSelector, cancellationToken);
                        break;

                    case METHOD_GET_KEYS_INFO:
                        data = await GetKeysInfo(request, dataProvider, dataSelector, cancellationToken);
                        break;

                    case METHOD_GET_VERSION:
                        // This branch needs no device access; the version comes from the executing
                        // assembly's name.
                        data = new JObject() { ["name"] = "GaltaVo", ["version"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() };
                        break;

                    // Data stays null here, so the success encoding below is skipped and the
                    // "Method is not supported" string is returned as is.
                    default:
                        _logger.Warn($"Not supported method: {request.Method}");
                        rv = "{\"code\":\"500\",\"message\":\"Method is not supported\"}".ToString();
                        break;
                }
                // A result produced after cancellation is discarded and reported as
                // action.canceled instead.
                cancellationToken.ThrowIfCancellationRequested();

                if (data != null)
                {
                    string r = await WebsocketHandlerUtils.EncodeSucceedResponse(data, 200);
                    rv = r;
                }
            }
            catch (OperationCanceledException ex)
            {
                // Both the explicit token checks and cancellations rethrown by the helpers end up
                // here, answered with the id "action.canceled" and code 500.
                _logger.Info($"Request processing canceled: {ex.Message}: {ex.StackTrace}");
                string r = await WebsocketHandlerUtils.EncodeErrorResponse("action.canceled", 500);
                rv = r;
            }
            catch (InvalidDataPreSelectedInfo ex)
            {
                _logger.Info($"Failed to process request selector: {ex.Message}: {ex.FailureType}: {ex.StackTrace}");
                string id = "selector.invalid";
                // Each known failure kind maps to a client error id; any other FailureType keeps
                // "selector.invalid".
                switch (ex.FailureType)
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
                }
                string r = await WebsocketHandlerUtils.EncodeErrorResponse(id, 500);
                rv = r;
            }
            catch (Exception ex)
            {
                // Helper exceptions carry error ids as their messages, so ex.Message becomes the
                // response id. For example, "EMPTY_KEY_LIST" or "storageName must be a string" is
                // sent unchanged.
                _logger.Info($"Failed to process request: {ex.Message}: {ex.StackTrace}");
                string r = await WebsocketHandlerUtils.EncodeErrorResponse(ex.Message, 500);
                rv = r;
            }
            _logger.Debug($"Request processing response: {rv}");
            return rv;
        }
        /// <summary>
        /// Returns a JSON array with one {deviceId, readerName} object for each device the pool
        /// lists.
        /// </summary>
        static async Task<JToken> GetTokensInfo(Request request, DevicePool dataProvider, IDataSelector c, CancellationToken cancellationToken)
        {
            if (request.Args != null)
            {
                // The optional first argument is only type-checked and does not filter the result.
                // An args element that is null fails on GetType and is reported through
                // HandleRequest's general catch.
                if (request.Args.Count > 0 && request.Args[0].GetType() != typeof(string))
                    throw new ArgumentException("storageName must be a string");
            }
            JArray rv = new JArray();
            DeviceReferenceList devices;
            try
            {
                devices = await dataProvider.ListDevices(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged so the caller answers action.canceled rather
                // than smart.card.readers.list.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to ListDevices(): {ex.Message}: {ex.StackTrace}");
                // The error id becomes the message, and the original exception is kept as
                // InnerException.
                throw new Exception("smart.card.readers.list", ex);
            }
            // A null list is reported as storage.not.found, while an empty list yields an empty
            // array.
            if (devices == null)
                throw new Exception("storage.not.found");
            using (devices)
            {
                foreach (var device in devices)
                {
                    rv.Add(new JObject() { ["deviceId"] = device.Value.Id, ["readerName"] = device.Value.ReaderName });
                }
            }
            return rv;
        }

        /// <summary>
        /// Expects the arguments [storageName, storagePath, keyType] plus an optional
        /// extKeyUsageOids array, and returns one JSON object for each matching key entry on the
        /// device named by storagePath. For example, two arguments fail with "Invalid parameters
        /// count: 2", and null Args fail with an empty count.
        /// </summary>
        static async Task<JToken> GetKeysInfo(Request request, DevicePool dataProvider, IDataSelector c, CancellationToken cancellationToken)
        {
            if (request.Args == null || request.Args.Count < 3 || request.Args.Count > 4)
                throw new ArgumentException($"Invalid parameters count: {request.Args?.Count}");

            if (request.Args[0].GetType() != typeof(string))
                throw new ArgumentException("storageName must be a string");

            if (request.Args[1].GetType() != typeof(string))
                throw new ArgumentException("storagePath must be a String");
            string storagePath = (string)request.Args[1];
            if (string.IsNullOrEmpty(storagePath))
            {
                _logger.Error("Empty storagePath");
                throw new Exception("LOAD_KEYSTORE_ERROR");
            }

            if (request.Args[2].GetType() != typeof(string))
                throw new ArgumentException("keyType must be a String");
            // The key type string is turned into a DataSelectorMode whose entry filter is applied
            // in the ListEntries predicate below.
            DataSelectorMode selectorMode = WebsocketHandlerUtils.GetSelectModeByString((string)request.Args[2], false);

            List<string> requiredExtendedKeyUsages = null;
            if (request.Args.Count > 3)
            {
                if (request.Args[3].GetType() != typeof(JArray))
                    throw new ArgumentException("extKeyUsageOids must be an JSON Array");
                try
                {
                    // Conversion fails if an element cannot become a string; that failure is
                    // rewrapped with a readable message.
                    requiredExtendedKeyUsages = ((JArray)request.Args[3]).ToObject<List<string>>();
                }
                catch (Exception ex)
                {
                    _logger.Warn($"ExtendedKeyUsages JArray.ToObject() failed: {ex.Message}");
                    throw new Exception("Failed to decode extended key usages OIDs", ex);
                }
            }
            JArray rv = new JArray();
            DeviceReference device = null;
            try
            {
                DeviceReferenceList devices = await dataProvider.ListDevices(cancellationToken);
                using (devices)
                {
                    // A null or empty list leaves device null, which is reported below as
                    // storage.not.found.
                    if (devices != null && devices.Count > 0)
                    {
                        // storagePath may match either the device Id or its reader name, ignoring
                        // case, and the first match wins. For example, a reader name sent in lower
                        // case still selects that device.
                        device = devices.Where(x => storagePath.Equals(x.Value.Id, StringComparison.OrdinalIgnoreCase) || storagePath.Equals(x.Value.ReaderName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        // The match is retained before the list is disposed, and the using(device)
                        // block below disposes it afterwards, so the reference stays held across
                        // the list's disposal.
                        device?.Retain();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to ListDevices(): {ex.Message}: {ex.StackTrace}");
                throw new Exception("smart.card.readers.list", ex);
            }
            if (device == null)
            {
                _logger.Error($"Storage not found: {storagePath}");
                throw new Exception("storage.not.found");
            }

            using (device)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An entry must pass the key-type filter and contain every required extended key
                // usage OID. Entries whose key algorithm is OidGostRK2015 skip the key-type
                // filter.
                IList<DeviceEntry> deviceEntries = await device.Value.ListEntries((DeviceEntry item) =>
                {
                    if (!item.KeyAlgorithmOID.Equals(Common.Constants.OidGostRK2015))
                    {
                        var filter = selectorMode.GetDeviceEntryFilter();
                        if (filter != null && !filter(item))
                            return false;
                    }

                    // With no required OIDs, any entry that passed the key-type filter is
                    // accepted.
                    if (requiredExtendedKeyUsages == null || requiredExtendedKeyUsages.Count == 0)
                        return true;
                    if (item?.Certificate == null || item?.ExtendedKeyUsages == null || item.ExtendedKeyUsages.Count == 0)
                        return false;
                    // Required OIDs missing from the entry remain in except. For example, required
                    // {A,B} against {A,B,C} leaves nothing and the entry is accepted, while
                    // against {A} it leaves B and the entry is rejected.
                    IEnumerable<string> except = requiredExtendedKeyUsages.Except(item.ExtendedKeyUsages.Select(x => x.Id).ToList());
                    return !except.Any();
                }, cancellationToken);

                // Unlike GetTokensInfo, an empty result here is an error rather than an empty
                // array.
                if (deviceEntries == null || deviceEntries.Count < 1)
                    throw new Exception("EMPTY_KEY_LIST");
                foreach (DeviceEntry item in deviceEntries)
                {
                    JArray extKeyUsageOids = new JArray();
                    IList<Org.BouncyCastle.Asn1.DerObjectIdentifier> eku = null;
                    // Only entries with a certificate report extended key usages; entries without
                    // one get an empty array.
                    if (item?.Certificate != null)
                    {
                        eku = item.ExtendedKeyUsages;
                        if (eku != null && eku.Count > 0)
                            extKeyUsageOids.Add(eku.Select(x => x.Id).ToArray());
                    }

                    // Every row carries the same deviceId; the other fields are copied from the
                    // entry's certificate and key data.
                    rv.Add(new JObject()
                    {
                        ["deviceId"] = device.Value.Id,
                        ["entryId"] = item.Id,
                        ["atSignature"] = item.IsSignatureCertificate(),
                        ["certNotBefore"] = item.CertNotBefore,
                        ["issuerCn"] = item.IssuerCn,
                        ["authorityKeyIdentifier"] = item.AuthorityKeyIdentifier,
                        ["serialNumber"] = item.SerialNumber,
                        ["certNotAfter"] = item.CertNotAfter,
                        ["issuerDn"] = item.IssuerDn,
                        ["keyId"] = item.KeyId,
                        ["alias"] = item.Alias,
                        ["pem"] = item.CertificatePemEncoded,
                        ["subjectCn"] = item.SubjectCn,
                        ["algorithm"] = item.Algorithm,
                        ["subjectDn"] = item.SubjectDn,
                        ["extKeyUsageOids"] = extKeyUsageOids
                    });
                }
            }
            return rv;
        }

        /// <summary>
        /// One logger instance, created when the class is initialised, serves every method.
        /// </summary>
        static readonly Logger _logger = LogManager.GetLog("C:\\develop\\projects\\git\\talbera\\ServiceCore\\NCA\\WebsocketHandlerTalbeRaExtensions.cs");
	}
}
