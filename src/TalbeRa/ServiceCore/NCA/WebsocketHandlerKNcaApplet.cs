using TalbeRa.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalbeRa.ServiceCore.NCA
{
    /// <summary>
    /// The "kz.gov.pki.knca.applet.Applet" module, also the target of requests that name neither
    /// module nor class. It offers no method: every call gets the not-supported answer in the
    /// applet form {"errorCode":...,"result":...}.
    /// </summary>
    static class WebsocketHandlerKNcaApplet
    {
        public const string MODULE_NAME = "kz.gov.pki.knca.applet.Applet";

        public static async Task<string> HandleRequest(Request request, DevicePool dataProvider, IDataSelector dataSelector, CancellationToken cancellationToken)
        {
            _logger.Debug($"HandleRequest: {Thread.CurrentThread.ManagedThreadId}");

            cancellationToken.ThrowIfCancellationRequested();
            _logger.Warn($"Not supported method: {request?.Method}");
            string rv = await WebsocketHandlerUtils.KNcaAppletEncodeResponse(new JValue("Method is not supported"), "500");
            _logger.Debug($"Request processing response: {rv}");
            return rv;
        }

        private static readonly Logger _logger = LogManager.GetLog();
    }
}
