/*
 * Runs a WebSocketSharp server as a service that can be started and stopped, setting up each
 * connection behaviour with the handler, data provider and data selector from its options. Start,
 * Stop and IsStarted share a one-slot semaphore, and a non-null server field is what marks the
 * service as running. A failed start logs the error, tries Stop to discard the half-built server,
 * and rethrows the original exception.
 */
namespace TalbeRa.ServiceCore
{
    using TalbeRa.Common;
    using System;
    using System.Security.Authentication;
    using System.Threading;
    using System.Threading.Tasks;
    using WebSocketSharp.Server;

    internal class WebsocketService : IService
    {
        private static readonly Logger _logger = LogManager.GetLog();

        /// <summary>
        /// One slot, so only one of Start, Stop or IsStarted touches the server field at a time.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private WebSocketServer _websocketServer;
        private readonly WebsocketServiceOptions _options;
        public ServiceOptions Options => _options;

        public string Id { get; }

        public ContentServiceGroups API { get; }

        public ContentServiceType ServiceType => ContentServiceType.WEBSOCKET;

        public event EventHandler OnStart;
        public event EventHandler OnStop;

        public WebsocketService(
            string svcName,
            ContentServiceGroups api,
            WebsocketServiceOptions options)
        {
            if (string.IsNullOrEmpty(svcName))
            {
                throw new ArgumentNullException(nameof(svcName));
            }

            Id = svcName;

            // A group value of Empty is rejected the same way as a missing name.
            if (api == ContentServiceGroups.Empty)
            {
                throw new ArgumentNullException(nameof(api));
            }

            API = api;

            _options = options ?? throw new ArgumentNullException(nameof(options));
            _websocketServer = null;
        }

        public async Task<bool> IsStarted()
        {
            using (await SemaphoreSlimReleaser.AcquireSemaphoreAsync(_lock, CancellationToken.None))
            {
                return _websocketServer != null;
            }
        }

        public async Task Start()
        {
            // Calling Start on a running service throws rather than replacing its server.
            if (_websocketServer != null)
            {
                throw new Exception("Service allready started");
            }

            try
            {
                using (await SemaphoreSlimReleaser.AcquireSemaphoreAsync(_lock, CancellationToken.None))
                {
                    // The secure flag is set only when a key pair is configured, matching the
                    // certificate setup below.
                    _websocketServer = new WebSocketServer(Options.Address, Options.Port, Options.SslKeyPair != null);

                    // The initializer runs for every new behaviour instance, passing it the
                    // handler, provider and selector held in the options.
                    _websocketServer.AddWebSocketService<WebsocketBehaviour>(Options.Path, (WebsocketBehaviour websocketBehaviourInstance) =>
                    {
                        websocketBehaviourInstance.Initialize(_options.Handler, _options.DataProvider, _options.DataSelector);
                    });

                    if (Options.SslKeyPair != null)
                    {
                        _websocketServer.SslConfiguration.ServerCertificate = Options.SslKeyPair.Certificate;
                        // Only TLS 1.2 is enabled for secure connections.
                        _websocketServer.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                    }

                    _websocketServer.Start();

                    OnStart?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to start websocket service: {0}: {1}: {2}", Options.Port, ex.Message, ex.StackTrace);

                try
                {
                    // The using block has already released the lock here, so Stop can take it;
                    // Stop does nothing if the server field is still null.
                    await Stop();
                }
                catch
                {
                }

                throw;
            }
        }

        public async Task Stop()
        {
            using (await SemaphoreSlimReleaser.AcquireSemaphoreAsync(_lock, CancellationToken.None))
            {
                if (_websocketServer != null)
                {
                    _websocketServer.Stop();
                    // Clearing the field lets IsStarted report false and lets a later Start build
                    // a new server.
                    _websocketServer = null;

                    // Raised only when a server was actually stopped, so a repeated Stop fires no
                    // second event.
                    OnStop?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
