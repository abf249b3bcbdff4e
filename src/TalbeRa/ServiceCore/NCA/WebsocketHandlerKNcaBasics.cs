/*
 * Handles websocket requests for signing, CSR generation and certificate import, and turns each
 * one into a JSON reply string. HandleRequest checks its arguments, dispatches on the method name
 * to one of three handlers, and converts the handler's JToken result, or the exception it raised,
 * into that reply. Each handler decodes its single JObject argument and rejects bad input before
 * it asks the data selector for a device with a PIN. It then does the device work inside a try
 * that records any failure on the selection result and disposes that result in finally.
 * Cancellation is checked between steps and answered with a status-true empty reply, while
 * argument errors and other failures get error replies with different codes.
 */
namespace TalbeRa.ServiceCore.NCA
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.Pkcs;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Utilities.IO.Pem;
    using Org.BouncyCastle.X509;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using TalbeRa.Common;
    /// <summary>
    /// The only shared state is the static logger, and every method works only on its arguments and
    /// the objects they reach.
    /// </summary>
    internal static class WebsocketHandlerKNcaBasics
    {
        private static readonly Logger _logger = TalbeRa.Common.LogManager.GetLog();
        public const string MODULE_NAME = "kz.gov.pki.knca.basics";
        /// <summary>
        /// These names are matched case-sensitively against Request.Method in HandleRequest, so
        /// "Sign" or "generateCSR" fall to the default branch and get a SIGNING_FAILURE reply.
        /// </summary>
        private const string METHOD_SIGN = "sign";
        private const string METHOD_GENERATECRS = "generateCsr";
        private const string METHOD_IMPORTCERTIFICATE = "importCertificate";
        /// <summary>
        /// Each code/message pair fills the code and message fields of an error reply, and the
        /// exception message goes into details.
        /// </summary>
        public const string ERROR_SIGNING_FAILURE = "SIGNING_FAILURE";
        public const string ERROR_SIGNING_FAILURE_MESSAGE = "Signing has failed.";
        public const string ERROR_INVALID_SIGNING_PARAMS = "INVALID_SIGNING_PARAMS";
        public const string ERROR_INVALID_SIGNING_PARAMS_MESSAGE = "Invalid signing parameters provided.";
        public const string ERROR_CERTIFICATE_PARSING_FAILURE = "CERTIFICATE_PARSING_FAILURE";
        public const string ERROR_CERTIFICATE_PARSING_FAILURE_MESSAGE = "Certificate parsing failure.";
        /// <summary>
        /// Returned only when HandleRequest itself gets a null argument, before any method is
        /// dispatched.
        /// </summary>
        public const string ERROR_RESPONSE_INTERNAL_SERVER_ERROR = "{\"status\":false,\"code\":\"500\",\"message\":\"Internal server error\",\"details\":\"Unexpected internal server error occurred\"}";
        /// <summary>
        /// A cancelled request is answered with status true and an empty body, so the client gets
        /// no result and no error code.
        /// </summary>
        public const string ERROR_RESPONSE_CANCELED = "{\"status\":true,\"body\":{}}";

        /// <summary>
        /// Validates the arguments, runs the handler for request.Method and returns the reply JSON.
        /// Handler failures and cancellation are caught here and turned into reply strings instead
        /// of being thrown to the caller.
        /// </summary>
        public static async Task<string> HandleRequest(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            _logger.Debug("HandleRequest: " + System.Threading.Thread.CurrentThread.ManagedThreadId);

            // This value is only returned if a handler yields a null body. Unlike
            // ERROR_RESPONSE_INTERNAL_SERVER_ERROR it has no status or details field.
            string rv = "{\"code\":\"500\",\"message\":\"Internal server error\"}";

            // validate parameters
            try
            {
                // These throws are caught just below, so a null argument is logged and the caller
                // receives the fixed internal error string rather than an exception.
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
            catch (Exception e)
            {
                _logger.Error("Failed to validate parameters: " + e.Message + ": " + e.StackTrace);
                return ERROR_RESPONSE_INTERNAL_SERVER_ERROR;
            }

            // process request
            JToken body;
            try
            {
                // Checked before dispatch so that an already cancelled token gives the cancel
                // reply without any device selection taking place.
                cancellationToken.ThrowIfCancellationRequested();
                switch (request.Method)
                {
                    case METHOD_SIGN:
                        body = await Sign(request, dataProvider, dataSelector, cancellationToken).ConfigureAwait(false);
                        // Checked again after the handler returns, so a cancellation that arrives
                        // during the work throws away the result and still produces the cancel
                        // reply.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (body != null)
                        {
                            rv = await EncodeSucceedResponse(body).ConfigureAwait(false);
                        }
                        break;
                    case METHOD_GENERATECRS:
                        body = await GenerateCsr(request, dataProvider, dataSelector, cancellationToken).ConfigureAwait(false);
                        cancellationToken.ThrowIfCancellationRequested();
                        if (body != null)
                        {
                            try
                            {
                                // CSR replies put the PEM array under body.pems instead of
                                // body.result, e.g. {"status":true,"body":{"pems":["-----BEGIN
                                // CERTIFICATE REQUEST-----..."]}}, so they are built here rather
                                // than by EncodeSucceedResponse.
                                JObject csrReply = new JObject {
                                    { "status", true },
                                    { "body", new JObject {
                                        { "pems", body }
                                    } }
                                };
                                rv = csrReply.ToString(Formatting.None);
                                if (string.IsNullOrEmpty(rv))
                                {
                                    throw new Exception("Failed to create JSON reply");
                                }
                            }
                            catch (Exception encodeException)
                            {
                                _logger.Error("EncodeSucceedResponse() failed: " + encodeException.Message + ": " + encodeException.StackTrace);
                                // The rethrow reaches the general catch below and becomes a
                                // SIGNING_FAILURE reply.
                                throw;
                            }
                        }
                        break;
                    case METHOD_IMPORTCERTIFICATE:
                        body = await ImportCertificate(request, dataProvider, dataSelector, cancellationToken).ConfigureAwait(false);
                        cancellationToken.ThrowIfCancellationRequested();
                        if (body != null)
                        {
                            rv = await EncodeSucceedResponse(body).ConfigureAwait(false);
                        }
                        break;
                    default:
                        _logger.Warn("Not supported method: " + request.Method);
                        // An unknown method is a plain Exception, not an ArgumentException, so it
                        // is answered with SIGNING_FAILURE rather than INVALID_SIGNING_PARAMS.
                        throw new System.Exception("Not supported method: " + request.Method);
                }
            }
            catch (System.OperationCanceledException e)
            {
                // This catch and the ArgumentException catch come before the general one, so they
                // decide the reply for their exception types; reordering them would send
                // cancellations and bad arguments to SIGNING_FAILURE.
                _logger.Info("Request processing cancelled: " + e.Message + ": " + e.StackTrace);
                rv = ERROR_RESPONSE_CANCELED;
            }
            catch (System.ArgumentException e)
            {
                // This catches every ArgumentException from the three handlers, as well as
                // ArgumentNullException from EncodeSucceedResponse. For example, two args give
                // {"status":false,"code":"INVALID_SIGNING_PARAMS","message":"Invalid signing
                // parameters provided.","details":"Invalid parameters count"}.
                _logger.Info("Invalid method arguments: " + e.Message + ": " + e.StackTrace);
                rv = await EncodeErrorResponse(e.Message, ERROR_INVALID_SIGNING_PARAMS, ERROR_INVALID_SIGNING_PARAMS_MESSAGE).ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                // Device failures, "Certificates not found", "Device not found" and unsupported
                // methods all end here with the SIGNING_FAILURE code.
                _logger.Info("Failed to process request: " + e.Message + ": " + e.StackTrace);
                rv = await EncodeErrorResponse(e.Message, ERROR_SIGNING_FAILURE, ERROR_SIGNING_FAILURE_MESSAGE).ConfigureAwait(false);
            }

            _logger.Debug("Request processing response: " + rv);
            return rv;
        }

        /// <summary>
        /// Validates the sign config, selects a key entry that matches the requested extended key
        /// usages, and signs every data item as XML or CMS. The selection result is disposed
        /// whether signing succeeds or fails.
        /// </summary>
        private static async Task<JToken> Sign(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            // Exactly one argument, the sign config object, is accepted. Zero or several arguments
            // are rejected before any selection takes place.
            if ((request.Args == null) || (request.Args.Count != 1))
            {
                throw new ArgumentException("Invalid parameters count");
            }
            // This is an exact runtime type check, so only a JObject passes. A JSON array or
            // string argument is rejected here.
            if (request.Args[0].GetType() != typeof(JObject))
            {
                throw new ArgumentException("signConfig must be JObject");
            }
            WebsocketHandlerKNcaBasicsSignArgs signConfig;
            try
            {
                signConfig = (request.Args[0] as JObject).ToObject<WebsocketHandlerKNcaBasicsSignArgs>();
            }
            catch (System.Exception e)
            {
                throw new ArgumentException("Failed to decode signature config (args) object", e);
            }
            bool isXml = false;
            // The comparison ignores case, so "XML", "Xml" and "xml" all choose XML signing and
            // "CMS" chooses CMS. Any other value is an argument error.
            switch (signConfig.Format.ToLower())
            {
                case "xml":
                    isXml = true;
                    break;
                case "cms":
                    break;
                default:
                    throw new ArgumentException("Invalid format field: " + signConfig.Format);
            }
            // An empty Data list is rejected here, so the signing helpers always get at least one
            // item.
            if ((signConfig.Data == null) || (signConfig.Data.Count == 0))
            {
                throw new ArgumentException("No data to sign");
            }
            DataSelectResult selected;
            try
            {
                // DeviceEntryWithPin asks for a key entry together with its PIN, and only entries
                // that pass the extended key usage filter can be chosen.
                selected = await dataSelector.Select(new IDataSelector.SelectParameters
                {
                    Mode = DataSelectorMode.DeviceEntryWithPin,
                    IncludeFilterExtra = MakeFilterByExtendedKeyUsages(signConfig.SignerParams.ExtKeyUsageOids),
                    Selector = request.Selector,
                    Source = dataProvider,
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // If Select throws, selected is never assigned, so there is nothing to mark or
                // dispose. The exception is logged and passed up unchanged.
                _logger.Error("Select() failed: " + e.Message);
                throw;
            }
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Both the device context and the chosen entry are needed to sign. A selection
                // that lacks either one is reported as a missing certificate.
                if ((selected?.DeviceContext?.Value == null) || (selected?.Entry == null))
                {
                    throw new Exception("Certificates not found");
                }
                if (isXml)
                {
                    return await SignXML(signConfig, selected, cancellationToken).ConfigureAwait(false);
                }
                return await SignCMS(signConfig, selected, cancellationToken).ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                // The catch block runs before finally, so the failure is stored on the selection
                // result before that result is disposed.
                if (selected != null)
                {
                    selected.Error = e;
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
        }

        /// <summary>
        /// Signs all data items as XML documents, using "ds" as the prefix argument to
        /// XMLSign.DocumentsArray. Even a single signature is returned as an array, unlike SignCMS.
        /// </summary>
        private static async Task<JToken> SignXML(WebsocketHandlerKNcaBasicsSignArgs signConfig, DataSelectResult selectedKey, CancellationToken cancellationToken)
        {
            IList<string> sigs = await XMLSign.DocumentsArray(selectedKey, signConfig.Data, "ds", cancellationToken).ConfigureAwait(false);
            if ((sigs == null) || (sigs.Count == 0))
            {
                // The message ends in True when the helper returned null and in False when it
                // returned an empty list.
                throw new Exception(string.Format("SignXmlArray() returned null or empty signatures array: {0}", sigs == null));
            }
            return new JArray(sigs.ToArray());
        }

        /// <summary>
        /// Produces one PEM-wrapped CMS signature per data item, in input order. The decode,
        /// digested and encapsulate flags decide how each string becomes bytes and which CMS call
        /// signs it.
        /// </summary>
        private static async Task<JToken> SignCMS(WebsocketHandlerKNcaBasicsSignArgs signConfig, DataSelectResult selectedKey, CancellationToken cancellationToken)
        {
            if (signConfig.SigningParams == null)
            {
                throw new ArgumentException("signingParams can not be null");
            }
            WebsocketHandlerKNcaBasicsSignArgsCmsSigningParams signingParams;
            try
            {
                // SigningParams is held as a raw JToken and is only converted to the typed CMS
                // parameters here, so a bad shape is reported as an argument error.
                signingParams = signConfig.SigningParams.ToObject<WebsocketHandlerKNcaBasicsSignArgsCmsSigningParams>();
            }
            catch (System.Exception e)
            {
                throw new ArgumentException("Failed to decode signingParams", e);
            }
            // A digest is signed as supplied, so it cannot be embedded and must arrive as Base64.
            // {digested:true, decode:true, encapsulate:false} is accepted, while {digested:true,
            // decode:false} is rejected.
            if (signingParams.Digested)
            {
                if (signingParams.Encapsulate)
                {
                    throw new ArgumentException("Can not encapsulate digested data (encapsulate must be false)");
                }
                if (!signingParams.Decode)
                {
                    throw new ArgumentException("Digested data is expected to be Base64 encoded (decode must be true)");
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            List<string> pemEncodedCMSSignatures = new List<string>();

            // Any failing item aborts the whole batch, so signatures already made for earlier
            // items are discarded along with it.
            for (int i = 0; i < signConfig.Data.Count; i++)
            {
                string dataItem = signConfig.Data[i];
                if (string.IsNullOrEmpty(dataItem))
                {
                    // The index in the message is zero-based, so an empty third item reports
                    // "Source string is empty: 2".
                    throw new Exception(string.Format("Source string is empty: {0}", i));
                }
                byte[] dataToSign;
                // When decode is true each item must be Base64 and signs the decoded bytes.
                // Otherwise the UTF-8 bytes of the text itself are signed.
                if (signingParams.Decode)
                {
                    try
                    {
                        dataToSign = System.Convert.FromBase64String(dataItem);
                    }
                    catch (System.Exception e)
                    {
                        throw new Exception(string.Format("Failed to decode Base64 string: {0}", i), e);
                    }
                }
                else
                {
                    try
                    {
                        dataToSign = Encoding.UTF8.GetBytes(dataItem);
                    }
                    catch (System.Exception e)
                    {
                        throw new Exception(string.Format("Failed to decode UTF-8 string: {0}", i), e);
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                byte[] cmsSignature;
                // In digested mode the bytes are handed over as the digest, with no content
                // encapsulation and no timestamp parameters. Content mode passes the encapsulate
                // flag and the default timestamp parameters.
                if (signingParams.Digested)
                {
                    // The authenticated attributes are built from the DER certificate of the
                    // selected entry, so they are tied to that entry.
                    cmsSignature = await CMSSign.SignDigest(selectedKey, dataToSign, new CMSSignParameters
                    {
                        AuthenticatedAttributes = CMSSignAttributeBuilder.BuildDefaultAuthenticatedAttributes(selectedKey?.Entry?.CertificateDerEncoded),
                    }, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    cmsSignature = await CMSSign.SignContent(selectedKey, dataToSign, new CMSSignParameters
                    {
                        EncapsulateContent = signingParams.Encapsulate,
                        AuthenticatedAttributes = CMSSignAttributeBuilder.BuildDefaultAuthenticatedAttributes(selectedKey?.Entry?.CertificateDerEncoded),
                        TspParameters = TimeStampClient.GetDefaultParameters(),
                    }, cancellationToken).ConfigureAwait(false);
                }
                // The message carries the item index and ends in True for a null result and False
                // for an empty one.
                if ((cmsSignature == null) || (cmsSignature.Length == 0))
                {
                    throw new Exception(string.Format("Null or empty signature: {0}: {1}", i, cmsSignature == null));
                }
                try
                {
                    // The signature is wrapped as a PEM block labelled "CMS". No NewLine is set on
                    // this writer, so the block uses the writer's default line ending.
                    using (var sw = new StringWriter())
                    {
                        var pw = new PemWriter(sw);
                        pw.WriteObject(new PemObject("CMS", cmsSignature));
                        pw.Writer.Flush();
                        string str;
                        if (string.IsNullOrEmpty(str = sw.ToString()))
                        {
                            throw new Exception("Empty PEM string returned");
                        }
                        pemEncodedCMSSignatures.Add(str);
                    }
                }
                catch (System.Exception pemException)
                {
                    throw new Exception(string.Format("Failed to encode CMS as PEM: {0}", i), pemException);
                }
            }
            if (pemEncodedCMSSignatures.Count == 0)
            {
                throw new Exception("CMS signatures not created");
            }
            // The result shape depends on the item count: one item returns a bare JSON string and
            // two items return a two-element array. Clients have to handle both shapes.
            if (pemEncodedCMSSignatures.Count > 1)
            {
                return new JArray(pemEncodedCMSSignatures.ToArray());
            }
            return JValue.CreateString(pemEncodedCMSSignatures[0]);
        }

        /// <summary>
        /// Builds the predicate the selector applies to each candidate entry. The list of requested
        /// OIDs is captured by the closure and read on every call.
        /// </summary>
        private static Device.IncludeDeviceEntryDelegate MakeFilterByExtendedKeyUsages(List<string> checkedOIDs)
        {
            return delegate (DeviceEntry item)
            {
                // When no extended key usages are requested, every entry passes, including a null
                // one.
                if ((checkedOIDs == null) || (checkedOIDs.Count == 0))
                {
                    return true;
                }
                if (item == null)
                {
                    return false;
                }
                // Once usages are requested, an entry that declares none can never match.
                if ((item.ExtendedKeyUsages == null) || (item.ExtendedKeyUsages.Count == 0))
                {
                    return false;
                }
                // Entries whose key algorithm equals OidGostRK2015 are checked only against the
                // requested OIDs that start with "1.2.398.". If none of the requested OIDs has
                // that prefix, such an entry passes.
                if (item.KeyAlgorithmOID.Equals(Common.Constants.OidGostRK2015))
                {
                    IEnumerable<string> kazakhOids = from r in checkedOIDs
                                               where r.StartsWith("1.2.398.")
                                               select r;

                    if ((kazakhOids == null) || (kazakhOids.ToList().Count == 0))
                    {
                        return true;
                    }
                    // Except is a set difference, so the check passes when every prefixed OID is
                    // among the entry's usage IDs, and duplicate requests do not matter. For
                    // example, with requested 1.2.398.a and b, a GostRK2015 entry holding only
                    // 1.2.398.a passes.
                    return !kazakhOids.Except(item.ExtendedKeyUsages.Select(x => x.Id).ToList()).Any();
                }
                // Every other entry must hold all requested OIDs. With requested {A, B}, an entry
                // holding only {A} leaves {B} after Except and fails.
                return !checkedOIDs.Except(item.ExtendedKeyUsages.Select(x => x.Id).ToList()).Any();
            };
        }

        /// <summary>
        /// Generates one new key on the selected device for each param and returns a JSON array
        /// with one PEM CSR per param. Every CSR carries the same subject DN and the same extension
        /// request attribute.
        /// </summary>
        private static async Task<JToken> GenerateCsr(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if ((request.Args == null) || (request.Args.Count != 1))
            {
                throw new ArgumentException("Invalid parameters count");
            }
            if (request.Args[0].GetType() != typeof(JObject))
            {
                throw new ArgumentException("generateCsrConfig must be JObject");
            }
            WebsocketHandlerKNcaBasicsGenerateCsrArgs generateCsrConfig;
            try
            {
                generateCsrConfig = (request.Args[0] as JObject).ToObject<WebsocketHandlerKNcaBasicsGenerateCsrArgs>();
            }
            catch (System.Exception e)
            {
                throw new ArgumentException("Failed to decode generate CSR config (args) object", e);
            }
            // The DN is validated and converted before the params and before device selection, so
            // bad input never causes a device to be selected.
            if ((generateCsrConfig.DN == null) || (generateCsrConfig.DN.Count == 0))
            {
                throw new ArgumentException("No subject DN");
            }
            List<DerObjectIdentifier> oids = new List<DerObjectIdentifier>();
            List<string> oidsValues = new List<string>();
            // Each DN key is used as an attribute OID and its value as the text, and the subject
            // keeps the order in which the entries appear in the JSON.
            foreach (KeyValuePair<string, JToken> kvp in generateCsrConfig.DN)
            {
                oids.Add(new DerObjectIdentifier(kvp.Key));
                oidsValues.Add(kvp.Value.ToString());
            }
            X509Name subject = new X509Name(oids, oidsValues);
            if ((generateCsrConfig.Params == null) || (generateCsrConfig.Params.Count == 0))
            {
                throw new ArgumentException("No key generation params");
            }
            // Builds a PKCS#9 extensionRequest attribute that holds one extension. Its value is
            // the DER of the OID/UTF8String sequence wrapped in an octet string, and no critical
            // flag is written.
            DerObjectIdentifier extensionOID = new DerObjectIdentifier("1.2.398.3.3.5");
            DerSequence challengeSequence = new DerSequence(new Asn1Encodable[2]
            {
                new DerObjectIdentifier("1.2.398.3.3.5.2.2"),
                new DerUtf8String("EVRIVEX0")
            });
            Asn1EncodableVector extensionVector = new Asn1EncodableVector();
            extensionVector.Add(extensionOID);
            extensionVector.Add(new DerOctetString(challengeSequence.GetEncoded()));
            Asn1EncodableVector requestVector = new Asn1EncodableVector();
            requestVector.Add(new DerSequence(extensionVector));
            // The attribute values are a set that holds the Extensions sequence, and the resulting
            // set is reused unchanged for every request in the loop.
            AttributePkcs certAttributeList = new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(new DerSequence(requestVector)));
            DerSet csrAttributes = new DerSet(certAttributeList);

            DataSelectResult selected;
            try
            {
                // DeviceWithPin selects only a device and its PIN, with no key entry, because the
                // keys are generated below.
                selected = await dataSelector.Select(new IDataSelector.SelectParameters
                {
                    Mode = DataSelectorMode.DeviceWithPin,
                    Selector = request.Selector,
                    Source = dataProvider,
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Error("Select() failed: " + e.Message);
                throw;
            }

            // Entries are appended in the same order as Params, so the CSR for the second param is
            // at index 1.
            JArray rv = new JArray();

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A selection without a device context is reported as a missing device and goes
                // through the same error marking and disposal as any other failure.
                if (selected?.DeviceContext?.Value == null)
                {
                    throw new Exception("Device not found");
                }
                foreach (WebsocketHandlerKNcaBasicsGenerateCsrArgsParam param in generateCsrConfig.Params)
                {
                    // The requested signature algorithm OID is checked against the switch below
                    // before it is given to key generation, so an unsupported OID leaves no key.
                    AlgorithmIdentifier signatureAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(param.Algorithm), DerNull.Instance);

                    AlgorithmIdentifier keyAlgorithm = null;
                    // Maps each accepted signature algorithm OID to the key algorithm identifier
                    // and parameters that go into the public key info. Any other OID is an
                    // argument error.
                    switch (param.Algorithm)
                    {
                        case "1.2.398.3.10.1.1.1.2":
                            keyAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier("1.2.398.3.10.1.1.1.1"), new DerSequence(new Asn1Encodable[2]
                            {
                                new DerObjectIdentifier("1.2.398.3.10.1.1.1.1.1"),
                                new DerObjectIdentifier("1.2.398.3.10.1.3.1.1.0")
                            }));
                            break;
                        case "1.2.398.3.10.1.1.2.3.2":
                            keyAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier("1.2.398.3.10.1.1.2.2"), new DerSequence(new Asn1Encodable[2]
                            {
                                new DerObjectIdentifier("1.2.398.3.10.1.1.2.2.1"),
                                new DerObjectIdentifier("1.2.398.3.10.1.3.3")
                            }));
                            break;
                        case "1.2.840.113549.1.1.11":
                            keyAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier("1.2.840.113549.1.1.1"), DerNull.Instance);
                            break;
                        default:
                            throw new ArgumentException("Not supported signature OID: " + signatureAlgorithm.Algorithm.Id);
                    }

                    // The key is generated with the signature algorithm and param.Length, and the
                    // PIN from the selection authorises the call.
                    DeviceEntry newEntry = await selected.DeviceContext.Value.GenerateEntry(selected.PINCode, signatureAlgorithm, param.Length, cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();

                    // The request info joins the shared subject and attributes with the new public
                    // key, and its DER encoding is the exact data the signature covers.
                    SubjectPublicKeyInfo subjectPublicKeyInfo = new SubjectPublicKeyInfo(keyAlgorithm, newEntry.PublicKeyBytes);
                    CertificationRequestInfo requestInfo = new CertificationRequestInfo(subject, subjectPublicKeyInfo, csrAttributes);
                    byte[] macData = requestInfo.GetDerEncoded();
                    // The device digests the DER with the digester chosen for the signature
                    // algorithm, then signs that digest with the new entry's private key, so each
                    // CSR is signed by its own key.
                    DigestParameters digester = selected.DeviceContext.Value.GetDigester(signatureAlgorithm);
                    byte[] digest = await selected.DeviceContext.Value.DigestData(macData, digester, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    byte[] signature = await selected.DeviceContext.Value.SignDigest(selected.PINCode, newEntry, digest, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    // The final request pairs the signed info with the same signature algorithm
                    // identifier and wraps the raw signature in a bit string.
                    byte[] csrBytes = new CertificationRequest(requestInfo, signatureAlgorithm, new DerBitString(signature)).ToAsn1Object().GetDerEncoded();
                    try
                    {
                        using (StringWriter sw = new StringWriter())
                        {
                            // NewLine is set to "\n" so that the PEM lines use LF line endings
                            // whatever the platform default is.
                            sw.NewLine = "\n";
                            PemWriter pw = new PemWriter(sw);
                            pw.WriteObject(new PemObject("CERTIFICATE REQUEST", csrBytes));
                            pw.Writer.Flush();
                            string str;
                            if (string.IsNullOrEmpty(str = sw.ToString()))
                            {
                                throw new Exception("Empty PEM string returned");
                            }
                            rv.Add(JValue.CreateString(str));
                        }
                    }
                    catch (System.Exception e)
                    {
                        throw new Exception("Failed to encode CSR as PEM", e);
                    }
                    // Checking after each CSR stops the loop between params, so no further keys
                    // are generated once cancellation has been requested.
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            catch (System.Exception e)
            {
                if (selected != null)
                {
                    selected.Error = e;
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
            return rv;
        }

        /// <summary>
        /// Reads each PEM certificate, extracts its public key, gzip-compresses the full DER, and
        /// hands both to the device to import. It returns true only when every certificate was
        /// accepted.
        /// </summary>
        private static async Task<JToken> ImportCertificate(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            if ((request.Args == null) || (request.Args.Count != 1))
            {
                throw new ArgumentException("Invalid parameters count");
            }
            if (request.Args[0].GetType() != typeof(JObject))
            {
                throw new ArgumentException("generateCsrConfig must be JObject");
            }
            WebsocketHandlerKNcaBasicsImportCertificateArgs importCertificateConfig;
            try
            {
                importCertificateConfig = (request.Args[0] as JObject).ToObject<WebsocketHandlerKNcaBasicsImportCertificateArgs>();
            }
            catch (System.Exception e)
            {
                throw new ArgumentException("Failed to decode import certificate config (args) object", e);
            }
            // The certificate list must be non-empty before any device is selected.
            if ((importCertificateConfig.Certificates == null) || (importCertificateConfig.Certificates.Count == 0))
            {
                throw new ArgumentException("No certificates provided");
            }

            DataSelectResult selected;
            try
            {
                // Like CSR generation, the import needs only a device and its PIN, not a key
                // entry.
                selected = await dataSelector.Select(new IDataSelector.SelectParameters
                {
                    Mode = DataSelectorMode.DeviceWithPin,
                    Selector = request.Selector,
                    Source = dataProvider,
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Error("Select() failed: " + e.Message);
                throw;
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (selected?.DeviceContext?.Value == null)
                {
                    throw new Exception("Device not found");
                }
                // Certificates are imported in list order.
                foreach (string certificatePem in importCertificateConfig.Certificates)
                {
                    byte[] certBytes = null;
                    try
                    {
                        using (TextReader textReader = new StringReader(certificatePem))
                        {
                            // Only the first PEM block in each string is read, and its label must
                            // be exactly "CERTIFICATE". A wrong label or empty content is rethrown
                            // wrapped under the same message.
                            PemObject pemObj = new PemReader(textReader).ReadPemObject();
                            if (!pemObj.Type.Equals("CERTIFICATE"))
                            {
                                throw new Exception("PEM header for certificate should be CERTIFICATE, but is " + pemObj.Type);
                            }
                            certBytes = pemObj.Content;
                            if ((certBytes == null) || (certBytes.Length == 0))
                            {
                                throw new Exception("Certificate is empty");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new System.Exception("Failed to decode certificate from PEM", e);
                    }
                    cancellationToken.ThrowIfCancellationRequested();

                    // The DER bytes from the PEM block are parsed again here, so that the public
                    // key and signature algorithm can be read from the certificate structure.
                    X509Certificate cert = new CertificateParser().Parse(certBytes);
                    if (cert == null)
                    {
                        throw new Exception("Failed to parse certificate");
                    }

                    // These are the bytes of the subject public key bit string, not the whole
                    // SubjectPublicKeyInfo.
                    byte[] key = cert.CertificateStructure.SubjectPublicKeyInfo.PublicKeyData.GetBytes();

                    // The gzip stream is disposed before ToArray is called, so the compressed data
                    // is complete by the time the array is taken.
                    using (MemoryStream compressedStream = new MemoryStream())
                    {
                        using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(compressedStream, System.IO.Compression.CompressionMode.Compress))
                        {
                            gzipStream.Write(certBytes, 0, certBytes.Length);
                            gzipStream.Flush();
                        }
                        var certBytesCompressed = compressedStream.ToArray();
                        // The device receives the certificate's signature algorithm, the raw
                        // public key and the compressed certificate, and the PIN authorises the
                        // call.
                        if (!await selected.DeviceContext.Value.ImportCertificate(selected.PINCode, cert.CertificateStructure.SignatureAlgorithm, key, certBytesCompressed, cancellationToken))
                        {
                            // The first rejection ends the call with false, and later certificates
                            // are not tried. For three certificates where the second is rejected,
                            // the third is skipped and finally still disposes the selection.
                            return JToken.FromObject(false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (selected != null)
                {
                    selected.Error = e;
                }
                throw;
            }
            finally
            {
                // Disposed on every path, so its Handled log runs and the device is released.
                selected?.Dispose();
            }
            return JToken.FromObject(true);
        }


        /// <summary>
        /// Wraps a handler result as {"status":true,"body":{"result":...}}. Failures come back as a
        /// faulted task, so they surface only when the caller awaits the result.
        /// </summary>
        private static Task<string> EncodeSucceedResponse(JToken response)
        {
            string reply;
            try
            {
                // A null result raises ArgumentNullException through the throw expression, and
                // HandleRequest answers it with INVALID_SIGNING_PARAMS.
                reply = new JObject {
                    { "status", true },
                    { "body", new JObject {
                       { "result", response ?? throw new ArgumentNullException(nameof(response)) }
                    } }
                }.ToString(Formatting.None);
                if (string.IsNullOrEmpty(reply))
                {
                    throw new Exception("Failed to create JSON reply");
                }
            }
            catch (Exception e)
            {
                _logger.Error("EncodeSucceedResponse() failed: " + e.Message + ": " + e.StackTrace);
                return Task.FromException<string>(e);
            }
            return Task.FromResult<string>(reply);
        }

        /// <summary>
        /// Builds {"status":false,"code":...,"message":...,"details":...} as a completed task. Its
        /// default code and message equal the SIGNING_FAILURE constants.
        /// </summary>
        private static Task<string> EncodeErrorResponse(string details, string code = "SIGNING_FAILURE", string message = "Signing has failed.")
        {
            JObject body = new JObject();
            try
            {
                body["status"] = false;
                body["code"] = code;
                body["message"] = message;
                body["details"] = details;
            }
            catch (Exception e)
            {
                _logger.Error($"EncodeErrorResponse() failed: {e}: {e.StackTrace}");
                return Task.FromException<string>(e);
            }
            return Task.FromResult<string>(body.ToString(Formatting.None));
        }
    }
}
