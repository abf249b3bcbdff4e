/*
 * Describes content services: an HTTP or websocket transport, a flags set of API groups, string
 * service ids, a contract for a startable and stoppable service, and a configurer with one method
 * per transport.
 */
using Newtonsoft.Json;
using System;

namespace TalbeRa.ServiceCore
{
    internal enum ContentServiceType
    {
        HTTP, WEBSOCKET
    }
    /// <summary>
    /// Byte-sized flags: groups combine by OR. For example, SIGEX | CryptoSocket is 0x05, while
    /// Empty (0) means no group. JSON goes through ContentServiceGroupsJsonConverter.
    /// </summary>
    [Flags, JsonConverter(typeof(ContentServiceGroupsJsonConverter))]
    public enum ContentServiceGroups : byte
    {
        Empty = 0,
        SIGEX = 0x01,
        NCALayer = 0x02,
        CryptoSocket = 0x04
    }
    internal static class ContentServiceIds
    {
        /// <summary>
        /// Plain string ids; both CryptoSocket transports also have a Secure variant.
        /// </summary>
        public const string WebSocketNCA = "NCA";
        public const string WebSocketCryptoSocket = "CryptoSocket";
        public const string WebSocketCryptoSocketSecure = "CryptoSocketSecure";
        public const string HttpSigex = "HttpSigex";
        public const string HttpNCA = "HttpNCA";
        public const string HttpCryptoSocket = "HttpCryptoSocket";
        public const string HttpCryptoSocketSecure = "HttpCryptoSocketSecure";
    }

    internal interface IService
    {
        string Id { get; }
        ContentServiceGroups API { get; }
        ContentServiceType ServiceType { get; }
        ServiceOptions Options { get; }

        /// <summary>
        /// Start and Stop return tasks that callers can await, and each has a matching event.
        /// </summary>
        System.Threading.Tasks.Task Start();
        event EventHandler OnStart;

        System.Threading.Tasks.Task Stop();
        event EventHandler OnStop;
    }

    internal interface IServiceConfigurer
    {
        void ConfigureHttpService(HttpService svc);
        void ConfigureWebsocketService(WebsocketService svc);
    }
}
