using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using System;

namespace TalbeRa.Common
{
	/// <summary>
	/// Digest algorithm identifier along with its digest operator
	/// </summary>
    internal class DigestParameters
    {
		/// <summary>
		/// Algorithm Identifier
		/// </summary>
        public AlgorithmIdentifier Algorithm { get; }
		/// <summary>
		/// Digest operator
		/// </summary>
		public IDigest Digester { get; }
		/// <summary>
		/// Constructor 
		/// </summary>
		/// <exception cref="ArgumentNullException"></exception>
        public DigestParameters(AlgorithmIdentifier algorithm, IDigest digester)
        {
            // Both parts are required, and the digester's state is shared with whoever holds this
            // object.
            Algorithm = algorithm ?? throw new ArgumentNullException(nameof(algorithm));
            Digester = digester ?? throw new ArgumentNullException(nameof(digester));
        }
    }
}
