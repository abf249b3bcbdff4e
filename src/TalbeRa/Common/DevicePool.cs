/*
 * Keeps one shared Device per smart-card reader name for a PCSC interface, builds devices through
 * the supplied factory and hands them out as reference-counted DeviceReference objects.
 * AcquireDevice builds a fresh device and keeps the pooled one only when the ids match.
 * ListDevices drops readers that PCSC no longer reports and acquires the rest.
 * ListDevicesWithEntries and LoadPreSelected build on ListDevices and take their own counts before
 * its temporary list is disposed. The pool holds no count of its own: ReleaseDevice removes an
 * entry once its last holder disposes it, and all pool access happens under lock(_pool).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TalbeRa.Common
{
	/// <summary>
	/// Device pool for a single PCSC interface
	/// </summary>
	internal class DevicePool: IDisposable
    {
		/// <summary>
		/// Certificate parser to use when device factory called
		/// </summary>
		public readonly CertificateParser CertificateParser;
		
		/// <summary>
		/// Device factory
		/// </summary>
		protected readonly Func<string, SolriLor.IPCSC, CertificateParser, DeviceEntryCache, Device> _deviceFactory;
		
		/// <summary>
		/// Cache of keys
		/// </summary>
		protected readonly DeviceEntryCache _entriesCache;
		
		/// <summary>
		/// PCSC interface to operate with
		/// </summary>
		public SolriLor.IPCSC PCSCInterface { get; }
		
		/// <summary>
		/// Devices references
		/// </summary>
		protected readonly Dictionary<string, DeviceReference> _pool = new Dictionary<string, DeviceReference>();
		
		/// <summary>
		/// Device Pool constructor
		/// </summary>
		/// <exception cref="ArgumentNullException"></exception>
		public DevicePool(SolriLor.IPCSC pcscInterface, CertificateParser certificateParser, DeviceEntryCache entriesCache, Func<string, SolriLor.IPCSC, CertificateParser, DeviceEntryCache, Device> deviceFactory)
        {
            PCSCInterface = pcscInterface ?? throw new ArgumentNullException(nameof(pcscInterface));
			// A null parser is replaced by a CertificateParserZipped, while the entries cache is
			// handed to the factory as given and may be null.
			CertificateParser = certificateParser ?? new CertificateParserZipped();
            _deviceFactory = deviceFactory ?? throw new ArgumentNullException(nameof(deviceFactory));
            _entriesCache = entriesCache;
        }
		
		/// <summary>
		/// Remove device from pool
		/// </summary>
        private void CancelAndRemoveLocked(DeviceReference device)
        {
            // Callers must already hold lock(_pool). Pending operations on the device's Lock are
            // cancelled and the reader's entry is removed, but no count is dropped, so holders
            // keep their reference until they dispose it; failures are only logged.
            try
            {
                device?.Value?.Lock?.CancelAll();
                if (!string.IsNullOrEmpty(device?.Value?.ReaderName))
                    _pool.Remove(device.Value.ReaderName);
            }
            catch (Exception exc)
            {
                _logger.Error("Failed to remove device reference from pool: " + device?.Value?.ReaderName + ": " + exc.Message + ": " + exc.StackTrace);
            }
        }
		
		/// <summary>
		/// Acquire device from pool, if not exist, try to create
		/// </summary>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="Exception"></exception>
		public DeviceReference AcquireDevice(string readerName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(readerName))
                throw new ArgumentNullException(nameof(readerName));

            DeviceReference rv = null;
            lock (_pool)
            {
                // A new device is built on every call, even for a pooled reader, because its Id is
                // compared with the pooled device's Id to decide whether the pooled one is still
                // current.
                Device dev = _deviceFactory(readerName, PCSCInterface, this.CertificateParser, _entriesCache);
                if (dev == null)
                    throw new Exception("CreateDeviceInstance() failed: null");
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Ids are compared ignoring case. On a match the caller gets the pooled
                    // reference with one more count and the fresh device is disposed; on a
                    // mismatch the old entry is removed and dev goes on to become the new entry.
                    if (_pool.TryGetValue(readerName, out rv))
                    {
                        if (rv.Value.Id.Equals(dev.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            rv.Retain();
                            dev.Dispose();
                            dev = null;
                            // Return device from pool
                        }
                        else
                        {
                            // Gone device - remove and create new below
                            CancelAndRemoveLocked(rv);
                            rv = null;
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    if (dev != null)
                    {
                        // The new reference starts at count 1, and that count belongs to the
                        // caller, not the pool; when the caller disposes it, ReleaseDevice removes
                        // this entry again.
                        rv = new DeviceReference(dev, ReleaseDevice);
                        _pool[readerName] = rv;
                        // dev is set to null once a reference owns it, so the finally block
                        // disposes only a device that was never handed over.
                        dev = null;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    // The count already taken for the caller is given back.
                    rv?.Dispose();
                    throw;
                }
                finally
                {
                    // Disposes the freshly built device whenever it was neither pooled nor
                    // wrapped, including after an exception.
                    dev?.Dispose();
                }
            }
            return rv ?? throw new Exception("AcquireDevice() failed: [" + readerName + "]");
        }
		
		/// <summary>
		/// Clear device pool
		/// </summary>
        public void Clear()
        {
            lock (_pool)
            {
                // Only pending operations are cancelled; references are not disposed, so devices
                // stay alive for their current holders, and their later release finds no matching
                // entry to remove.
                foreach (DeviceReference device in _pool.Values)
                    try
                    {
                        device?.Value?.Lock?.CancelAll();
                    }
                    catch (Exception exc)
                    {
                        _logger.Error("Failed to clear device reference: " + device?.Value?.ReaderName + ": " + exc.Message + ": " + exc.StackTrace);
                    }
                _pool.Clear();
            }
        }
		
		/// <summary>
		/// List devices
		/// </summary>
		/// <exception cref="OperationCanceledException"></exception>
        public async Task<DeviceReferenceList> ListDevices(CancellationToken cancellationToken)
        {
            // The returned list owns one count for each reference in it, and the caller must
            // dispose it to release them.
            DeviceReferenceList connectedDevices = new DeviceReferenceList(new List<DeviceReference>());
            try
            {
                IList<string> scList = await PCSCInterface.ListSmartCardReaders();
                cancellationToken.ThrowIfCancellationRequested();
                lock (_pool)
                {
                    // Readers in the pool but missing from the PCSC list are dropped, compared
                    // with the default case-sensitive string comparison; ToList copies the keys
                    // first because CancelAndRemoveLocked changes the dictionary inside the loop.
                    foreach (string reader in _pool.Keys.Except(scList).ToList())
                    {
                        CancelAndRemoveLocked(_pool[reader]);
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (string sc in scList)
                    {
                        // AcquireDevice takes lock(_pool) again, which does not block because C#
                        // locks are reentrant on the same thread. A reader that fails is logged
                        // and skipped, but cancellation stops the whole listing.
                        try
                        {
                            DeviceReference dev = AcquireDevice(sc, cancellationToken);
                            if (dev != null)
                                connectedDevices.Add(dev);
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception exc)
                        {
                            _logger.Error("Failed to AcquireDevice in reader: " + sc + ": " + exc.Message + ": " + exc.StackTrace);
                            // Continue for another reader
                        }
                    }
                }
            }
            catch 
            {
                // On any failure the counts already collected are given back before rethrowing.
                connectedDevices.Dispose();

                throw;
            }
            return connectedDevices;
        }
		
		/// <summary>
		/// List devices with keys
		/// </summary>
        public async Task<DeviceReferenceDictionary> ListDevicesWithEntries(Device.IncludeDeviceEntryDelegate entryIncludeFilter, CancellationToken cancellationToken)
        {
            DeviceReferenceList connectedDevices = await ListDevices(cancellationToken);
            DeviceReferenceDictionary rv = new DeviceReferenceDictionary(new Dictionary<DeviceReference, IList<DeviceEntry>>());
            try
            {
                if (connectedDevices.Count > 0)
                {
                    foreach (DeviceReference device in connectedDevices)
                    {
                        // An error from one device's ListEntries fails the whole call instead of
                        // skipping that device.
                        IList<DeviceEntry> deviceEntries = await device.Value.ListEntries(entryIncludeFilter, cancellationToken);
                        if (deviceEntries == null)
                            throw new InvalidOperationException("ListEntries() returned null");
                        // The dictionary takes its own count before the list is disposed in
                        // finally: a new device goes from 1 (list) to 2, then back to 1, held by
                        // the result.
                        device.Retain();
                        rv.Add(device, deviceEntries);
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
            }
            catch
            {
                // Disposing the dictionary releases only the counts it already took; the list's
                // counts are released in finally.
                rv.Dispose();
                throw;
            }
            finally
            {
                connectedDevices.Dispose();
            }
            return rv;
        }
		
		/// <summary>
		/// Initialize DataSelectResult object with a specific device and key
		/// </summary>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="InvalidDataPreSelectedInfo"></exception>
		/// <exception cref="OutOfMemoryException"></exception>
        public async Task<DataSelectResult> LoadPreSelected(DataSelectorMode mode, DataSelectResultFactory dataSelectResultFactory, DataPreSelectedInfo selector, Device.IncludeDeviceEntryDelegate includeDeviceEntryFilter, CancellationToken cancellationToken)
        {
            if (dataSelectResultFactory == null)
                throw new ArgumentNullException(nameof(dataSelectResultFactory));
            if (selector == null || !selector.IsValid(mode))
                throw new InvalidDataPreSelectedInfo(InvalidDataPreSelectedInfo.FailureTypeEnum.Core);

            // The argument checks, the selector check and the creation of the result all come
            // before the try, so failures there neither set rv.Error nor dispose rv.
            DataSelectResult rv = dataSelectResultFactory() ?? throw new OutOfMemoryException();
            DeviceReferenceList connectedDevices = null;
            try
            {
                connectedDevices = await ListDevices(cancellationToken);
                if (connectedDevices != null && connectedDevices.Count > 0)
                {
                    // The selector's DeviceId is matched first against device Ids and then against
                    // reader names, both with case-sensitive ordinal comparison.
                    rv.DeviceContext = connectedDevices.FirstOrDefault(ctx => string.Equals(ctx.Value.Id, selector.DeviceId));
                    rv.DeviceContext ??= connectedDevices.FirstOrDefault(ctx => string.Equals(ctx.Value.ReaderName, selector.DeviceId));
                }
                if (rv.DeviceContext == null)
                    throw new InvalidDataPreSelectedInfo("Device not found: " + selector.DeviceId, InvalidDataPreSelectedInfo.FailureTypeEnum.Device);

                // The result takes its own count on the device, because the temporary list's
                // counts are released in finally.
                rv.DeviceContext.Retain();
                cancellationToken.ThrowIfCancellationRequested();
                if (mode.DeviceEntryRequired())
                {
                    try
                    {
                        rv.Entry = await rv.DeviceContext.Value.GetEntryById(selector.EntryId, null, cancellationToken);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exc)
                    {
                        // Failures other than cancellation are rethrown as
                        // InvalidDataPreSelectedInfo of type DeviceEntry, keeping the original
                        // message; cancellation passes through unchanged.
                        throw new InvalidDataPreSelectedInfo("GetEntryById() failed: " + exc.Message, InvalidDataPreSelectedInfo.FailureTypeEnum.DeviceEntry);
                    }
                    if (rv.Entry == null)
                        throw new InvalidDataPreSelectedInfo("Device entry not found: " + selector.EntryId, InvalidDataPreSelectedInfo.FailureTypeEnum.DeviceEntry);

                    // A filter given by the caller takes precedence over the one derived from
                    // mode; with neither, any entry that is found is accepted.
                    Device.IncludeDeviceEntryDelegate filter = includeDeviceEntryFilter ?? mode.GetDeviceEntryFilter();
                    if (filter != null && !filter(rv.Entry))
                        throw new InvalidDataPreSelectedInfo($"Invalid device entry key type: {selector.EntryId}, {mode}, {includeDeviceEntryFilter == null}", InvalidDataPreSelectedInfo.FailureTypeEnum.DeviceEntry);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // PINCode stays empty unless the mode needs a PIN and VerifyPIN accepts
                // selector.Password, which is then stored as given.
                rv.PINCode = string.Empty;
                if (mode.PINCodeRequired())
                {
                    if (!await rv.DeviceContext.Value.VerifyPIN(selector.Password, cancellationToken))
                        throw new InvalidDataPreSelectedInfo("invalid.password", InvalidDataPreSelectedInfo.FailureTypeEnum.PINCode);

                    cancellationToken.ThrowIfCancellationRequested();
                    rv.PINCode = selector.Password;
                }
            }
            catch (Exception exc)
            {
                // Every exception from the try, including the InvalidDataPreSelectedInfo thrown
                // above, is recorded in rv.Error, and rv is disposed before rethrowing.
                rv.Error = exc;
                rv.Dispose();
                throw;
            }
            finally
            {
                connectedDevices?.Dispose();
            }
            return rv;
        }
		
		/// <summary>
		/// Releaser for device from pool
		/// </summary>
        private void ReleaseDevice(DeviceReference what)
        {
            // This is called by DeviceReference when its count reaches zero, and removes the
            // reader's entry from the pool unless a newer reference has taken its place.
            if (what == null || what.Value == null || string.IsNullOrEmpty(what.Value.ReaderName))
                return;

            lock (_pool)
            {
                // The identity check matters after AcquireDevice has replaced an entry for the
                // same reader, because releasing the old reference must not remove the newer one.
                // Reentrant locking lets this run inside AcquireDevice's own lock.
                if (_pool.TryGetValue(what.Value.ReaderName, out var pooled) && pooled == what)
                    _pool.Remove(what.Value.ReaderName);
            }
        }
		
		/// <summary>
		/// .NET Dispose pattern
		/// </summary>
		protected virtual void Dispose(bool disposing)
        {
            // Runs once. The PCSC interface given to the constructor is disposed together with the
            // pool, so it must not be used afterwards.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    Clear();
                    PCSCInterface.Dispose();
                }

                _disposedValue = true;
            }
        }
		
		/// <summary>
		/// .NET Dispose pattern
		/// </summary>
		public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }
		/// <summary>
		/// Flag for .NET Dispose pattern
		/// </summary>
		private bool _disposedValue;
		
		/// <summary>
		/// Logger for Device Pool object
		/// </summary>
		protected static readonly Logger _logger = LogManager.GetLog();        
    }
}
