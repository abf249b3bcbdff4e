/*
 * Serves a multisign batch over HTTP. Every POST is read whole under _lock. While no batch is
 * open, Announce parses the body as a Request, runs the selection dialog and stores a new batch.
 * While one is open, SignDocument signs the body with the stored device and entry and reports
 * progress. The batch is ended and its selection disposed after the last document, on failure, on
 * cancel or by DropBatch. GET reads the same shared _batch under _batchLock to report progress.
 */
namespace TalbeRa.ServiceCore.SIGEX
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Common;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using global::WebSocketSharp;
    using global::WebSocketSharp.Server;

    /// <summary>
    /// Builds the websocket-sharp handlers of the multisign service. A batch is announced by a POST
    /// whose body is a SIGEX Request; the signer and PIN are chosen once for it, and the documents
    /// follow, one per POST, each answered with its CMS signature. The batch lives here, because
    /// the service only hands its start and stop events to RegisterServiceEvents.
    /// </summary>
    internal static class HttpHandlerMultisignFactory
    {
        /// <summary>
        /// Done is changed only by the POST handler. Cancelled is volatile because App's progress
        /// callback may set it from another thread.
        /// </summary>
        private class Batch
        {
            public Request Request;
            public DataSelectResult Selected;
            public int Done;
            public volatile bool Cancelled;

            /// <summary>
            /// Only flags the batch: App calls it while it holds its own lock.
            /// </summary>
            public void Cancel() => Cancelled = true;
        }

        // Requests are handled one at a time; _batchLock guards the batch against a stop.
        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private static readonly object _batchLock = new object();
        /// <summary>
        /// Null between batches, and then the next POST is taken as a new announcement.
        /// </summary>
        private static Batch _batch;

        public static EventHandler<HttpRequestEventArgs> NewPostHandler(DevicePool dataProvider, IDataSelector dataSelector, Common.Logger logger)
        {
            if (dataProvider == null)
                throw new ArgumentNullException(nameof(dataProvider));

            if (dataSelector == null)
                throw new ArgumentNullException(nameof(dataSelector));

            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            return (sender, args) =>
            {
                logger.Debug("MultisignPostHandler request: {0}: {1}", args?.Request?.LocalEndPoint.Port, args?.Request?.RawUrl);
                var res = args.Response;
                // Every answer carries this CORS header so a page from any origin can read it.
                res.AddHeader("Access-Control-Allow-Origin", "*");
                // Waits without a timeout. A dialog in Announce therefore holds up every other
                // POST until it closes, and a batch's documents are signed in the order they
                // arrive.
                using (SemaphoreSlimReleaser.AcquireSemaphore(_lock, CancellationToken.None))
                {
                    string body;
                    using (var reader = new StreamReader(args.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }

                    Batch batch;
                    // Only a snapshot is taken under the lock, so the lock is not held while a
                    // dialog is open or a document is signed.
                    lock (_batchLock)
                    {
                        batch = _batch;
                    }
                    try
                    {
                        // The branch depends only on whether a batch is open, so the first POST
                        // after a batch ends is always parsed as a Request.
                        if (batch == null)
                        {
                            Announce(body, dataProvider, dataSelector, res);
                        }
                        else
                        {
                            SignDocument(batch, body, dataSelector, res);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from SignDocument land here after the batch has been ended,
                        // and the caller gets a 500 with the message.
                        logger.Error("MultisignPostHandler failed: {0}: {1}", ex.Message, ex.StackTrace);
                        WriteJson(res, 500, new JObject { ["message"] = ex.Message });
                    }
                }
            };
        }

        public static EventHandler<HttpRequestEventArgs> NewOptionsHandler(Common.Logger logger)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            return (sender, args) =>
            {
                logger.Debug("MultisignOptionsHandler request: {0}: {1}", args?.Request?.LocalEndPoint.Port, args?.Request?.RawUrl);
                var res = args.Response;
                // Answers browser preflight requests with an empty 200 that allows POST with a
                // Content-Type header.
                res.AddHeader("Access-Control-Allow-Origin", "*");
                res.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                res.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                res.StatusCode = (int)global::WebSocketSharp.Net.HttpStatusCode.OK;
            };
        }

        /// <summary>
        /// Answers that the service is there, with the progress of an open batch.
        /// </summary>
        public static EventHandler<HttpRequestEventArgs> NewGetHandler(Common.Logger logger)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            return (sender, args) =>
            {
                logger.Debug("MultisignGetHandler request: {0}: {1}", args?.Request?.LocalEndPoint.Port, args?.Request?.RawUrl);
                var res = args.Response;
                res.AddHeader("Access-Control-Allow-Origin", "*");
                var status = new JObject { ["status"] = "ready" };
                lock (_batchLock)
                {
                    // Progress appears only while a batch is open, for example
                    // {"status":"ready","done":2,"numberOfDocuments":5}; otherwise only the status
                    // is sent.
                    if (_batch != null)
                    {
                        status["done"] = _batch.Done;
                        status["numberOfDocuments"] = _batch.Request.NumberOfDocuments;
                    }
                }
                WriteJson(res, 200, status);
            };
        }

        public static void RegisterServiceEvents(IService service)
        {
            // A batch is dropped on start as well as stop, so a batch still stored in these static
            // fields is never carried into a new run.
            service.OnStart += DropBatch;
            service.OnStop += DropBatch;
        }

        public static void UnRegisterServiceEvents(IService service)
        {
            service.OnStart -= DropBatch;
            service.OnStop -= DropBatch;
        }

        private static void Announce(string body, DevicePool dataProvider, IDataSelector dataSelector, global::WebSocketSharp.Net.HttpListenerResponse res)
        {
            Request request;
            try
            {
                // A body of JSON null deserializes to null and is turned into an error, so it gets
                // a 400 like any other malformed request.
                request = JsonConvert.DeserializeObject<Request>(body) ?? throw new ArgumentNullException(nameof(body));
                if (request.NumberOfDocuments < 1)
                    throw new ArgumentException("numberOfDocuments must be positive");
            }
            catch (Exception ex)
            {
                WriteJson(res, 400, new JObject { ["message"] = ex.Message });
                return;
            }

            DataSelectResult selected;
            try
            {
                // Blocks this handler thread until the dialog ends. The mode asks for a signature
                // entry and a PIN, and the document count is shown in the dialog.
                selected = dataSelector.Select(new IDataSelector.SelectParameters
                {
                    Mode = DataSelectorMode.DeviceSignatureEntryWithPin,
                    Source = dataProvider,
                    MultisignDocumentsCount = request.NumberOfDocuments
                }, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                selected = null;
            }
            // A dismissed dialog, or a result without a device or an entry, opens no batch.
            // Whatever was selected is disposed.
            if ((null == selected?.DeviceContext?.Value) || (null == selected?.Entry))
            {
                selected?.Dispose();
                WriteJson(res, 500, new JObject { ["message"] = "action.canceled" });
                return;
            }

            var batch = new Batch { Request = request, Selected = selected };
            lock (_batchLock)
            {
                // The batch is stored before progress is first reported, so a cancel that arrives
                // from App during that call flags this batch.
                _batch = batch;
            }
            // A false answer from App flags the batch at once, so the next document POST ends it.
            if (!dataSelector.UpdateMultisignProgress(0, request.NumberOfDocuments, batch.Cancel).GetAwaiter().GetResult())
            {
                batch.Cancel();
            }
            // Echoes the parsed request so the page can confirm how its documents will be read.
            WriteJson(res, 200, JObject.FromObject(request));
        }

        private static void SignDocument(Batch batch, string body, IDataSelector dataSelector, global::WebSocketSharp.Net.HttpListenerResponse res)
        {
            // A cancelled batch is ended at its next document, which is refused, and the selection
            // is released.
            if (batch.Cancelled)
            {
                EndBatch(batch, new OperationCanceledException("action.canceled"));
                WriteJson(res, 500, new JObject { ["message"] = "action.canceled" });
                return;
            }

            byte[] cmsData;
            try
            {
                // JSONEncoded means the body is a JSON string literal, and Base64 means the text
                // is base64. With both set, a JSON string holding base64 is decoded twice.
                string document = batch.Request.JSONEncoded ? JsonConvert.DeserializeObject<string>(body) : body;
                byte[] content = batch.Request.Base64 ? Convert.FromBase64String(document) : Encoding.UTF8.GetBytes(document);

                // The PIN was checked once in the dialog, and every document is signed with the
                // same selection.
                cmsData = CMSSign.SignContent(batch.Selected, content, new CMSSignParameters
                {
                    EncapsulateContent = batch.Request.EncapsulateContent,
                    AuthenticatedAttributes = CMSSignAttributeBuilder.BuildDefaultAuthenticatedAttributes(batch.Selected.Entry.CertificateDerEncoded)
                }, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // The error is recorded on the selection before it is disposed.
                EndBatch(batch, ex);
                // All done is how App learns that the batch is over: it closes its progress window.
                if (!batch.Cancelled)
                    dataSelector.UpdateMultisignProgress(batch.Request.NumberOfDocuments, batch.Request.NumberOfDocuments, batch.Cancel).GetAwaiter().GetResult();
                throw;
            }

            // For example, with five documents the fifth success brings Done to 5 and ends the
            // batch. After the second, App is told 2 of 5.
            batch.Done++;
            // A batch cancelled while its document was signed is not reported: App has already
            // closed its progress window, and a report would open a new one.
            bool running = !batch.Cancelled && dataSelector.UpdateMultisignProgress(batch.Done, batch.Request.NumberOfDocuments, batch.Cancel).GetAwaiter().GetResult();
            // The last document ends the batch normally even when App answered false to its
            // report.
            if (batch.Done == batch.Request.NumberOfDocuments)
            {
                EndBatch(batch, null);
            }
            else if (!running)
            {
                // An earlier document whose report was refused flags the batch, and the next POST
                // is then refused as cancelled.
                batch.Cancel();
            }

            // The answer goes last: a page that asks after its last document finds the batch over.
            res.StatusCode = (int)global::WebSocketSharp.Net.HttpStatusCode.OK;
            // The answer's format follows the request's flags: a JSON string of base64, plain
            // base64 text, or the raw CMS bytes.
            if (batch.Request.JSONEncoded)
            {
                res.ContentType = "application/json";
                res.WriteContent(Encoding.UTF8.GetBytes(JsonConvert.ToString(Convert.ToBase64String(cmsData))));
            }
            else if (batch.Request.Base64)
            {
                res.ContentType = "text/plain";
                res.WriteContent(Encoding.ASCII.GetBytes(Convert.ToBase64String(cmsData)));
            }
            else
            {
                res.ContentType = "application/octet-stream";
                res.WriteContent(cmsData);
            }
        }

        private static void EndBatch(Batch batch, Exception error)
        {
            // Only the stored batch is cleared. A late end of an older batch leaves a newer one in
            // place.
            lock (_batchLock)
            {
                if (_batch == batch)
                    _batch = null;
            }
            // A null error marks a batch that signed all its documents.
            batch.Selected.Error = error;
            batch.Selected.Dispose();
        }

        private static void DropBatch(object sender, EventArgs args)
        {
            Batch batch;
            lock (_batchLock)
            {
                batch = _batch;
            }
            // Called for both service start and stop, and always records "Service stopped" as the
            // reason.
            if (batch != null)
                EndBatch(batch, new OperationCanceledException("Service stopped"));
        }

        private static void WriteJson(global::WebSocketSharp.Net.HttpListenerResponse res, int statusCode, JToken reply)
        {
            res.StatusCode = statusCode;
            res.ContentType = "application/json";
            res.ContentEncoding = Encoding.UTF8;
            // Compact JSON, sent as UTF-8 to match the declared encoding.
            res.WriteContent(Encoding.UTF8.GetBytes(reply.ToString(Formatting.None)));
        }
    }
}
