/*
 * Holds the listening settings each service uses: address, port, URL path, an optional key pair
 * and a disabled flag. The constructors require a non-null address and a non-negative port, and
 * the port-only constructor binds to loopback.
 */
using System;
using System.Net;

namespace TalbeRa.ServiceCore
{
    internal class ServiceOptions
    {
        #region constants
        public static readonly IPAddress DEFAULT_IPADDRESS = IPAddress.Loopback;
        public const string DEFAULT_PATH = "/";
        #endregion

        #region members
        private IPAddress _ipAddress = DEFAULT_IPADDRESS;
        #endregion

        #region properties
        public bool Disabled { get; set; }
        public IPAddress Address
        {
            get { return _ipAddress; }
            set
            {
                if (value != _ipAddress)
                    _ipAddress = value;
            }
        }
        public int Port { get; set; }
        public string Path { get; set; } = DEFAULT_PATH;
        /// <summary>
        /// Left null unless set; ServicePool sets it only for its secure service variants.
        /// </summary>
        public Pkcs12KeyPair SslKeyPair { get; set; }
        #endregion

        #region ctor
        public ServiceOptions(IPAddress address, int port)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));

            // Zero passes this check; only a negative port, such as -1, throws.
            if (port < 0)
                throw new ArgumentException(nameof(port));
            Port = port;
        }
        public ServiceOptions(int port) : this(DEFAULT_IPADDRESS, port)
        {
        }
        #endregion
    }
}
