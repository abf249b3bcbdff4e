/*
 * Drives a local HTTPS signing service at a fixed loopback address through a whole batch. An
 * OPTIONS preflight comes first, then a JSON POST that announces the batch and its encoding
 * options, then one POST per document whose response body is its signature, and finally a GET that
 * reports the status. The shared ServiceFixture supplies the TestSelector whose recorded
 * selections and progress the tests inspect, and the entry certificate the CMS output is checked
 * against. The tests share the "Services" collection, so selector state carries over between them,
 * which is why Progress is cleared before it is checked.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GaltaVo.Tests
{
    [Collection("Services")]
    public class SigexServiceTests
    {
        private const string Url = "https://127.0.0.1:24680/";
        private readonly ServiceFixture _services;
        /// <summary>
        /// The callback accepts any server certificate, so requests to the loopback service go
        /// through whatever certificate it presents.
        /// </summary>
        private readonly HttpClient _client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true });

        public SigexServiceTests(ServiceFixture services)
        {
            _services = services;
        }

        /// <summary>
        /// Blocks on the async call so the tests can stay synchronous; the body is always sent as
        /// UTF-8 JSON content.
        /// </summary>
        private HttpResponseMessage Post(string body) => _client.PostAsync(Url, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();

        private static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

        [Fact]
        public void SignsABatchOfTwoDocumentsAfterOnePreflightAndAnnouncement()
        {
            var preflight = _client.SendAsync(new HttpRequestMessage(HttpMethod.Options, Url)).GetAwaiter().GetResult();
            Assert.Equal(HttpStatusCode.OK, preflight.StatusCode);
            Assert.Contains("POST", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());

            _services.Selector.Progress.Clear();
            var announce = Post("{\"numberOfDocuments\":2,\"base64\":true,\"encapsulateContent\":true}");
            Assert.Equal(HttpStatusCode.OK, announce.StatusCode);
            Assert.Equal("*", announce.Headers.GetValues("Access-Control-Allow-Origin").Single());
            // The announced count of 2 must reach the selector as the multisign document count of
            // the selection it was asked for.
            Assert.Equal(2, _services.Selector.Selections.Last().MultisignDocumentsCount);

            foreach (var document in new[] { "first document", "second document" })
            {
                var data = Encoding.UTF8.GetBytes(document);
                var signature = Post(Convert.ToBase64String(data));
                Assert.Equal(HttpStatusCode.OK, signature.StatusCode);
                // With encapsulateContent set, the signature must carry the document itself, so
                // Verify.Cms compares the encapsulated bytes with data.
                Verify.Cms(Convert.FromBase64String(Text(signature)), _services.Entry.Certificate, data);
            }
            // The selector must have been told 0 done before the first document and then 1 and 2
            // after each signature, in that order.
            Assert.Equal(new[] { 0, 1, 2 }, _services.Selector.Progress.Select(item => item.Item1));
            Assert.Equal("ready", (string)JObject.Parse(Text(_client.GetAsync(Url).GetAwaiter().GetResult()))["status"]);
        }

        [Fact]
        public void RefusesTheNextDocumentOfACancelledBatch()
        {
            Assert.Equal(HttpStatusCode.OK, Post("{\"numberOfDocuments\":3,\"jsonEncoded\":true}").StatusCode);
            var first = Post("\"first document\"");
            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            // With jsonEncoded, the document goes in as a JSON string and the signature comes back
            // as a JSON string holding base64.
            Assert.NotNull(Convert.FromBase64String(Newtonsoft.Json.JsonConvert.DeserializeObject<string>(Text(first))));

            // Invokes the cancel callback that TestSelector kept from its latest
            // UpdateMultisignProgress call.
            _services.Selector.CancelMultisign();
            var second = Post("\"second document\"");
            Assert.Equal("action.canceled", (string)JObject.Parse(Text(second))["message"]);
            // The batch is over: the next POST announces a new one.
            Assert.Equal(HttpStatusCode.BadRequest, Post("{\"base64\":true}").StatusCode);
        }

        [Fact]
        public void TellsTheSelectorThatABatchIsOverWhenADocumentFails()
        {
            _services.Selector.Progress.Clear();
            Assert.Equal(HttpStatusCode.OK, Post("{\"numberOfDocuments\":2,\"base64\":true}").StatusCode);
            // A body that fails base64 decoding must give a 500 rather than a signature.
            Assert.Equal(HttpStatusCode.InternalServerError, Post("not base64!").StatusCode);
            // Even after the failure, the last progress report must show done equal to total (2 of
            // 2), which TestSelector answers with false to end the batch.
            Assert.Equal(Tuple.Create(2, 2), _services.Selector.Progress.Last());
        }
    }
}
