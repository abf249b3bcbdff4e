/*
 * Abstract base for a key device reached through a reader. Subclasses supply entry listing, key
 * generation, certificate import, PIN checks and signing. The base class supplies identity, a
 * per-device AsyncLock, digest selection and hashing. GetDigester turns a signature algorithm into
 * a digest OID and a BouncyCastle digester, and DigestData hashes content with that digester.
 * Disposing the device disposes its lock, which cancels any waits on it.
 */
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using System.Threading;

namespace TalbeRa.Common
{
    internal abstract class Device : IDisposable
    {
        #region Fields

        protected readonly CertificateParser _certificateParser;
        protected readonly DeviceEntryCache _cache;

        private bool _disposedValue;

        #endregion

        #region Properties

        public string ReaderName { get; }
        public string Id { get; protected set; }
        public AsyncLock Lock { get; }

        #endregion

        /// <summary>
        /// The base GetLoginAttemptsLeft returns this value when the count is not known.
        /// </summary>
        public const int LOGIN_ATTEMPTS_COUNT_UNKNOWN = -1;

        #region Constructions

        public Device(string id, string readerName, CertificateParser certificateParser, DeviceEntryCache cache)
        {
            // A null or empty id is replaced by a generated one, and a null or empty reader name
            // falls back to that id.
            this.Id = string.IsNullOrEmpty(id) ? Utils.GenerateUniqueIdentifier() : id;
            this.ReaderName = string.IsNullOrEmpty(readerName) ? this.Id : readerName;

            // A null parser is replaced with CertificateParserZipped; the cache is kept as given,
            // including null.
            this._certificateParser = certificateParser ?? new CertificateParserZipped();
            this._cache = cache;
            this.Lock = new AsyncLock();
        }

        #endregion

        #region Public Methods

        public virtual Task<int> GetLoginAttemptsLeft(CancellationToken cancellationToken)
        {
            return Task.FromResult(LOGIN_ATTEMPTS_COUNT_UNKNOWN);
        }

        public abstract Task<DeviceEntry> GenerateEntry(string pinCodeUTF8, AlgorithmIdentifier signatureAlgorithm, int keyLength, CancellationToken cancellationToken);

        public abstract Task<bool> ImportCertificate(string pinCodeUTF8, AlgorithmIdentifier signatureAlgorithm, byte[] publicKeyDeviceEncoded, byte[] certificateDeviceEncoded, CancellationToken cancellationToken);

        public abstract Task<IList<DeviceEntry>> ListEntries(IncludeDeviceEntryDelegate includeFilter, CancellationToken cancellationToken);

        public abstract Task<DeviceEntry> GetEntryById(string entryId, byte[] certificateDeviceBody, CancellationToken cancellationToken);

        public abstract Task<bool> VerifyPIN(string pinCodeUTF8, CancellationToken cancellationToken);

        public abstract Task<byte[]> SignDigest(string pinCodeUTF8, DeviceEntry key, byte[] digest, CancellationToken cancellationToken);

        public virtual DigestParameters GetDigester(AlgorithmIdentifier signatureAlgorithm)
        {
            if (signatureAlgorithm == null)
                throw new ArgumentNullException(nameof(signatureAlgorithm));
            if (signatureAlgorithm.Algorithm == null)
                throw new ArgumentNullException(nameof(signatureAlgorithm.Algorithm));

            AlgorithmIdentifier digestAlgorithm = null;
            IDigest digester = null;
            // Only three signature OIDs are handled, and any other OID throws ArgumentException.
            // For example, 1.2.840.113549.1.1.11 (sha256WithRSAEncryption) yields the SHA-256 OID
            // 2.16.840.1.101.3.4.2.1 and a Sha256Digest. The other two cases pair BouncyCastle
            // GOST 34.11 digesters with their digest OIDs, and the first of them uses the D-TEST
            // S-box.
            switch (signatureAlgorithm.Algorithm.Id)
            {
                case "1.2.398.3.10.1.1.1.2":
                    digestAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier("1.2.398.3.10.1.3.1"), DerNull.Instance);
                    digester = new Gost3411Digest(Org.BouncyCastle.Crypto.Engines.Gost28147Engine.GetSBox("D-TEST"));
                    break;
                case "1.2.398.3.10.1.1.2.3.2":
                    digestAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier("1.2.398.3.10.1.3.3"), DerNull.Instance);
                    digester = new Gost3411_2012_512Digest();
                    break;
                case "1.2.840.113549.1.1.11":
                    digestAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier("2.16.840.1.101.3.4.2.1"), DerNull.Instance);
                    digester = new Sha256Digest();
                    break;
                default:
                    throw new ArgumentException("Not supported signature OID: " + signatureAlgorithm.Algorithm.Id);
            }

            // A new digester is created on each call, so each DigestParameters carries its own
            // digest state.
            return new DigestParameters(digestAlgorithm, digester);
        }

        public virtual Task<byte[]> DigestData(byte[] content, DigestParameters digestParameters, CancellationToken cancellationToken)
        {
            // The work runs on the thread pool; a token that is already cancelled stops it before
            // it starts.
            return Task.Run(() =>
            {
                // Reset clears any earlier partial input so the hash covers only this content, and
                // null content is hashed as empty input. The buffer size comes from the digester,
                // for example 32 bytes for SHA-256.
                digestParameters.Digester.Reset();
                byte[] hash = new byte[digestParameters.Digester.GetDigestSize()];
                if (content != null)
                {
                    digestParameters.Digester.BlockUpdate(content, 0, content.Length);
                }
                // Cancellation is checked after the data is fed and again after finishing; a
                // cancel in between throws OperationCanceledException instead of returning the
                // hash.
                cancellationToken.ThrowIfCancellationRequested();
                digestParameters.Digester.DoFinal(hash, 0);
                cancellationToken.ThrowIfCancellationRequested();
                return hash;
            }, cancellationToken);
        }

        public virtual string ToJson()
        {
            // Compact JSON with only Id and ReaderName; ToString returns the same text.
            var json = new JObject
            {
                ["Id"] = this.Id,
                ["ReaderName"] = this.ReaderName
            };

            return json.ToString(Newtonsoft.Json.Formatting.None);
        }

        public override string ToString()
        {
            return this.ToJson();
        }

        #endregion

        #region IDisposable Methods

        public delegate bool IncludeDeviceEntryDelegate(DeviceEntry item);

        protected static readonly Logger _logger = LogManager.GetLog();


        /// <summary>
        /// Disposing the lock cancels waits on it and disposes its semaphore. Any exception is
        /// swallowed and the device is still marked disposed, so a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                try
                {
                    if (disposing)
                    {
                        if (this.Lock != null)
                        {
                            this.Lock.Dispose();
                        }
                    }
                }
                catch
                {
                    // nothing to do
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
