/*
 * Routes text messages from a websocket to a reply string. HandleTextMessage first passes the
 * message to HandleMessageDirect, which answers only the heartbeat string. Any other text goes to
 * HandleMessageJson, which parses it into a Request through DecodeRequest. That Request, with the
 * device pool, data selector and cancellation token, then goes to one module handler chosen by the
 * request's Module or Class. Fixed JSON strings serve as the greeting and the generic server
 * error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TalbeRa.Common;

namespace TalbeRa.ServiceCore.NCA
{
    class WebsocketHandler : IWebsocketMessageHandler
    {
        /// <summary>
        /// A message equal to this string, compared ordinally and case-sensitively, is echoed back
        /// unchanged instead of being parsed as JSON.
        /// </summary>
        private const string KZ_GOV_PKI_HEART_BEAT = "--heartbeat--";
        public string GetGreetingMessage()
        {
            return @"{""result"":{""version"":""1.3""}}";
        }

        public string GetInternalServerError()
        {
            return @"{""code"":""500"",""message"":""Internal server error""}";
        }

        #region Public route
        public async Task<string> HandleTextMessage(string message,
            DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            // Item1 tells whether the direct path produced the reply; when it did, Item2 is
            // returned and JSON parsing is skipped, so a heartbeat never reaches DecodeRequest.
            var directHandleRes = await HandleMessageDirect(message, cancellationToken);
            if (directHandleRes.Item1)
            {
                return directHandleRes.Item2;
            }

            return await HandleMessageJson(message, dataProvider, dataSelector, cancellationToken);
        }
        #endregion

        /// <summary>
        /// Returns (true, reply) for the heartbeat and for any failure, and (false, empty string)
        /// otherwise. A cancelled token produces an encoded "action.canceled" error with Item1
        /// true, so the cancelled request is answered here and never reaches the JSON handlers.
        /// </summary>
        public async Task<Tuple<bool, string>> HandleMessageDirect(string message, CancellationToken cancellationToken)
        {
            string response = String.Empty;
            bool isHandled;
            try
            {
                // Cancellation is checked both before and after the comparison, so a token
                // cancelled at either point turns even a heartbeat into the cancel error.
                cancellationToken.ThrowIfCancellationRequested();

                if (message == KZ_GOV_PKI_HEART_BEAT)
                {
                    isHandled = true;
                    response = message;
                }
                else
                {
                    isHandled = false;
                }

                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException ex)
            {
                _logger.Info(@"HandleMessageDirect() request cancelled: {0}: {1}", ex.Message, ex.StackTrace);
                isHandled = true;
                response = await WebsocketHandlerUtils.EncodeErrorResponse("action.canceled", 500);
            }
            catch (Exception ex)
            {
                _logger.Info(@"HandleMessageDirect() request failed: {0}: {1}", ex.Message, ex.StackTrace);
                isHandled = true;
                response = await WebsocketHandlerUtils.EncodeErrorResponse(ex.Message, 500);
            }

            return new Tuple<bool, string>(isHandled, response);
        }

        public async Task<string> HandleMessageJson(string message,
            DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            _logger.Debug(@"HandleMessageJson: {0}", Thread.CurrentThread.ManagedThreadId);

            // DecodeRequest returns a faulted task on bad input, so this await rethrows its
            // exception; nothing in this method catches it, so parse errors propagate to the
            // caller of HandleTextMessage.
            var request = await DecodeRequest(message);
            cancellationToken.ThrowIfCancellationRequested();

            // Each branch matches Module or Class case-insensitively and the first match wins, so
            // a request whose Module names one handler and whose Class names another goes to the
            // earlier branch.
            if ((String.Equals(request.Module, "kz.gov.pki.knca.basics", StringComparison.OrdinalIgnoreCase)) ||
                (String.Equals(request.Class, "kz.gov.pki.knca.basics", StringComparison.OrdinalIgnoreCase)))
            {
                return await WebsocketHandlerKNcaBasics.HandleRequest(request, dataProvider, dataSelector, cancellationToken);
            }
            else if ((String.Equals(request.Module, "kz.gov.pki.knca.commonUtils", StringComparison.OrdinalIgnoreCase)) ||
                (String.Equals(request.Class, "kz.gov.pki.knca.commonUtils", StringComparison.OrdinalIgnoreCase)))
            {
                return await WebsocketHandlerKNcaCommonUtils.HandleRequest(request, dataProvider, dataSelector, cancellationToken);
            }
            else if ((String.Equals(request.Module, "kz.elbevik.mobile.extensions", StringComparison.OrdinalIgnoreCase)) ||
                (String.Equals(request.Class, "kz.elbevik.mobile.extensions", StringComparison.OrdinalIgnoreCase)))
            {
                return await WebsocketHandlerTalbeRaExtensions.HandleRequest(request,
                    dataProvider, dataSelector, cancellationToken);
            }
            else if ((String.Equals(request.Module, WebsocketHandlerTalbeRaEsedoNca.MODULE_NAME, StringComparison.OrdinalIgnoreCase)) ||
                (String.Equals(request.Class, WebsocketHandlerTalbeRaEsedoNca.MODULE_NAME, StringComparison.OrdinalIgnoreCase)))
            {
                return await WebsocketHandlerTalbeRaEsedoNca.HandleRequest(request,
                    dataProvider, dataSelector, cancellationToken);
            }
            else if ((String.Equals(request.Module, WebsocketHandlerTalbeRaEsedoUcgo.MODULE_NAME, StringComparison.OrdinalIgnoreCase)) ||
                (String.Equals(request.Class, WebsocketHandlerTalbeRaEsedoUcgo.MODULE_NAME, StringComparison.OrdinalIgnoreCase)))
            {
                return await WebsocketHandlerTalbeRaEsedoUcgo.HandleRequest(request,
                    dataProvider, dataSelector, cancellationToken);
            }
            else if (((String.IsNullOrEmpty(request.Module)) && (String.IsNullOrEmpty(request.Class))) ||
                (String.Equals(request.Module, "kz.gov.pki.knca.applet.Applet", StringComparison.OrdinalIgnoreCase)) ||
                (String.Equals(request.Class, "kz.gov.pki.knca.applet.Applet", StringComparison.OrdinalIgnoreCase)))
            {
                // Reached when Module and Class are both null or empty, or when either names the
                // applet, so the applet handler is the default for JSON that names no module.
                return await WebsocketHandlerKNcaApplet.HandleRequest(request, dataProvider, dataSelector, cancellationToken);
            }
            else
            {
                // Only unknown module names reach here; the reply is a fixed string rather than
                // one built by WebsocketHandlerUtils, and only Module is logged even when Class
                // was the field that was set.
                cancellationToken.ThrowIfCancellationRequested();
                _logger.Warn(@"HandleMessageJson() not supported module: {0}", request.Module);
                return @"{""code"":""500"",""message"":""Module is not supported""}";
            }
        }

        #region Helpers
        /// <summary>
        /// Runs synchronously despite returning a Task: errors are wrapped with Task.FromException
        /// instead of thrown, so callers see them only when awaiting. Null or empty input is
        /// rejected with ArgumentNullException before Newtonsoft.Json is called.
        /// </summary>
        protected Task<Request> DecodeRequest(string jsonInput)
        {
            Request request;
            try
            {
                _logger.Debug(@"jsonInput: [{0}]", jsonInput);

                if (string.IsNullOrEmpty(jsonInput))
                {
                    throw new ArgumentNullException(nameof(jsonInput));
                }

                request = JsonConvert.DeserializeObject<Request>(jsonInput);

                _logger.Debug(@"NCARequest parsed");
            }
            catch (Exception ex)
            {
                _logger.Error(@"DecodeRequest() failed: {0}: {1}", ex.Message, ex.StackTrace);
                return Task.FromException<Request>(ex);
            }

            return Task.FromResult<Request>(request);
        }
        #endregion

        private static readonly Logger _logger = LogManager.GetLog();
    }
}
