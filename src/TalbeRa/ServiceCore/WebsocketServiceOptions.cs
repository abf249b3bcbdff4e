/*
 * Extends the base listening settings with a required WebSocket message handler, fixed after
 * construction, and an optional data provider and selector that default to null; the port-only
 * constructor binds to loopback.
 */
using System;
using System.Net;
using TalbeRa.Common;

namespace TalbeRa.ServiceCore
{
    internal class WebsocketServiceOptions : ServiceOptions
    {
        public DevicePool DataProvider { get; set; } = null;
        public IDataSelector DataSelector { get; set; } = null;
        public IWebsocketMessageHandler Handler { get; private set; } = null;
        public WebsocketServiceOptions(IPAddress address, int port, IWebsocketMessageHandler handler)
            : base(address, port)
        {
            Handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }
        public WebsocketServiceOptions(int port, IWebsocketMessageHandler handler)
            : this(DEFAULT_IPADDRESS, port, handler)
         {
        }
    }
}
