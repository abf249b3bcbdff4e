using System;
using TalbeRa.Common;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp.Server;

namespace TalbeRa.ServiceCore {
    internal class HttpService: IService {
        private static readonly Logger _logger = LogManager.GetLog("C:\\develop\\projects\\git\\talbera\\ServiceNetwork\\HttpService.cs");
        /// <summary>
        /// Used to control access to private members.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private HttpServer? _httpServer;
        private readonly HttpServiceOptions _options;

        /// <summary>
        /// Creates new instnce of the HttpService.
        /// </summary>
        /// <param name="svcName">Id name of the service.</param>
        /// <param name="api">API subgroups for the service.</param>
        /// <param name="options">Startup Options.</param>
        public HttpService(string svcName, ContentServiceGroups api, HttpServiceOptions options) {
            if (String.IsNullOrEmpty(svcName)) {
                throw new ArgumentNullException(nameof(svcName));
            }
            Id = svcName;
            // A service must expose at least one API group.
            if (api == ContentServiceGroups.Empty) {
                throw new ArgumentNullException(nameof(api));
            }
            API = api;
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _httpServer = null;
        }


        #region Service Interface (IService) Implemenation

        /// <summary>
        /// Id name of the service.
        /// </summary>
        public string Id { get; }
        /// <summary>
        /// API Groups for the service.
        /// </summary>
        public ContentServiceGroups API { get; }

        /// <summary>
        /// Startup options for the service.
        /// </summary>
        public ServiceOptions Options {
            get {
                return _options;
            }
        }

        /// <summary>
        /// The type of the service
        /// </summary>
        public ContentServiceType ServiceType {
            get {
                return ContentServiceType.HTTP;
            }
        }

        /// <summary>
        /// Event raised when the service is started.
        /// </summary>
        public event EventHandler? OnStart;
        /// <summary>
        /// Event raised when the service is stopped.
        /// </summary>
        public event EventHandler? OnStop;

        /// <summary>
        /// Determines if the service is started and available to server.
        /// </summary>
        /// <returns>True if started. Otherwise false.</returns>
        public async Task<bool> IsStarted() {
            using (await SemaphoreSlimReleaser.AcquireSemaphoreAsync(_lock, CancellationToken.None)) {
                return _httpServer != null;
            }
        }

        /// <summary>
        /// Start the service if it hasn't already been started.
        /// </summary>
        public async Task Start() {

            if (_httpServer != null) {
                throw new Exception("Service allready started");
            }
            try {
                using (await SemaphoreSlimReleaser.AcquireSemaphoreAsync(_lock, CancellationToken.None)) {
                    // secure = true, specifies SSL enabled.
                    _httpServer = new HttpServer(Options.Address, Options.Port, Options.SslKeyPair != null);
                    _httpServer.DocumentRootPath = _options.DocumentRootPath;
                    if (Options.SslKeyPair != null) {
                        // For ssl services sslConfiguration must
                        // be defined with server certificate.
                        _httpServer.SslConfiguration.ServerCertificate = Options.SslKeyPair.Certificate;
                        // Only TLS 1.2 is enabled; clients limited to other protocols fail the
                        // handshake.
                        _httpServer.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                    }
                    if (_options.HttpGetHandler != null) {
                        // Each Start builds a new server, so handlers are attached once per run
                        // and never duplicated.
                        _httpServer.OnGet += _options.HttpGetHandler;
                    }
                    if (_options.HttpPostHandler != null) {
                        _httpServer.OnPost += _options.HttpPostHandler;
                    }
                    if(_options.HttpOptionsHandler != null) {
                        _httpServer.OnOptions += _options.HttpOptionsHandler;
                    }
                    _httpServer.Start();
                    // The local copy keeps a concurrent unsubscribe from nulling the event between
                    // the check and the call.
                    var ch = OnStart;
                    // The handler runs while the lock is held, so a handler that waits on
                    // IsStarted, Start or Stop of this service blocks until it returns.
                    ch?.Invoke(this, EventArgs.Empty);
                }
            } catch(Exception ex) {
                _logger.Error("Failed to start http service: {0}: {1}: {2}", Options.Port, ex.Message, ex.StackTrace);
                try {
                    // The using block has already released the lock when this catch runs, so Stop
                    // can take it; Stop also clears any partly built server so a later Start is
                    // not refused.
                    await Stop();
                } catch {
                    // Ignore error
                }
                // Rethrows after cleanup so the caller still sees the original failure.
                throw;
            }
        }

        /// <summary>
        /// Stop the service.
        /// <para>Stop the service if it has been started.</para>
        /// </summary>
        public async Task Stop() {
            using (await SemaphoreSlimReleaser.AcquireSemaphoreAsync(_lock, CancellationToken.None)) {
                if (_httpServer != null) {
                    _httpServer.Stop();
                    // Clearing the field makes IsStarted false and lets Start run again.
                    _httpServer = null;
                    var e = OnStop;
                    // Raised only when a server was running, so a second Stop raises nothing. The
                    // lock is still held here, as with OnStart.
                    e?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        #endregion


    }
}
