/*
 * Calls the SIGEX REST API through one shared HttpClient to fetch an auth nonce, exchange a nonce
 * and signature for user and business IDs, and read the organization subscription. Each public
 * method calls Setup first, sends its request and rejects non-success HTTP status codes. It then
 * passes the body through CheckForErrorResponse before deserializing it into a private response
 * model. Failures at each stage are rethrown as plain Exceptions, and the send step keeps the
 * original exception as the inner one. Results are copied into the public AuthenticatedUserInfo
 * and OrganizationSubscription types, so the private models stay internal.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;

using Newtonsoft.Json.Bson;

using TalbeRa.Common;

namespace TalbeRa.ServiceCore.SIGEX
{
    // https://sigex.kz/apiInfo
    static class SigexClient
    {
        private static readonly Logger _logger = LogManager.GetLog();

        public static readonly string _sigexBaseURL = "https://sigex.kz/";
        /// <summary>
        /// The API URL is built by appending "api" to the base, so the base must keep its trailing
        /// slash.
        /// </summary>
        static readonly string _sigexApiURL = _sigexBaseURL + "api";

        /// <summary>
        /// Setup creates this client on first use and every later request reuses it; null means
        /// Setup has not run yet.
        /// </summary>
        static HttpClient _httpClient = null;

        static void Setup()
        {
            // The early return lets Setup be called before every request while applying the TLS
            // flag and the User-Agent header only once.
            if (_httpClient != null)
                return;

            _httpClient = new HttpClient();
            // The |= adds TLS 1.2 to the process-wide allowed protocols without removing protocols
            // already enabled, so it affects every ServicePointManager-based connection in the
            // process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // The User-Agent product token carries the executing assembly's version.
            string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            ProductInfoHeaderValue miHeader = new ProductInfoHeaderValue("EVRIVEX-Desktop", appVersion);
            _httpClient.DefaultRequestHeaders.UserAgent.Add(miHeader);
        }

        [JsonObject(MemberSerialization.OptIn)]
        class ErrorResponse
        {
            [JsonProperty("message", Required = Required.Always)]
            public String Message { get; set; }
        }

        /// <summary>
        /// Treats any body with a non-empty top-level message as an error. Deserialization errors
        /// are marked handled, so a body without message does not throw here. A parse that throws
        /// anyway, or that returns null, simply returns. For example, {"message":"denied"} throws,
        /// while {"nonce":"abc"} passes.
        /// </summary>
        static void CheckForErrorResponse(String responseString, String requestString)
        {
            ErrorResponse response;
            try
            {
                response = JsonConvert.DeserializeObject<ErrorResponse>(responseString, new JsonSerializerSettings
                {
                    Error = (sender, error) =>
                    {
                        error.ErrorContext.Handled = true;
                    }
                });
                if (response == null)
                {
                    _logger.Debug("CheckForErrorResponse:fail");
                    return;
                }
            } catch
            {
                return;
            }

            if (!String.IsNullOrEmpty(response?.Message))
            {
                throw new Exception("SIGEX вернул сообщение об ошибке \"" + response.Message + "\" в ответ на запрос \"" + requestString + "\".");
            }
        }

        [JsonObject(MemberSerialization.OptIn)]
        class GetAuthNonceResponse
        {
            [JsonProperty("nonce", Required = Required.Always)]
            public String Nonce { get; set; }
        }

        /// <summary>
        /// Posts an empty JSON object to /auth and returns the nonce field from the reply.
        /// </summary>
        public static async Task<String> GetAuthNonce()
        {
            Setup();


            // Prepare request
            String requestString = "{}";
            HttpResponseMessage response;
            // The content is disposed when this block ends, after PostAsync has completed; the
            // response body is read afterwards.
            using (StringContent requestContent = new StringContent(requestString, Encoding.UTF8, "application/json"))
            {
                // Make request
                try
                {
                    response = await _httpClient.PostAsync(_sigexApiURL + "/auth", requestContent);
                }
                catch (Exception e)
                {
                    // Transport failures are wrapped, and the original exception is kept as
                    // InnerException.
                    throw new Exception("Не удалось отправить запрос сервису SIGEX", e);
                }
            }

                // Check response
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("SIGEX вернул неожиданный HTTP код: " + response.StatusCode.ToString() + ".");
                }

                String responseString = await response.Content.ReadAsStringAsync();
                // The error check runs before the model parse, so an error body surfaces its own
                // message instead of a generic decode failure.
                CheckForErrorResponse(responseString, requestString);

                GetAuthNonceResponse responseModel;
                try
                {
                    // Nonce is Required.Always, so a reply without it throws here and is reported
                    // as a decode failure together with the raw body.
                    responseModel = JsonConvert.DeserializeObject<GetAuthNonceResponse>(responseString);
                    if (responseModel == null)
                        throw new Exception("DeserializeObject() вернул null");
                }
                catch
                {
                    throw new Exception("Не удалось декодировать ответ SIGEX: \"" + responseString + "\".");
                }

                return responseModel.Nonce;
        }

        [JsonObject(MemberSerialization.OptIn)]
        class AuthResponse
        {
            [JsonProperty("userId", Required = Required.Always)]
            public String UserId { get; set; }
            [JsonProperty("businessId", Required = Required.Default)]
            public String BusinessId { get; set; }
        }

        /// <summary>
        /// Sends the nonce and signature, with external set to false, to the same /auth endpoint
        /// GetAuthNonce uses. It maps userId and businessId into AuthenticatedUserInfo; businessId
        /// is optional and may be null.
        /// </summary>
        public static async Task<AuthenticatedUserInfo> Auth(String nonce, String signature)
        {
            Setup();

            // Prepare request
            JObject requestModel = new JObject
            {
                ["nonce"] = nonce,
                ["signature"] = signature,
                ["external"] = false
            };
            String requestString = requestModel.ToString(Formatting.None);
            HttpResponseMessage httpResponse;
            using (StringContent requestContent = new StringContent(requestString, Encoding.UTF8, "application/json"))
            {
                // Make request
                try
                {
                    httpResponse = await _httpClient.PostAsync(_sigexApiURL + "/auth", requestContent);
                }
                catch (Exception e)
                {
                    throw new Exception("Не удалось отправить запрос сервису SIGEX", e);
                }
            }

                // Check response
                if (!httpResponse.IsSuccessStatusCode)
                {
                    throw new Exception(String.Format("SIGEX вернул неожиданный HTTP код: {0}.", httpResponse.StatusCode));
                }

            String responseString = await httpResponse.Content.ReadAsStringAsync();
            CheckForErrorResponse(responseString, requestString);

            AuthResponse authResponse;
            try
            {
                // Unlike GetAuthNonce, serializer errors are marked handled here, so only a null
                // result or an exception that escapes the handler leads to the decode failure.
                authResponse = JsonConvert.DeserializeObject<AuthResponse>(responseString, new JsonSerializerSettings
                {
                    Error = (sender, error) =>
                    {
                        error.ErrorContext.Handled = true;
                    }
                });
                if (authResponse == null)
                    throw new Exception("DeserializeObject() вернул null");
            }
            catch
            {
                throw new Exception("Не удалось декодировать ответ SIGEX: \"" + responseString + "\".");
            }

            return new AuthenticatedUserInfo
            {
                UserId = authResponse.UserId,
                BusinessId = authResponse.BusinessId
            };
        }


        [JsonObject(MemberSerialization.OptIn)]
        class OrganizationSubscriptionResponse
        {
            [JsonProperty("name", Required = Required.Always)]
            public String Name { get; set; }
            [JsonProperty("expires", Required = Required.Default)]
            public Int64 Expires { get; set; }
            [JsonProperty("contactEmail", Required = Required.Default)]
            public String ContactEmail { get; set; }
            [JsonProperty("features", Required = Required.Always)]
            public List<organizationSubscriptionFeatureResponse> Features { get; set; }
        }

        [JsonObject(MemberSerialization.OptIn)]
        class organizationSubscriptionFeatureResponse
        {
            [JsonProperty("name", Required = Required.Always)]
            public String Name { get; set; }
            [JsonProperty("enabled", Required = Required.Always)]
            public Boolean Enabled { get; set; }
        }

        /// <summary>
        /// Reads the organization subscription with a GET request and copies the name, expiry,
        /// contact email and feature list into an OrganizationSubscription.
        /// </summary>
        public static async Task<OrganizationSubscription> OrganizationSubscription()
        {
            Setup();

            HttpResponseMessage httpResponse;
            try
            {
                httpResponse = await _httpClient.GetAsync(_sigexApiURL + "/organizationSubscription");
            }
            catch (Exception e)
            {
                throw new Exception("Не удалось отправить запрос сервису SIGEX", e);
            }

            // Check response
            if (!httpResponse.IsSuccessStatusCode)
            {
                throw new Exception("SIGEX вернул неожиданный HTTP код: " + httpResponse.StatusCode.ToString() + ".");
            }

            String responseString = await httpResponse.Content.ReadAsStringAsync();
            CheckForErrorResponse(responseString, _sigexApiURL + "/organizationSubscription");

            OrganizationSubscriptionResponse subscriptionResponse;
            try
            {
                // Name and features are Required.Always, so a reply lacking either one throws here
                // and is reported with the raw body.
                subscriptionResponse = JsonConvert.DeserializeObject<OrganizationSubscriptionResponse>(responseString);
            }
            catch
            {
                throw new Exception("Не удалось декодировать ответ SIGEX: \"" + responseString + "\".");
            }

            // Convert
            OrganizationSubscription subscription = new OrganizationSubscription()
            {
                Name = subscriptionResponse.Name,
                Expires = subscriptionResponse.Expires,
                ContactEmail = subscriptionResponse.ContactEmail,
                Features = new SortedDictionary<string, bool>()
            };
            // Features become a map from name to enabled flag, kept sorted by name; Add throws
            // ArgumentException if two features share a name.
            foreach (organizationSubscriptionFeatureResponse feature in subscriptionResponse.Features)
            {
                subscription.Features.Add(feature.Name, feature.Enabled);
            }

            // Done
            return subscription;
        }


    }

    public class AuthenticatedUserInfo {
        public string UserId;
        public string BusinessId;

    }

    public class OrganizationSubscription
    {
        public string Name;
        public Int64 Expires;
        public string ContactEmail;
        /// <summary>
        /// Keys are feature names and values are their enabled flags, filled from the subscription
        /// reply.
        /// </summary>
        public SortedDictionary<string, bool> Features;
            
    }
}
