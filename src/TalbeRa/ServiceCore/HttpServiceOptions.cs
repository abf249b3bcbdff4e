/*
 * Holds the settings for the HTTP listener on top of the address and port that ServiceOptions
 * keeps. These are the GET, POST and OPTIONS request handlers and the directory that static
 * content is served from. Each constructor demands a different set of handlers and throws
 * ArgumentNullException for a missing one. Handlers a constructor does not take stay null. The
 * content directory falls back to WebContent under the process working directory.
 */
using System;
using System.IO;
using System.Net;
using TalbeRa.Common;
using WebSocketSharp;
using WebSocketSharp.Net;
using WebSocketSharp.Server;
using NLog;


namespace TalbeRa.ServiceCore
{
    /// <summary>
    /// HttpService процесс создаётся единоразово 
    /// при запуске сервера EvrivexService
    /// </summary>
    internal class HttpServiceOptions : ServiceOptions
    {
        public const string CONTENT_DIRECTORY = "WebContent";

        /// <summary>
        /// The default root path is cached here on its first read. A later change of the working
        /// directory does not alter it.
        /// </summary>
        private static string _defaultDocumentRootPath = String.Empty;

        /// <summary>
        /// Текущий каталог .exe файла / Content
        /// </summary>
        public static string DEFAULT_DOCUMENT_ROOT_PATH
        {
            get
            {
                // An empty cache means the path has not been built yet. For example, a working
                // directory of /srv/app gives /srv/app/WebContent.
                if (String.IsNullOrEmpty(_defaultDocumentRootPath))
                {
                    _defaultDocumentRootPath = Directory.GetCurrentDirectory()
                        + "/" + CONTENT_DIRECTORY;
                }
                return _defaultDocumentRootPath;
            }
        }

        public string DocumentRootPath { get; }

        public EventHandler<HttpRequestEventArgs> HttpGetHandler { get; }

        public EventHandler<HttpRequestEventArgs> HttpPostHandler { get; }

        public EventHandler<HttpRequestEventArgs> HttpOptionsHandler { get; }

        public HttpServiceOptions(IPAddress address, int port, EventHandler<HttpRequestEventArgs> httpGetHandler, string documentRootPath)
            : base(address, port)
        {
            HttpGetHandler = httpGetHandler ?? throw new ArgumentNullException("httpGetHandler");

            // Null or empty means the default root path is used.
            if (String.IsNullOrEmpty(documentRootPath))
            {
                DocumentRootPath = DEFAULT_DOCUMENT_ROOT_PATH;
            }
            else
            {
                DocumentRootPath = documentRootPath;
            }
        }


        /// <summary>
        /// Binds to the base class's DEFAULT_IPADDRESS and otherwise behaves like the
        /// address-taking GET constructor.
        /// </summary>
        public HttpServiceOptions(int port, EventHandler<HttpRequestEventArgs> httpGetHandler, string documentRootPath)
            : this(DEFAULT_IPADDRESS, port, httpGetHandler, documentRootPath)
        {
        }


        /// <summary>
        /// This POST and OPTIONS variant leaves HttpGetHandler null and always uses the default
        /// document root.
        /// </summary>
        public HttpServiceOptions(IPAddress address, int port, EventHandler<HttpRequestEventArgs> httpPostHandler, EventHandler<HttpRequestEventArgs> httpOptionsHandler)
            : base(address, port)
        {
            HttpPostHandler = httpPostHandler ?? throw new ArgumentNullException("httpPostHandler");
            HttpOptionsHandler = httpOptionsHandler ?? throw new ArgumentNullException("httpOptionsHandler");
            DocumentRootPath = DEFAULT_DOCUMENT_ROOT_PATH;
        }


        public HttpServiceOptions(IPAddress address, int port,
                EventHandler<HttpRequestEventArgs> httpGetHandler,
                EventHandler<HttpRequestEventArgs> httpPostHandler,
                EventHandler<HttpRequestEventArgs> httpOptionsHandler)
            : base(address, port)
        {
            HttpGetHandler = httpGetHandler ?? throw new ArgumentNullException("httpGetHandler");
            HttpPostHandler = httpPostHandler ?? throw new ArgumentNullException("httpPostHandler");
            HttpOptionsHandler = httpOptionsHandler ?? throw new ArgumentNullException("httpOptionsHandler");
            DocumentRootPath = DEFAULT_DOCUMENT_ROOT_PATH;
        }

    }
}
