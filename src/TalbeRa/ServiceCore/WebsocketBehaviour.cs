/*
 * Serves one WebSocket session on WebSocketSharp, passing text frames to a pluggable message
 * handler and sending back its replies. Initialize must run before traffic: it sets the handler,
 * data provider and selector, and creates the cancellation source whose token goes to every
 * handler call. OnOpen sends an optional greeting, OnMessage forwards each text frame, and a
 * failure sends an error text and then closes the session. OnClose, OnError and CloseWithError all
 * lead to CloseHandler, which cancels and discards the token source once.
 */
using System;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Threading;
using System.Threading.Tasks;
using TalbeRa.Common;

namespace TalbeRa.ServiceCore
{
    internal class WebsocketBehaviour : WebSocketBehavior
    {

        #region constants
        public const string DEFAULT_INTERNAL_SERVER_ERROR = "Internal server error";
        #endregion

        #region members
        private static readonly TalbeRa.Common.Logger _logger = LogManager.GetLog("C:\\develop\\projects\\git\\talbera\\ServiceNetwork\\WebsocketBehaviour.cs");
        /// <summary>
        /// Created by Initialize and reset to null by CloseHandler; while it is null, OnMessage
        /// rejects frames.
        /// </summary>
        private CancellationTokenSource _connectionCloseCTS;
        private IWebsocketMessageHandler _handler = null;
        #endregion

        #region properties
        /// <summary>
        /// The getter throws InvalidOperationException while no handler is set, so use before
        /// Initialize fails instead of yielding null.
        /// </summary>
        protected IWebsocketMessageHandler Handler
        {
            get
            {
                if (_handler == null)
                    throw new InvalidOperationException("WebsocketHandler not set");
                return _handler;
            }
            set
            {
                _handler = value;
            }
        }

        public DevicePool DataProvider { get; set; } = null;
        public IDataSelector DataSelector { get; set; } = null;
        #endregion

        #region private members
        /// <summary>
        /// Guards reads and writes of _connectionCloseCTS between message handling and the close
        /// callbacks.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        #endregion

        #region ctor
        public WebsocketBehaviour()
        {
            _logger.Debug("Constructor: {0}", Thread.CurrentThread.ManagedThreadId);
            _connectionCloseCTS = null;
            _handler = null;
        }
        #endregion

        #region methods
        /// <summary>
        /// Must run before the session receives messages; a null argument throws
        /// ArgumentNullException before the token source is created.
        /// </summary>
        public void Initialize(IWebsocketMessageHandler handler, DevicePool dataProvider, IDataSelector dataSelector)
        {
            _logger.Debug("Initialize: {0}", Thread.CurrentThread.ManagedThreadId);

            Handler = handler ?? throw new ArgumentNullException(nameof(handler));
            DataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
            DataSelector = dataSelector ?? throw new ArgumentNullException(nameof(dataSelector));

            _connectionCloseCTS = new CancellationTokenSource();
        }
        /// <summary>
        /// Uses the handler's own error text, or DEFAULT_INTERNAL_SERVER_ERROR when that text is
        /// null or empty.
        /// </summary>
        protected string GetInternalServerError()
        {
            var errMessage = Handler?.GetInternalServerError();
            if (string.IsNullOrEmpty(errMessage))
                errMessage = DEFAULT_INTERNAL_SERVER_ERROR;
            return errMessage;
        }
        #endregion

        #region overrides
        protected override async void OnOpen()
        {
            _logger.Debug("[{0}]: OnOpen: {1}", ID, Thread.CurrentThread.ManagedThreadId);
            try
            {
                base.OnOpen();
                // When the handler returns null, nothing is sent on connect; a greeting that fails
                // to send counts as an open failure and closes the session.
                var greeting = Handler?.GetGreetingMessage();
                if (greeting != null)
                {
                    if (!(await AsyncSend(greeting)))
                        throw new Exception("Failed to send greeting to client");
                }
            }
            catch (Exception e)
            {
                await CloseWithError(GetInternalServerError());
                _logger.Error("OnOpen failed: {0}:{1}", e.Message, e.StackTrace);
            }
        }
        protected override async void OnMessage(MessageEventArgs e)
        {
            // Ping frames are only logged and never reach the handler.
            if (e.IsPing)
            {
                _logger.Warn("[{0}]: OnMessage: PING", ID);
                return;
            }
            try
            {
                if (!e.IsText)
                    throw new Exception("Binary data is not supported");

                // A frame that arrives after CloseHandler finds the source null and ends in the
                // error path below.
                using (await SemaphoreSlimReleaser.AcquireSemaphoreAsync(_lock, CancellationToken.None))
                {
                    if (_connectionCloseCTS == null)
                        throw new Exception("Invalid connection state (handler canceled)");
                }

                // CloseHandler cancels this token on close or error, so a handler watching it can
                // stop early; a null or empty reply sends nothing.
                var resp = await Handler.HandleTextMessage(e.Data, DataProvider, DataSelector, _connectionCloseCTS.Token);
                if (!string.IsNullOrEmpty(resp))
                {
                    if (!(await AsyncSend(resp)))
                        throw new Exception("AsyncSend() failed");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("[{0}]: OnMessage: {1}: failed: {2}", ID, Thread.CurrentThread.ManagedThreadId, ex.Message);
                await CloseWithError(GetInternalServerError());
            }
        }
        /// <summary>
        /// Turns WebSocketSharp's callback-based SendAsync into an awaitable bool: true when the
        /// callback reports success, false when it reports failure or SendAsync throws. Task.Run
        /// unwraps the returned Task&lt;bool&gt;, so callers wait for the completion callback, not
        /// just for queuing.
        /// </summary>
        protected async Task<bool> AsyncSend(string message)
        {
            var tcs = new TaskCompletionSource<bool>();
            return await Task.Run(() => {
                try
                {
                    base.SendAsync(
                        message,
                        (bool succeed) =>
                        {
                            if (succeed)
                                tcs.TrySetResult(true);
                            else
                                tcs.TrySetResult(false);
                        });
                }
                catch (Exception e)
                {
                    _logger.Debug("[{0}]: SendAsync() failed: {1}: {2}", ID, Thread.CurrentThread.ManagedThreadId, e.Message);
                    tcs.TrySetResult(false);
                }
                return tcs.Task;
            });
        }
        protected override async void OnError(ErrorEventArgs e)
        {
            _logger.Debug("[{0}]: OnError: {1}", ID, Thread.CurrentThread.ManagedThreadId);
            if (e != null && !string.IsNullOrEmpty(e.Message))
                _logger.Error("[{0}]: Connection error: {1}", ID, e.Message);
            else
                _logger.Error("[{0}]: Connection error: unknown", ID);

            try
            {
                // Closes the session from the server side before cancelling the handler's token.
                Sessions.CloseSession(ID);
            }
            catch (Exception ex)
            {
                _logger.Error("CloseSession() failed: {0}", ex.Message);
            }
            await CloseHandler();
        }
        /// <summary>
        /// OnClose and OnError may both run for one connection; the null check in CloseHandler
        /// turns the second call into a no-op.
        /// </summary>
        protected override async void OnClose(CloseEventArgs e)
        {
            _logger.Debug("[{0}]: OnClose: {1}", ID, Thread.CurrentThread.ManagedThreadId);
            await CloseHandler();
        }
        #endregion

        #region helpers
        public async Task CloseHandler()
        {
            _logger.Debug("[{0}]: CloseHandler: {1}", ID, Thread.CurrentThread.ManagedThreadId);
            using (await SemaphoreSlimReleaser.AcquireSemaphoreAsync(_lock, CancellationToken.None))
            {
                if (_connectionCloseCTS != null)
                {
                    // Cancel comes before Dispose so a handler awaiting the token sees
                    // cancellation, and the null reset makes later calls harmless.
                    _connectionCloseCTS.Cancel();
                    _connectionCloseCTS.Dispose();
                    _connectionCloseCTS = null;
                }
            }
        }
        /// <summary>
        /// Does nothing unless the socket is still open. Otherwise it awaits sending the error
        /// text, closes the session and cancels the handler's token, in that order.
        /// </summary>
        protected async Task CloseWithError(string errorMessage)
        {
            _logger.Debug("[{0}]: CloseWithError: {1}", ID, Thread.CurrentThread.ManagedThreadId);
            if (State == WebSocketState.Open)
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    _logger.Warn("[{0}]: CloseWithError: {1}: {2}", ID, Thread.CurrentThread.ManagedThreadId,errorMessage);
                    await AsyncSend(errorMessage);
                }
                try
                {
                    Sessions.CloseSession(ID);
                }
                catch (Exception ex)
                {
                    _logger.Error("CloseSession() failed: {0}", ex.Message);
                }
                await CloseHandler();
            }
        }
        #endregion
    }
}
