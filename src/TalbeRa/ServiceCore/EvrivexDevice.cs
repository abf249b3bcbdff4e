/*
 * Wraps a PC/SC smart-card token as a Device, doing its token work on the thread pool while
 * holding the inherited Lock. Keys sit in numbered KSF slots listed by a UcgoMap file on the
 * token. GenerateEntry makes a key pair in the next free slot and records it in the map.
 * ImportCertificate writes a certificate file beside the map entry whose public key matches, and
 * ListEntries and GetEntryById rebuild entries from map, key slot and certificate file through the
 * shared cache. Operations that need the user role log out, log in with the UTF-8 PIN, and log out
 * again in a finally block.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalbeRa.Common;
using SolriLor;
using SolriLor.NCA;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;

namespace TalbeRa.ServiceCore
{
    /// <summary>
    /// Owns one open token handle for its whole lifetime and releases it in Dispose.
    /// </summary>
    class EvrivexDevice : Device
    { 
        /// <summary>
        /// Builds a device for the named reader only when the token answers as a Evrivex. The
        /// device's Id is the hex string of the token's device ID. If any step fails, the token
        /// handle is disposed here, because the caller never receives it, and the original
        /// exception is rethrown.
        /// </summary>
        public static Device Factory(string readerName, IPCSC pcsc, CertificateParser certificateParser, DeviceEntryCache cache)
        {
            var evrivex = new Evrivex(readerName, pcsc);
            if (evrivex == null)
            {
                throw new Exception("Evrivex constructor failed: null");
            }
            try
            {
                // Probing the card first lets a different token fail before any ID read, and the
                // catch below still disposes the handle.
                if (!evrivex.IsEvrivex())
                {
                    throw new Exception("Not Evrivex device");
                }
                // DeviceID is only filled in by this read, so it must run before the Id string is
                // built from it.
                evrivex.ReadDeviceID();
                var device = new EvrivexDevice(
                    Utils.BufferToHexString(evrivex.DeviceID.ToByteArray()),
                    readerName,
                    certificateParser,
                    cache,
                    evrivex);
                if (device == null)
                {
                    throw new Exception("EvrivexDevice constructor failed: null");
                }
                return device;
            }
            catch
            {
                // A failing Dispose is only logged, so it cannot hide the exception that caused
                // the cleanup.
                try
                {
                    evrivex.Dispose();
                }
                catch (Exception disposeException)
                {
                   _logger.Error($"Evrivex Dispose() failed: {disposeException}");
                }
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Shared by every operation and only touched while Lock is held, except in Factory and
        /// Dispose.
        /// </summary>
        protected readonly Evrivex _evrivex;

        public EvrivexDevice(string id, string readerName, CertificateParser certificateParser, DeviceEntryCache cache, Evrivex evrivex)
            :base(id, readerName, certificateParser, cache)
        {
            _evrivex = evrivex ?? throw new ArgumentNullException(nameof(evrivex));
        }

        /// <summary>
        /// Asks the token for the user role's remaining PIN tries without logging in.
        /// </summary>
        public override Task<int> GetLoginAttemptsLeft(CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                using (await Lock.AcquireLockAsync(cancellationToken))
                {
                    return _evrivex.CheckLoginAttemptsLeftCount(Role.User);
                }
            }, cancellationToken);
        }

        public override Task<DeviceEntry> GenerateEntry(
            string pinCodeUTF8,
            AlgorithmIdentifier signatureAlgorithm,
            int keyLength,
            CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                using (await Lock.AcquireLockAsync(cancellationToken))
                {
                    // The map and key slots are about to change, so cached entries could go stale.
                    _cache?.TryClear();
                    // Slot numbering starts at 1 and takes one more than the highest slot in the
                    // map. For example, slots 1 and 3 give 4. If a used slot is 255, the byte cast
                    // wraps the result to 0.
                    byte nextKsfId = 0x01;
                    IMap map = ReadMapFileLocked(cancellationToken);
                    if (map != null)
                    {
                        var entries = map.GetEntries();
                        if (entries != null)
                        {
                            foreach (var entry in entries)
                            {
                                var usedKsfId = map.GetKsfID(entry);
                                if (nextKsfId <= usedKsfId)
                                {
                                    nextKsfId = (byte)(usedKsfId + 1);
                                }
                            }
                        }
                    }
                    else
                    {
                        // An unreadable or absent map is replaced by an empty one, which the Write
                        // below then stores.
                        map = new UcgoMap();
                    }

                    try
                    {
                        // Clears any session left open by earlier work; a failure here is ignored
                        // because no session may exist.
                        _evrivex.Logout();
                    }
                    catch { }

                    if (!_evrivex.Login(Role.User, new ByteVector(System.Text.Encoding.UTF8.GetBytes(pinCodeUTF8))))
                    {
                        throw new Exception("EVRIVEX login failed");
                    }
                    byte[] publicKeyRepresentation = null;
                    try
                    {
                        // The public key is re-encoded exactly as ImportCertificate encodes it, so
                        // the two byte arrays can later be compared directly.
                        switch (signatureAlgorithm.Algorithm.Id)
                        {
                            case "1.2.398.3.10.1.1.1.2":
                                _evrivex.GenerateGOST34310KeyPair(
                                    nextKsfId,
                                    KSFFlag.ASYM_SIGN, KSFOption.GOST34310_A,
                                    Role.User);
                                var gostPublicKey = new KSF_GOST34310_PUB(
                                        _evrivex.SelectKSF(KSFType.GOST34310_PUB, nextKsfId),
                                        _evrivex).ReadKSFData();
                                // A 65-byte key is trimmed by CutVectorHead, and the rest is
                                // wrapped as a DER OCTET STRING. For example, 64 bytes become 04
                                // 40 followed by the 64 key bytes, 66 bytes in all.
                                if (gostPublicKey.Size() == 65)
                                {
                                    gostPublicKey.CutVectorHead();
                                }
                                var derOctetStringGost = new DerOctetString(gostPublicKey.ToByteArray());
                                publicKeyRepresentation = derOctetStringGost.GetDerEncoded();
                                break;
                            case "1.2.398.3.10.1.1.2.3.2":
                                _evrivex.GenerateGOST3410y12KeyPair(
                                    nextKsfId,
                                    KSFFlag.ASYM_SIGN, KSFOption.GOST34310_A,
                                    Role.User);
                                var gost2012PublicKey = new KSF_GOST3410y12_PUB(
                                        _evrivex.SelectKSF(KSFType.GOST3410y12_PUB, nextKsfId),
                                        _evrivex).ReadKSFData();
                                // Same treatment as above for this key type, with a 129-byte form
                                // trimmed before wrapping.
                                if (gost2012PublicKey.Size() == 129)
                                {
                                    gost2012PublicKey.CutVectorHead();
                                }
                                var derOctetStringGost2012 = new DerOctetString(gost2012PublicKey.ToByteArray());
                                publicKeyRepresentation = derOctetStringGost2012.GetDerEncoded();
                                break;
                            case "1.2.840.113549.1.1.11":
                                _evrivex.GenerateRSAKeyPair(
                                    nextKsfId,
                                    KeySize.S2048,
                                    KSFFlag.ASYM_SIGN, KSFOption.RSA_RABINTESTS0,
                                    Role.User);
                                var rsaPublicKey = new KSF_RSA_PUB(
                                    _evrivex.SelectKSF(KSFType.RSA_PUB, nextKsfId),
                                    _evrivex).ReadKSFData();
                                // Trailing zero bytes are stripped, then three more bytes are
                                // dropped. A zero is appended and the vector reversed, so the
                                // first byte is 0x00. For example, [m0..mn, a, b, c, 0, 0] becomes
                                // [0, mn..m0].
                                while(rsaPublicKey.Back() == 0)
                                {
                                    rsaPublicKey.PopBack();
                                }
                                rsaPublicKey.PopBack();
                                rsaPublicKey.PopBack();
                                rsaPublicKey.PopBack();

                                rsaPublicKey.PushBack(0);
                                rsaPublicKey.Reverse();
                                // BouncyCastle reads the bytes as signed big-endian, so the
                                // leading zero keeps the modulus positive. The exponent is fixed
                                // at 65537 (hex 010001) rather than read from the token.
                                var rsaPublicKeyStruct = new RsaPublicKeyStructure(new BigInteger(rsaPublicKey.ToByteArray()), new BigInteger("010001", 16));
                                publicKeyRepresentation = rsaPublicKeyStruct.GetDerEncoded();
                                break;
                            default:
                                throw new ArgumentException("Not supported signature OID: " + signatureAlgorithm.Algorithm.Id);
                        }

                        // The entry name is the single character whose ASCII code is the slot
                        // number. For example, slot 0x41 gives "A".
                        var nextEntry = System.Text.Encoding.ASCII.GetString(new byte[] { nextKsfId });
                        map.AddEntry(nextEntry, nextKsfId);
                        map.Write(_evrivex);

                        // The entry is returned with the key only and no certificate. A
                        // certificate is attached later by ImportCertificate.
                        return (DeviceEntry)new EvrivexDeviceEntry(nextEntry, nextKsfId, publicKeyRepresentation, signatureAlgorithm.Algorithm.Id);
                    }
                    finally
                    {
                        // Runs on success and on failure alike, so no logged-in session outlives
                        // this call.
                        _evrivex.Logout();
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Stores the certificate beside the first map entry that has no certificate file yet and
        /// whose on-token public key equals publicKeyFromCertificate. The key must be encoded
        /// exactly as GenerateEntry encodes it. Returns true on the first write. Returns false if
        /// no entry matches or the map cannot be read; a failure on the matching entry, such as a
        /// wrong PIN, is thrown.
        /// </summary>
        public override Task<bool> ImportCertificate(
            string pinCodeUTF8,
            AlgorithmIdentifier signatureAlgorithm,
            byte[] publicKeyFromCertificate,
            byte[] certificateDeviceEncoded,
            CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                using (await Lock.AcquireLockAsync(cancellationToken))
                {
                    _cache?.TryClear();
                    var mapFile = ReadMapFileLocked(cancellationToken);
                    if (mapFile != null)
                    {
                        var entries = mapFile.GetEntries();
                        if(entries == null)
                        {
                            return false;
                        }
                        foreach (var entry in entries)
                        {
                            // Cancellation is checked between each token round trip, so a long
                            // scan over many entries can stop early.
                            cancellationToken.ThrowIfCancellationRequested();
                            bool matched = false;
                            try
                            {
                                var certificateFileName = mapFile.GetCertificateFileName(entry);
                                if(certificateFileName == null || certificateFileName.IsEmpty())
                                {
                                    throw new Exception("Failed to get certificate filename");
                                }

                                cancellationToken.ThrowIfCancellationRequested();
                                // Only entries with no certificate file yet are candidates, which
                                // gives each generated key one certificate at most.
                                var existingCertificateFile = _evrivex.SelectFileIfExists(certificateFileName);
                                cancellationToken.ThrowIfCancellationRequested();
                                if (existingCertificateFile != null)
                                {
                                    // An existing certificate is never overwritten
                                    continue;
                                }

                                // The slot is read with the algorithm passed by the caller, not
                                // the entry's own, so a slot of another type fails and is logged
                                // as a non-match.
                                var ksfId = mapFile.GetKsfID(entry);
                                byte[] publicKey = null;
                                switch (signatureAlgorithm.Algorithm.Id)
                                {
                                    case "1.2.398.3.10.1.1.1.2":
                                        var gostPublicKey = new KSF_GOST34310_PUB(
                                            _evrivex.SelectKSF(KSFType.GOST34310_PUB, ksfId),
                                            _evrivex).ReadKSFData();
                                        if(gostPublicKey.Size() == 65)
                                        {
                                            gostPublicKey.CutVectorHead();
                                        }
                                        var derOctetStringGost = new DerOctetString(gostPublicKey.ToByteArray());
                                        publicKey = derOctetStringGost.GetDerEncoded();
                                        break;
                                    case "1.2.398.3.10.1.1.2.3.2":
                                        var gost2012PublicKey = new KSF_GOST3410y12_PUB(
                                            _evrivex.SelectKSF(KSFType.GOST3410y12_PUB, ksfId),
                                            _evrivex).ReadKSFData();
                                        if (gost2012PublicKey.Size() == 129)
                                        {
                                            gost2012PublicKey.CutVectorHead();
                                        }
                                        var derOctetStringGost2012 = new DerOctetString(gost2012PublicKey.ToByteArray());
                                        publicKey = derOctetStringGost2012.GetDerEncoded();
                                        break;
                                    case "1.2.840.113549.1.1.11":
                                        var rsaPublicKey = new KSF_RSA_PUB(
                                            _evrivex.SelectKSF(KSFType.RSA_PUB, ksfId),
                                            _evrivex).ReadKSFData();
                                        while (rsaPublicKey.Back() == 0)
                                        {
                                            rsaPublicKey.PopBack();
                                        }
                                        rsaPublicKey.PopBack();
                                        rsaPublicKey.PopBack();
                                        rsaPublicKey.PopBack();

                                        rsaPublicKey.PushBack(0);
                                        rsaPublicKey.Reverse();
                                        var rsaPublicKeyStruct = new RsaPublicKeyStructure(new BigInteger(rsaPublicKey.ToByteArray()), new BigInteger("010001", 16));
                                        publicKey = rsaPublicKeyStruct.GetDerEncoded();
                                        break;
                                    default:
                                        throw new ArgumentException("Not supported signature OID: " + signatureAlgorithm.Algorithm.Id);
                                }
                                cancellationToken.ThrowIfCancellationRequested();
                                // No PIN is needed up to here. Login happens only for the entry
                                // whose key matches.
                                if (!publicKey.SequenceEqual(publicKeyFromCertificate))
                                {
                                    continue;
                                }
                                // From here on, errors are not swallowed by the filtered catch
                                // below. A wrong PIN or a failed write reaches the caller instead
                                // of moving on to another entry.
                                matched = true;

                                cancellationToken.ThrowIfCancellationRequested();
                                try
                                {
                                    _evrivex.Logout();
                                }
                                catch { }
                                if (!_evrivex.Login(Role.User, new ByteVector(System.Text.Encoding.UTF8.GetBytes(pinCodeUTF8))))
                                {
                                    throw new Exception("EVRIVEX login failed");
                                }
                                try
                                {
                                    // The certificate can be read without login, but only the user
                                    // role can update or delete it. The file is sized to the exact
                                    // encoded length before writing.
                                    var certificateFtp = new File();
                                    certificateFtp.SetFullName(certificateFileName);
                                    certificateFtp.SetSize(certificateDeviceEncoded.Length);
                                    certificateFtp.SetAccessRequirementRead(Role.Anonymous);
                                    certificateFtp.SetAccessRequirementUpdate(Role.User);
                                    certificateFtp.SetAccessRequirementDelete(Role.User);
                                    var createdCertificateFile = _evrivex.CreateFile(certificateFtp);
                                    createdCertificateFile.WriteData(new ByteVector(certificateDeviceEncoded));

                                    return true;
                                }
                                finally
                                {
                                    _evrivex.Logout();
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex) when (!matched)
                            {
                                _logger.Error("Failed to import certificate: {0}, {1}", ex.Message, ex.StackTrace);
                            }
                        }
                    }
                    return false;
                } 
            }, cancellationToken);
        }

        /// <summary>
        /// Builds the entry list on every call from the map, the cache and the token. A null filter
        /// keeps all entries, and an unreadable map gives an empty list.
        /// </summary>
        public override Task<IList<DeviceEntry>> ListEntries(IncludeDeviceEntryDelegate includeFilter, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                using (await Lock.AcquireLockAsync(cancellationToken))
                {
                    var deviceEntriesList = new List<DeviceEntry>();
                    var mapFile = ReadMapFileLocked(cancellationToken);
                    if (mapFile != null)
                    {
                        var entries = mapFile.GetEntries();
                        if (entries != null)
                        {
                            foreach (var entry in entries)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                try
                                {
                                    // Passing null makes the certificate come from the token file
                                    // or the cache.
                                    var deviceEntry = ReadDeviceEntryLocked(mapFile, entry, null, cancellationToken);
                                    if (deviceEntry == null)
                                    {
                                        throw new Exception("Failed to ReadDeviceEntry()");
                                    }
                                    if (includeFilter == null || includeFilter.Invoke(deviceEntry))
                                    {
                                        deviceEntriesList.Add(deviceEntry);
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error("Failed to read device entry: {0}, {1}", ex.Message, ex.StackTrace);
                                }
                            }
                        }
                    }
                    return (IList<DeviceEntry>)deviceEntriesList;
                }
            }, cancellationToken);
        }

        public override Task<DeviceEntry> GetEntryById(string entryId, byte[] certificateDeviceBody, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                using (await Lock.AcquireLockAsync(cancellationToken))
                {
                    DeviceEntry deviceEntry = null;
                    var mapFile = ReadMapFileLocked(cancellationToken);
                    if (mapFile != null)
                    {
                        var entries = mapFile.GetEntries();
                        // Takes the first map key that DeviceEntry.IdEquals accepts. With no map,
                        // no entries or no match, the method returns null.
                        var entryIdKey = entries?.Where(item => DeviceEntry.IdEquals(entryId, item)).FirstOrDefault();
                        if (!string.IsNullOrEmpty(entryIdKey))
                        {
                            try
                            {
                                // A supplied certificate body is used in place of reading the
                                // token file, but only when the cache has no entry yet.
                                deviceEntry = ReadDeviceEntryLocked(mapFile, entryIdKey, certificateDeviceBody, cancellationToken);
                                if (deviceEntry == null)
                                {
                                    throw new Exception("Failed to ReadDeviceEntry()");
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                _logger.Warn("Failed to read device entry: {0}: {1}", entryId, ex.Message);
                                deviceEntry = null;
                            }
                        }
                    }
                    return deviceEntry;
                }
            }, cancellationToken);
        }

        public override Task<bool> VerifyPIN(string pinCodeUTF8, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                var isVerified = false;

                // A null PIN gives false without taking the lock or touching the token.
                if (pinCodeUTF8 != null)
                {
                    using (await Lock.AcquireLockAsync(cancellationToken))
                    {
                        try
                        {
                            _evrivex.Logout();
                        }
                        catch { }
                        // A successful login counts as verification. The session is closed again
                        // right away, so no logged-in state remains.
                        isVerified = _evrivex.Login(Role.User, new ByteVector(System.Text.Encoding.UTF8.GetBytes(pinCodeUTF8)));
                        _evrivex.Logout();
                    }
                }
                return isVerified;
            }, cancellationToken);
        }

        public override string ToJson()
        {
            // Runs on the thread pool and blocks the caller until done, using the synchronous lock
            // with no cancellation.
            var device = Task.Run(()=>
            {
                using (Lock.AcquireLock(CancellationToken.None))
                {
                    var jsonObj = new JObject
                    {
                        ["ReaderName"] = ReaderName
                    };
                    try
                    {
                        // The detail fields are added only when the token still identifies as a
                        // Evrivex. The Read calls refresh the values that the properties below
                        // return.
                        if (_evrivex.IsEvrivex())
                        {
                            _evrivex.ReadDeviceID();
                            _evrivex.ReadDeviceInfo();
                            _evrivex.ReadDeviceSystemStatus();

                            jsonObj["Id"] = this.Id;
                            jsonObj["DeviceID"] = _evrivex.DeviceID.ToString();
                            jsonObj["DeviceFWMinor"] = _evrivex.DeviceFWMinor;
                            jsonObj["DeviceFWMajor"] = _evrivex.DeviceFWMajor;
                            jsonObj["DeviceFlags"] = _evrivex.DeviceFlags;
                            jsonObj["DeviceOrderNumber"] = _evrivex.DeviceOrderNumber;
                            jsonObj["DeviceFWVersion"] = _evrivex.DeviceFWVersion;
                            jsonObj["DeviceProtocol"] = _evrivex.DeviceProtocol;
                            jsonObj["DeviceMemoryVolume"] = _evrivex.DeviceMemoryVolume;
                            jsonObj["DeviceHWVersion"] = _evrivex.DeviceHWVersion;
                            jsonObj["DeviceType"] = _evrivex.DeviceType;
                            jsonObj["DeviceSystemStatus"] = _evrivex.DeviceSystemStatus.ToString();
                            jsonObj["LoginAttemptsLeft"] = _evrivex.CheckLoginAttemptsLeftCount(Role.User);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"{nameof(EvrivexDevice)}.{nameof(ToJson)}() failed: {ex}");
                    }
                    return jsonObj.ToString(Formatting.None);
                }
            }, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
            return device;
        }

        /// <summary>
        /// Arguments are checked before any work starts, and a bad one comes back as a faulted task
        /// rather than a thrown exception. Only EvrivexDeviceEntry keys can be used. The algorithm
        /// is chosen from the entry's OID, not from any parameter.
        /// </summary>
        public override Task<byte[]> SignDigest(string pinCodeUTF8, DeviceEntry key, byte[] digest, CancellationToken cancellationToken)
        {
            if (pinCodeUTF8 == null)
            {
                return Task.FromException<byte[]>(new ArgumentNullException(nameof(pinCodeUTF8)));
            }

            if (key == null)
            {
                return Task.FromException<byte[]>(new ArgumentNullException(nameof(key)));
            }
            var evrivexKey = key as EvrivexDeviceEntry;
            if(evrivexKey == null)
            {
                return Task.FromException<byte[]>(new ArgumentException("Not EVRIVEX key"));
            }

            if (digest == null)
            {
                return Task.FromException<byte[]>(new ArgumentNullException(nameof(digest)));
            }
            return Task.Run(async () =>
            {
                using (await Lock.AcquireLockAsync(cancellationToken))
                {
                    byte[] result = null;
                    try
                    {
                        _evrivex.Logout();
                    }
                    catch { }
                    if (!_evrivex.Login(Role.User, new ByteVector(System.Text.Encoding.UTF8.GetBytes(pinCodeUTF8))))
                    {
                        throw new Exception("EVRIVEX login failed");
                    }
                    try
                    {
                        // The branch is picked from the OID stored on the entry, so the key's own
                        // algorithm decides how the digest is treated.
                        switch (key.SignAlgorithmOID)
                        {
                            case "1.2.398.3.10.1.1.1.2":
                                var privateKey34310 = new KSF_GOST34310_PRIV(
                                    _evrivex.SelectKSF(KSFType.GOST34310_PRIV, evrivexKey.KsfID),
                                    _evrivex);
                                result = privateKey34310.SignHash(new ByteVector(digest)).ToByteArray();
                                break;
                            case "1.2.398.3.10.1.1.2.3.2":
                                var privateKey3410 = new KSF_GOST3410y12_PRIV(
                                    _evrivex.SelectKSF(KSFType.GOST3410y12_PRIV, evrivexKey.KsfID),
                                    _evrivex);
                                result = privateKey3410.SignHash(new ByteVector(digest)).ToByteArray();
                                break;
                            case "1.2.840.113549.1.1.11":
                                { // https://github.com/PKCS11Interop/PKCS11Interop/blob/master/Pkcs11Interop/Pkcs11Interop/HighLevelAPI41/Session.cs#L3214
                                    var privateKeyRSA = new KSF_RSA_PRIV(
                                        _evrivex.SelectKSF(KSFType.RSA_PRIV, evrivexKey.KsfID),
                                        _evrivex);
                                    var publicKeyRSA = new KSF_RSA_PUB(
                                        _evrivex.SelectKSF(KSFType.RSA_PUB, evrivexKey.KsfID),
                                        _evrivex);
                                    // The modulus length is taken from the public key file's size
                                    // in bytes, times 8.
                                    var modulLenInBits = publicKeyRSA.GetSize().ToLong() * 8;
                                    if (modulLenInBits > 2048) // KSF_RSA_PRIV does not allow more than 2048 bits
                                    {
                                        modulLenInBits = 2048;
                                    }

                                    // The digest is always labelled SHA-256, so callers must pass
                                    // a SHA-256 hash of the data.
                                    var digestInfo = new DigestInfo(
                                        new AlgorithmIdentifier(new DerObjectIdentifier(NistObjectIdentifiers.IdSha256.Id), DerNull.Instance),
                                        digest);

                                    var derEncoded = digestInfo.GetDerEncoded();
                                    // Builds a PKCS#1 v1.5 signature block: 00 01, then FF bytes,
                                    // then 00 and the DigestInfo. For 2048 bits the block is 256
                                    // bytes. A 32-byte digest gives a 51-byte DigestInfo, so FF
                                    // fills indices 2 to 203, the zero sits at 204, and the
                                    // DigestInfo fills 205 to 255. The DigestInfo must leave room
                                    // for this framing.
                                    var signModulLen = modulLenInBits / 8;
                                    var dataToSign = new byte[signModulLen];
                                    dataToSign[0] = 0x00;
                                    dataToSign[1] = 0x01;
                                    for (int i = 2; i != dataToSign.Length - derEncoded.Length - 1; i++)
                                        dataToSign[i] = 0xFF;

                                    dataToSign[dataToSign.Length - derEncoded.Length - 1] = 0x00;
                                    Array.Copy(derEncoded, 0, dataToSign, dataToSign.Length - derEncoded.Length, derEncoded.Length);
                                    // The block goes to the token in reversed byte order, as with
                                    // the public key read above, and the signature comes back
                                    // reversed too.
                                    Array.Reverse(dataToSign);

                                    result = privateKeyRSA.SignHash(new ByteVector(dataToSign)).ToByteArray();
                                    // Reversing again turns the signature into the usual
                                    // big-endian byte order.
                                    Array.Reverse(result);
                                }
                                break;
                            default:
                                throw new ArgumentException("Not supported certificate signature OID: " + key.SignAlgorithmOID);
                        }
                    }
                    finally
                    {
                        // The session is closed even if signing throws, and result stays null only
                        // when an exception is already on its way out.
                        _evrivex.Logout();
                    }
                    return result;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Called only while Lock is held. Parse failures are logged and give null, which callers
        /// treat as having no map. Cancellation is checked after the read.
        /// </summary>
        protected IMap ReadMapFileLocked(CancellationToken cancellationToken)
        {
            IMap mapFile;
            try
            {
                mapFile = new UcgoMap(_evrivex);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to read map file (UCGO): {0}, {1}", ex.Message, ex.StackTrace);
                mapFile = null;
            }
            cancellationToken.ThrowIfCancellationRequested();

            return mapFile;
        }

        /// <summary>
        /// Called only while Lock is held. A cached entry, keyed by device Id and entry id, is
        /// returned with no token access. Otherwise the entry is built from the map, the
        /// certificate file and the parser, then cached. Any missing piece throws.
        /// </summary>
        protected EvrivexDeviceEntry ReadDeviceEntryLocked(
            IMap mapFile,
            string entryId,
            byte[] certificateDeviceBody,
            CancellationToken cancellationToken)
        {
            var deviceEntry = _cache?.TryGet(Id, entryId) as EvrivexDeviceEntry;
            if (deviceEntry == null)
            {
                var entryKsfId = mapFile.GetKsfID(entryId);
                var keyFile = _evrivex.SelectKSF(KSFType.RSA_PRIV, entryKsfId);
                var certificateFileName = mapFile.GetCertificateFileName(entryId);
                if (certificateFileName == null || certificateFileName.IsEmpty())
                {
                    throw new Exception("Failed to get certificate filename");
                }
                cancellationToken.ThrowIfCancellationRequested();
                // A body passed by the caller takes the place of reading the certificate file from
                // the token.
                if (certificateDeviceBody == null)
                {
                    var certificateFileContents = _evrivex.SelectFile(certificateFileName).ReadData();
                    if ((certificateFileContents == null) || certificateFileContents.IsEmpty())
                    {
                        throw new Exception("Failed to read certificate file");
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    certificateDeviceBody = certificateFileContents.ToByteArray();
                }
                var certificate = _certificateParser.Parse(certificateDeviceBody);
                if (certificate == null)
                {
                    throw new Exception("Failed to parse certificate");
                }

                deviceEntry = new EvrivexDeviceEntry(
                    entryId,
                    certificate,
                    certificateDeviceBody,
                    entryKsfId,
                    certificateFileName.ToByteArray());
                // Caching uses the device Id, so entries from different tokens sharing one cache
                // do not clash.
                _cache?.TryAdd(Id, entryId, deviceEntry);
            }
            return deviceEntry;
        }

        #region IDisposable Support

        /// <summary>
        /// Guards against disposing twice. The flag is set even if disposal throws.
        /// </summary>
        private bool _disposedValue = false;

        protected override void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                try
                {
                    if (disposing)
                    {
                        if (_evrivex != null)
                        {
                            try
                            {
                                _evrivex.Dispose();
                            }
                            catch (Exception ex)
                            {
                                _logger.Error($"Evrivex Dispose() failed: {ex}");
                            }
                        }
                    }
                    // Base disposal runs after the token handle is released. Any exception from
                    // either step is swallowed, so Dispose never throws.
                    base.Dispose(disposing);
                }
                catch { }
                _disposedValue = true;
            }
        }
        #endregion IDisposable Support
    }
}
