/*
 * Builds the service stack once and tears it down at the end. The constructor sets the timestamp
 * URL, reads the signing entry, generates the TLS material, and then starts the pool. Dispose
 * stops the services before it releases the token and the timestamp server they use. Tests talk to
 * the services through Client, which queues every incoming message in arrival order.
 */
using System;
using System.Collections.Concurrent;
using TalbeRa.Common;
using TalbeRa.ServiceCore;
using WebSocketSharp;
using Xunit;

namespace GaltaVo.Tests
{
    /// <summary>
    /// The services started as App starts them: ServicePool with every API group on, the TLS key
    /// pair that App generates on a first run, the pool over the stand-in token (holding one RSA
    /// signing entry) and the test selector.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        internal readonly TestToken Token = new TestToken();
        internal readonly TestSelector Selector = new TestSelector();
        internal readonly DeviceEntry Entry;
        internal readonly Stubs.TimeStampServer TimeStamps = new Stubs.TimeStampServer();
        private readonly ServicePool _services;

        public ServiceFixture()
        {
            // This is set before the services exist, so any later read of the variable by the
            // timestamp client finds the local server.
            Environment.SetEnvironmentVariable(TimeStampClientParameters.ServiceUrlEnvironmentVariable, TimeStamps.Url);
            Entry = Token.SigningEntry().GetAwaiter().GetResult();
            // Passwords are 10 to 20 characters long. The plain password in Item1 is dropped and
            // is recovered from the stored DPAPI text below, which exercises the same encrypt and
            // decrypt round trip that App uses.
            var tls = TlsSettings.Generate(PincodeEncrypter.StringEncrypt, 10, 20).Item2;
            // All three API groups are turned on, so every module's requests are served.
            var configuration = new AppSettings { API = ContentServiceGroups.SIGEX | ContentServiceGroups.NCALayer | ContentServiceGroups.CryptoSocket };
            _services = new ServicePool(configuration, Token.Pool, Selector, new Pkcs12KeyPair(tls.Pkcs12, PincodeEncrypter.StringDecrypt(tls.Pkcs12Password)));
            _services.Start().GetAwaiter().GetResult();
        }

        /// <summary>
        /// A websocket client that trusts the local certificate and keeps what it receives.
        /// </summary>
        internal static Client Connect(string url) => new Client(url);

        internal class Client : IDisposable
        {
            private readonly WebSocket _socket;
            private readonly BlockingCollection<string> _received = new BlockingCollection<string>();

            public Client(string url)
            {
                _socket = new WebSocket(url);
                if (url.StartsWith("wss"))
                {
                    // This accepts every server certificate, so the generated local CA never has
                    // to be trusted by the machine.
                    _socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                    _socket.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                }
                _socket.OnMessage += (sender, e) => _received.Add(e.Data);
                _socket.Connect();
            }

            public bool IsAlive => _socket.ReadyState == WebSocketState.Open;

            public string Receive()
            {
                // This waits up to 30 seconds for a queued message before the assertion fails.
                Assert.True(_received.TryTake(out var message, TimeSpan.FromSeconds(30)), "no reply");
                return message;
            }

            public string Call(string request)
            {
                // The reply returned is simply the next queued message, so any earlier message
                // left unread is taken instead of this request's answer.
                _socket.Send(request);
                return Receive();
            }

            public void Dispose()
            {
                ((IDisposable)_socket).Dispose();
            }
        }

        public void Dispose()
        {
            _services.Stop().GetAwaiter().GetResult();
            Token.Dispose();
            TimeStamps.Dispose();
        }
    }

    /// <summary>
    /// Test classes marked with [Collection("Services")] share one ServiceFixture instance.
    /// </summary>
    [CollectionDefinition("Services")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
