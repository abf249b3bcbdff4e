/*
 * Creates WebSocketSharp HTTP GET handlers that answer from files read through args.TryReadFile.
 * One kind serves a single fixed file with a given MIME type and an optional in-memory cache. The
 * other maps the URL path to a file and sets the content type from its extension.
 */
namespace TalbeRa.ServiceCore.CS
{
    using System;
    using System.Text;
    using Common;
    using global::WebSocketSharp;
    using global::WebSocketSharp.Server;

    internal static class HttpGetHandlerFactory
    {
        /// <summary>
        /// The argument checks run once, when the handler is created, not on each request.
        /// </summary>
        public static EventHandler<HttpRequestEventArgs> NewSingleTextFileHandler(string fileName, bool cacheFileContents, Common.Logger logger, string mimeContentType = "application/javascript")
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException(nameof(fileName));

            if (string.IsNullOrEmpty(mimeContentType))
                throw new ArgumentNullException(nameof(mimeContentType));

            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            // Captured by the returned handler, so the cache and failure flag persist across
            // requests and are shared by concurrent ones; each request reads into its own buffer.
            bool cacheAttemptFailed = false;
            byte[] fileContents = null;

            return (sender, args) =>
            {
                logger.Debug("SingleTextFileHandler request: {0}: {1}", args?.Request?.LocalEndPoint.Port, args?.Request?.RawUrl);
                var res = args.Response;
                if (res != null)
                {
                    byte[] contents = fileContents;
                    // A read happens when caching is off, or when nothing is cached and no read
                    // has failed yet. With caching on, one failed read makes every later request
                    // answer 500 without trying again.
                    if (cacheFileContents == false || (contents == null && cacheAttemptFailed == false))
                    {
                        if (args.TryReadFile(fileName, out contents) == false)
                        {
                            logger.Error("SingleTextFileHandler failed to read file: {0}", fileName);
                            contents = null;
                            cacheAttemptFailed = true;
                        }
                        else if (cacheFileContents)
                        {
                            // Only a successful read fills the cache, and after that every request
                            // serves those same bytes.
                            fileContents = contents;
                        }
                    }

                    if (contents == null)
                    {
                        // Read failure answers 500 with no body.
                        res.StatusCode = (int)global::WebSocketSharp.Net.HttpStatusCode.InternalServerError;
                        return;
                    }

                    res.ContentType = mimeContentType;
                    res.ContentEncoding = Encoding.UTF8;
                    res.StatusCode = (int)global::WebSocketSharp.Net.HttpStatusCode.OK;
                    res.WriteContent(contents);
                }
            };
        }

        public static EventHandler<HttpRequestEventArgs> NewFolderHandler(Common.Logger logger)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            return (sender, args) =>
            {
                logger.Debug("FolderHandler request: {0}: {1}", args?.Request?.LocalEndPoint.Port, args?.Request?.RawUrl);

                var req = args.Request;
                var res = args.Response;

                // The path without the query string, so "?" parameters neither reach TryReadFile
                // nor the suffix checks below.
                var httpPath = req.Url.AbsolutePath;

                if (httpPath == "/")
                {
                    // A request for the root is served as index.html.
                    httpPath += "index.html";
                }

                byte[] contents = null;
                if (args.TryReadFile(httpPath, out contents) == false)
                {
                    logger.Error("FolderHandler failed to read file: {0}", httpPath);
                    contents = null;
                }

                if (contents == null)
                {
                    // Any unreadable path, including one that does not exist, answers 404.
                    res.StatusCode = (int)global::WebSocketSharp.Net.HttpStatusCode.NotFound;
                    return;
                }

                // Only .html and .js files get a content type and UTF-8 encoding here; other files
                // are written without either being set.
                if (httpPath.EndsWith(".html"))
                {
                    res.ContentType = "text/html";
                    res.ContentEncoding = Encoding.UTF8;
                }
                else if (httpPath.EndsWith(".js"))
                {
                    res.ContentType = "application/javascript";
                    res.ContentEncoding = Encoding.UTF8;
                }

                // No status code is set on success, so the response keeps its default.
                res.WriteContent(contents);
            };
        }
    }
}
