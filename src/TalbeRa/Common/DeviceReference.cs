using System;

namespace TalbeRa.Common
{
	/// <summary>
	/// Device reference to unsure access Device object from different places 
	/// </summary>
	internal class DeviceReference: IDisposable
    {
        private readonly Action<DeviceReference> _externalReleaser;
		
		/// <summary>
		/// Device object under reference
		/// </summary>
		public Device Value { get; }
		
		/// <summary>
		/// DeviceReference object constructor
		/// </summary>
		/// <exception cref="ArgumentNullException"></exception>
        public DeviceReference(Device device, Action<DeviceReference> releaser)
        {
            Value = device ?? throw new ArgumentNullException(nameof(device));
            _externalReleaser = releaser;
            // A new reference starts owned once, by whoever created it.
            _refCount = 1;
        }
		
		/// <summary>
		/// Increase reference count for device
		/// </summary>
		/// <exception cref="ObjectDisposedException"></exception>
        public void Retain()
        {
            // The lock is taken on the Device, so all references to the same device share one
            // lock.
            lock (Value)
            {
                // A reference whose count has reached zero cannot be revived.
                if (_refCount <= 0)
                    throw new ObjectDisposedException(typeof(Device).FullName);
                _refCount++;
            }
        }
		
		/// <summary>
		/// Flag that this reference not more under usage and device object can be released when all references are dropped
		/// </summary>
        public void Dispose()
        {
            lock (Value)
            {
                // Each Dispose call drops one count. When the count reaches zero, the releaser
                // runs first and then the device is disposed, exactly once.
                if (!_disposedValue && (--_refCount) <= 0)
                {
                    try
                    {
                        _externalReleaser?.Invoke(this);
                        Value.Dispose();
                    }
                    catch {
                        // Ignore
                    }
                    _disposedValue = true;
                }
            }
        }

        private int _refCount;
		/// <summary>
		/// Flag for .NET Dispose pattern
		/// </summary>
        private bool _disposedValue;
    }
}
