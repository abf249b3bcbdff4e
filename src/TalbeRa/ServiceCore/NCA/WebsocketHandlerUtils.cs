using TalbeRa.Common;
using TalbeRa.ServiceCore.CS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.Windows.Media.TextFormatting;

namespace TalbeRa.ServiceCore.NCA
{
    /// <summary>
    /// Helper methods and data handler for all NCA websocket requests.
    /// </summary>
    /// <remarks>This class provides select mode conversion and encoding of succeed and error responses</remarks>
    static class WebsocketHandlerUtils
    {
        private static readonly Logger _logger = LogManager.GetLog();

        /// <summary>
        /// Convert string typed mode to the infoKey mode
        /// </summary>
        /// <param name="mode">string name of the mode (SIGN or SIGNATURE is usual)</param>
        /// <returns>Correct infoKey mode</returns>
        public static DataSelectorMode GetSelectModeByString(string mode, bool needPin)
        {
            // A null, empty or unknown mode falls back to any entry, not restricted to signing or
            // authentication keys.
            if (!string.IsNullOrEmpty(mode))
            {
                // Both spellings are accepted case-insensitively. For example, "sign" and
                // "SIGNATURE" map to the same mode.
                if (string.Equals(mode, "SIGNATURE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(mode, "SIGN", StringComparison.OrdinalIgnoreCase))
                {
                    return needPin ? DataSelectorMode.DeviceSignatureEntryWithPin : DataSelectorMode.DeviceSignatureEntry;
                }
                else if (string.Equals(mode, "AUTHENTICATION", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(mode, "AUTH", StringComparison.OrdinalIgnoreCase))
                {
                    return needPin ? DataSelectorMode.DeviceAuthenticationEntryWithPin : DataSelectorMode.DeviceAuthenticationEntry;
                }
            }

            return needPin ? DataSelectorMode.DeviceEntryWithPin : DataSelectorMode.DeviceEntry;
        }

        /// <summary>
        /// Подготовка ответа для cs-методов о KNCA и без
        /// </summary>
        /// <remarks>они пользуются кодом 200, в то время как knca-методы пользуются errCode = NONE</remarks>
        /// <param name="response">JSON-контекст</param>
        /// <param name="code">код успеха</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">пустой response</exception>
        /// <exception cref="Exception">JSON-объект вернул null или JToken вернул JSON с длиной 0</exception>
        public static Task<string> EncodeSucceedResponse(JToken response, int code)
        {
            // Builds {"code":"<code>","responseObject":<response>}. The code is written as a
            // string, for example "200", not a number.
            string rv;
            try
            {
                if (null == response) throw new ArgumentNullException(nameof(response));
                var jo = new JObject();
                if (null == jo) throw new Exception("Failed to create JObject");
                jo["code"] = code.ToString();
                // An Undefined token means "no result", so only the code field is sent.
                if (JTokenType.Undefined != response.Type)
                    jo["responseObject"] = response;
                rv = jo.ToString(Formatting.None);
                if (string.IsNullOrEmpty(rv)) throw new Exception("Failed to create JSON reply");
            }
            catch (Exception ex)
            {
                _logger.Error("EncodeSucceedResponse() failed: {0}: {1}", ex.Message, ex.StackTrace);
                // Failures come back as a faulted task, so awaiting callers see the exception.
                return Task.FromException<string>(ex);
            }

            return Task.FromResult(rv);
        }

        /// <summary>
        /// Подготовка ответа для cs-метода об ошибку
        /// </summary>
        /// <param name="errorMessage">текст ошибки</param>
        /// <param name="code">код ошибки</param>
        /// <returns></returns>
        public static Task<string> EncodeErrorResponse(string errorMessage, int code)
        {
            // The message may be null, in which case "message" becomes JSON null.
            JObject jo = new JObject();

            try
            {
                jo["code"] = code.ToString();
                jo["message"] = errorMessage;
            }
            catch (Exception ex)
            {
                _logger.Error("EncodeErrorResponse() failed: {0}: {1}", ex.Message, ex.StackTrace);
                return Task.FromException<string>(ex);
            }

            return Task.FromResult(jo.ToString(Formatting.None));
        }

        /// <summary>
        /// Подготовка ответа выполнения JS-методов KNCA applet
        /// </summary>
        /// <param name="result">результат выполненной функции. Если null, то значения поля package.output.result нет</param>
        /// <param name="errorCode">код ошибки</param>
        /// <returns></returns>
        public static Task<string> KNcaAppletEncodeResponse(JToken result, string errorCode = "NONE")
        {
            // Applet-style reply {"errorCode":"NONE","result":...}. A null result or an empty
            // errorCode is rejected.
            string rv;
            try
            {
                if (null == result) throw new ArgumentNullException(nameof(result));
                if (string.IsNullOrEmpty(errorCode)) throw new ArgumentNullException(nameof(errorCode));
                var jo = new JObject();
                if (null == jo) throw new Exception("Failed to create JObject");
                jo["errorCode"] = errorCode;
                // As in EncodeSucceedResponse, an Undefined result leaves the "result" field out.
                if (JTokenType.Undefined != result.Type)
                    jo["result"] = result;
                rv = jo.ToString(Formatting.None);
                if (string.IsNullOrEmpty(rv)) throw new Exception("Failed to create JSON reply");
            }
            catch (Exception ex)
            {
                _logger.Error("KNcaAppletEncodeResponse() failed: {0}: {1}", ex.Message, ex.StackTrace);
                return Task.FromException<string>(ex);
            }

            return Task.FromResult(rv);
        }
    }
}
