/*
 * Decompresses gzip certificate bytes in memory and hands the result to the base DER or PEM
 * parser.
 */
using System;
using System.IO;
using System.IO.Compression;
using Org.BouncyCastle.X509.Store;
using TalbeRa.Common;

namespace TalbeRa.Common
{
    internal class CertificateParserZipped : CertificateParser
    {
        public override Org.BouncyCastle.X509.X509Certificate Parse(byte[] certificateBody)
        {
            if (certificateBody == null || certificateBody.Length < 1)
                throw new ArgumentNullException(nameof(certificateBody));

            using (var inputMemoryStream = new MemoryStream(certificateBody))
            using (var zipStream = new GZipStream(inputMemoryStream, CompressionMode.Decompress))
            using (var outputMemoryStream = new MemoryStream())
            {
                zipStream.CopyTo(outputMemoryStream);
                // The base Parse repeats the null-or-empty check on the decompressed bytes, so a
                // gzip stream that inflates to nothing also throws ArgumentNullException.
                return base.Parse(outputMemoryStream.ToArray());
            }
        }
    }
}
