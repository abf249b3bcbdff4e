/*
 * Builds a fixed set of six HTTP and WebSocket services on loopback, then starts and stops them as
 * a group. The constructor creates each service with its port, path and handlers, lets an optional
 * configurer adjust it, and stores it in Services under its own name. Start and Stop share one
 * semaphore. Start first runs Stop, then starts every enabled service in parallel and waits for
 * all of them. The "HttpSigex" entry also has its events registered with the multisign handler
 * factory on Start and unregistered at the end of every Stop.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using WebSocketSharp.Server;
using TalbeRa.Common;
using TalbeRa.ServiceCore.CS;
using TalbeRa.ServiceCore.SIGEX;

namespace TalbeRa.ServiceCore
{
    internal class ServicePool
    {
        #region members
        private static readonly Logger _logger = LogManager.GetLog("C:\\develop\\projects\\git\\talbera\\ServiceNetwork\\ServicePool.cs");
        #endregion
        
        #region properties
        public Dictionary<string, IService> Services { get; }
        #endregion

        #region private members
        /// <summary>
        /// A single-slot semaphore that keeps the service loops of Start and Stop from overlapping;
        /// it is not reentrant, so code holding it must not call Start or Stop.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        #endregion

        #region ctor
        /// <summary>
        /// Builds every service eagerly; an exception from a factory or options constructor aborts
        /// construction. sslKeyPair goes only to HttpSigex, NCA, CryptoSocketSecure and
        /// HttpCryptoSocketSecure, while CryptoSocket (6126) and HttpCryptoSocket (6128) get none.
        /// </summary>
        public ServicePool(IServiceConfigurer configurer, DevicePool dataProvider, IDataSelector dataSelector, Pkcs12KeyPair sslKeyPair)
        {
            // One GET handler instance, created for csapi.js with content type
            // application/javascript, is shared by the two CryptoSocket HTTP services on ports
            // 6128 and 6129.
            var httpGetHandler = HttpGetHandlerFactory.NewSingleTextFileHandler("csapi.js", true, _logger, "application/javascript") ??
                throw new Exception("Failed to create HTTP GET handler for CS API");

            // These three multisign handlers are used only by the HttpSigex service.
            var postHandler = HttpHandlerMultisignFactory.NewPostHandler(dataProvider, dataSelector, _logger);
            var optionsHandler = HttpHandlerMultisignFactory.NewOptionsHandler(_logger);
            var getHandler = HttpHandlerMultisignFactory.NewGetHandler(_logger);

            var defAddr = ServiceOptions.DEFAULT_IPADDRESS;

            // Keys must match the service names, because Start and Stop look up "HttpSigex" by
            // key; a duplicate key makes the collection initializer throw ArgumentException.
            Services = new Dictionary<string, IService>
            {
                {
                    "HttpSigex",
                    ConfigureHttpService(
                        configurer,
                        new HttpService(
                            "HttpSigex",
                            ContentServiceGroups.SIGEX,
                            new HttpServiceOptions(defAddr, 24680, getHandler, postHandler, optionsHandler)
                            {
                                Path = "/",
                                SslKeyPair = sslKeyPair
                            }
                        ))
                },
                {
                    "NCA",
                    ConfigureWebsocketService(
                        configurer,
                        new WebsocketService(
                            "NCA",
                            ContentServiceGroups.NCALayer,
                            new WebsocketServiceOptions(defAddr, 13579, new NCA.WebsocketHandler())
                            {
                                Path = "/",
                                SslKeyPair = sslKeyPair,
                                DataProvider = dataProvider,
                                DataSelector = dataSelector
                            }
                        ))
                },
                {
                    "CryptoSocket",
                    ConfigureWebsocketService(
                        configurer,
                        new WebsocketService(
                            "CryptoSocket",
                            ContentServiceGroups.CryptoSocket,
                            new WebsocketServiceOptions(defAddr, 6126, new CS.WebsocketHandler())
                            {
                                Path = "/tumarcsp",
                                DataProvider = dataProvider,
                                DataSelector = dataSelector
                            }
                        ))
                },
                {
                    "CryptoSocketSecure",
                    ConfigureWebsocketService(
                        configurer,
                        new WebsocketService(
                            "CryptoSocketSecure",
                            ContentServiceGroups.CryptoSocket,
                            new WebsocketServiceOptions(defAddr, 6127, new CS.WebsocketHandler())
                            {
                                Path = "/tumarcsp",
                                SslKeyPair = sslKeyPair,
                                DataProvider = dataProvider,
                                DataSelector = dataSelector
                            }
                        ))
                },
                {
                    "HttpCryptoSocket",
                    ConfigureHttpService(
                        configurer,
                        new HttpService(
                            "HttpCryptoSocket",
                            ContentServiceGroups.CryptoSocket,
                            new HttpServiceOptions(
                                defAddr,
                                6128,
                                httpGetHandler,
                                HttpServiceOptions.DEFAULT_DOCUMENT_ROOT_PATH
                            )
                            { Path = "/" }
                        ))
                },
                {
                    "HttpCryptoSocketSecure",
                    ConfigureHttpService(
                        configurer,
                        new HttpService(
                            "HttpCryptoSocketSecure",
                            ContentServiceGroups.CryptoSocket,
                            new HttpServiceOptions(
                                defAddr,
                                6129,
                                httpGetHandler,
                                HttpServiceOptions.DEFAULT_DOCUMENT_ROOT_PATH
                            )
                            {
                                Path = "/",
                                SslKeyPair = sslKeyPair
                            }
                        ))
                }
            };
        }
        #endregion

        #region helpers
        /// <summary>
        /// Runs the optional configurer on the service and returns that same instance, so
        /// configuration fits inline in the dictionary initializer; a null configurer leaves the
        /// service as built.
        /// </summary>
        private static HttpService ConfigureHttpService(IServiceConfigurer configurer, HttpService svc)
        {
            configurer?.ConfigureHttpService(svc);
            return svc;
        }
        /// <summary>
        /// Same pattern as ConfigureHttpService, for WebSocket services.
        /// </summary>
        private static WebsocketService ConfigureWebsocketService(IServiceConfigurer configurer, WebsocketService svc)
        {
            configurer?.ConfigureWebsocketService(svc);
            return svc;
        }
        #endregion

        #region methods

        /// <summary>
        /// Restarts the pool: existing services are stopped first, before the lock is taken,
        /// because Stop acquires the same semaphore and it cannot be held twice.
        /// </summary>
        public async Task Start()
        {
            await Stop();

            try
            {
                using (await SemaphoreSlimReleaser.AcquireSemaphoreAsync(_lock, CancellationToken.None))
                {
                    // An empty dictionary counts as a start failure and goes through the same
                    // cleanup path as a service that fails to start.
                    if (Services.Count < 1)
                        throw new Exception("Services are not configured");

                    // Events are registered before any service starts, and the finally block in
                    // Stop removes them again after a failed start.
                    if (Services.TryGetValue("HttpSigex", out var svc))
                        HttpHandlerMultisignFactory.RegisterServiceEvents(svc);

                    var startTasks = new List<Task>();
                    try
                    {
                        foreach (var svcEntry in Services.Values)
                        {
                            // Disabled services are skipped here, but Stop still stops them
                            // because it ignores the flag.
                            if ((!svcEntry?.Options?.Disabled).Value)
                                startTasks.Add(svcEntry.Start());
                        }
                        // Blocks until every start task finishes; failures surface as one
                        // AggregateException holding each failed task's exception.
                        Task.WaitAll(startTasks.ToArray());
                    }
                    catch (AggregateException ae)
                    {
                        string s = "Failed to start one of services (aggregate): " +
                            ae.Message + ":" + Environment.NewLine;
                        // Flatten unwraps nested aggregates, and the inner loop walks each
                        // InnerException chain, so every wrapped cause is logged with its stack
                        // trace.
                        foreach (var e in ae.Flatten().InnerExceptions)
                        {
                            var inner = e;
                            while (inner != null)
                            {
                                if (!string.IsNullOrEmpty(inner.Message))
                                    s += "\t" + inner.Message + ":" + inner.StackTrace + Environment.NewLine;
                                inner = inner?.InnerException;
                            }
                        }
                        _logger.Error(s);
                        throw new Exception("ServicePool failed to start", ae);
                    }
                    catch (Exception e)
                    {
                        // Catches non-aggregate failures, such as a service whose Start throws
                        // before returning a task.
                        _logger.Error("Failed to start one of services: " + e.Message + ": " + e.StackTrace);
                        throw new Exception("ServicePool failed to start", e);
                    }
                }
            }
            catch (Exception)
            {
                // Reached after the using block has released the semaphore, so this Stop can
                // acquire it; a failing Stop is swallowed so the caller sees the original
                // exception.
                try
                {
                    await Stop();
                }
                catch
                {
                }
                throw;
            }
        }

        /// <summary>
        /// Stops every service in parallel, disabled or not, and only logs service failures instead
        /// of rethrowing them, so it can serve as cleanup.
        /// </summary>
        public async Task Stop()
        {
            var stopTasks = new List<Task>();
            using (await SemaphoreSlimReleaser.AcquireSemaphoreAsync(_lock, CancellationToken.None))
            {
                try
                {
                    foreach (var svcEntry in Services.Values)
                    {
                        stopTasks.Add(svcEntry.Stop());
                    }
                    // AggregateException carries one inner exception per failed service, and each
                    // is logged below with its index.
                    Task.WaitAll(stopTasks.ToArray());
                }
                catch (AggregateException ae)
                {
                    _logger.Error("Failed to stop one of services (aggregate): " + ae.Message);
                    for (int i = 0; i < ae.InnerExceptions.Count; i++)
                        _logger.Error($"Service stop exception: {i}: {ae.InnerExceptions[i].Message}: {ae.InnerExceptions[i].StackTrace}");
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to stop one of services: " + e.Message + ": " + e.StackTrace);
                }
                finally
                {
                    // Runs even when stopping fails, so every Stop unregisters the HttpSigex
                    // events, including the one that Start calls before registering them again.
                    if (Services.TryGetValue("HttpSigex", out var svc))
                        HttpHandlerMultisignFactory.UnRegisterServiceEvents(svc);
                }
            }
        }
        #endregion
   }
}
