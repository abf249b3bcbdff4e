/*
 * Uses two kinds of HTTP server for the timestamp client: the shared fixture's real timestamp
 * server, and a one-shot local listener from Answering that replays fixed bytes or stays silent.
 * Together they check that a reply meant for another request is refused and that the caller's
 * cancel ends a wait. The last two tests stand alone: one checks that identifiers are unique, the
 * other checks that AsyncLock.CancelAll ends a blocked Wait.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Tsp;
using TalbeRa.Common;
using Xunit;

namespace GaltaVo.Tests
{
    /// <summary>
    /// What the services rest on in TalbeRa.Common: the timestamp client, identifiers and the
    /// async lock.
    /// </summary>
    [Collection("Services")]
    public class CommonTests
    {
        private readonly ServiceFixture _services;

        public CommonTests(ServiceFixture services)
        {
            _services = services;
        }

        /// <summary>
        /// An HTTP server on 127.0.0.1 that answers every request with the given bytes, or never
        /// answers when they are null.
        /// </summary>
        private static HttpListener Answering(byte[] reply, out string url)
        {
            // Binding port 0 lets the system choose a free port. The probe is stopped so that
            // HttpListener can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Only the first request is served. With a null reply the context is never closed, so
            // the client keeps waiting until it cancels.
            Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                if (reply != null)
                {
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            });
            // The caller disposes the listener, which stops it.
            return listener;
        }

        [Fact]
        public async Task RefusesATimestampThatAnswersAnotherRequest()
        {
            var parameters = new TimeStampClientParameters { ServiceUrl = _services.TimeStamps.Url };
            // Gets a genuine response for the data {1}. The one-shot server then replays it to a
            // request for {2}, and the client must refuse it because it answers a different
            // request.
            var earlier = await TimeStampClient.GetTspResponse(new byte[] { 1 }, parameters, CancellationToken.None);
            using (Answering(earlier.GetEncoded(), out var url))
            {
                parameters.ServiceUrl = url;
                await Assert.ThrowsAsync<TspValidationException>(() => TimeStampClient.GetTspResponse(new byte[] { 2 }, parameters, CancellationToken.None));
            }
        }

        [Fact]
        public async Task ReportsTheCallersCancelWhileWaitingForATimestampAsCancelled()
        {
            using (Answering(null, out var url))
            using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
            {
                var parameters = new TimeStampClientParameters { ServiceUrl = url };
                // The server never answers, so only the 300 ms token can end the call. The call
                // must fail with OperationCanceledException or a subtype.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TimeStampClient.GetTspResponse(new byte[] { 1 }, parameters, cancel.Token));
            }
        }

        [Fact]
        public void GivesANewIdentifierOnEveryCall()
        {
            // A single duplicate among the 1000 identifiers would bring the distinct count below
            // 1000.
            Assert.Equal(1000, Enumerable.Range(0, 1000).Select(_ => Utils.GenerateUniqueIdentifier()).Distinct().Count());
        }

        [Fact]
        public void CancelAllAbortsAWaitWithoutAToken()
        {
            var asyncLock = new AsyncLock();
            // The first Wait takes the lock, so the Wait inside the task blocks.
            asyncLock.Wait();
            var waiting = Task.Run(() => asyncLock.Wait());
            asyncLock.CancelAll();
            // Allows up to 10 seconds, so a wait that CancelAll did not end fails the test instead
            // of hanging it.
            Assert.True(Task.WhenAny(waiting, Task.Delay(TimeSpan.FromSeconds(10))).Result == waiting, "the wait was not aborted");
            // The task must be faulted, with an OperationCanceledException or subtype as the inner
            // exception.
            Assert.IsAssignableFrom<OperationCanceledException>(waiting.Exception.InnerException);
        }
    }
}
