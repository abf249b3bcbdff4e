// Stand-in for the outside RFC 3161 timestamp service that TimeStampClient calls by default: an
// HTTP server on 127.0.0.1 whose own TSA key and certificate sign real tokens with BouncyCastle's
// timestamp generator. The tests point TimeStampClientParameters.ServiceUrlEnvironmentVariable at it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace GaltaVo.Tests.Stubs
{
    public class TimeStampServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly TimeStampResponseGenerator _generator;
        private long _serial;

        public Org.BouncyCastle.X509.X509Certificate Certificate { get; }

        public string Url { get; }

        public TimeStampServer()
        {
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair key = keyGenerator.GenerateKeyPair();

            // The TSA certificate is self-signed (issuer and subject are the same name) and valid
            // from a day back to 30 days ahead, whereas a public timestamp service's certificate
            // is issued by a CA.
            var certificateGenerator = new X509V3CertificateGenerator();
            certificateGenerator.SetSerialNumber(BigInteger.One);
            certificateGenerator.SetIssuerDN(new X509Name("CN=Test TSA"));
            certificateGenerator.SetSubjectDN(new X509Name("CN=Test TSA"));
            certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificateGenerator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            certificateGenerator.SetPublicKey(key.Public);
            certificateGenerator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            Certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private));

            // Every token carries this one fixed policy id, whatever policy the request asks for.
            var tokenGenerator = new TimeStampTokenGenerator(key.Private, Certificate, TspAlgorithms.Sha256, "1.2.398.3.3.2.6.2");
            tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { Certificate }));
            _generator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (var body = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(body);
                    var request = new TimeStampRequest(body.ToArray());
                    // Serial numbers come from a per-instance counter starting at 1, so they
                    // repeat across server instances.
                    var response = _generator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref _serial)), DateTime.UtcNow).GetEncoded();
                    context.Response.ContentType = "application/timestamp-reply";
                    context.Response.OutputStream.Write(response, 0, response.Length);
                    context.Response.Close();
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
