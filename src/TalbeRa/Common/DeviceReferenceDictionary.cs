/*
 * Maps each device reference to its list of entries and owns one count on every key: clearing or
 * disposing the dictionary disposes each key once before emptying it.
 */
using System;
using System.Collections.Generic;

namespace TalbeRa.Common
{
	/// <summary>
	/// Dictionary of device references along with keys pointing to
	/// </summary>
	internal class DeviceReferenceDictionary: Dictionary<DeviceReference, IList<DeviceEntry>>, IDisposable
    {
        private bool _disposedValue;

        public DeviceReferenceDictionary(IDictionary<DeviceReference, IList<DeviceEntry>> toWrap) : base(toWrap) { }

        /// <summary>
        /// These methods are declared with new, which hides the base members instead of overriding
        /// them, so Add or Clear called through a Dictionary or IDictionary reference skips these
        /// checks and disposals.
        /// </summary>
        public new void Add(DeviceReference key, IList<DeviceEntry> value)
        {
            if (key == null || key.Value == null)
                throw new ArgumentNullException(nameof(key));
            base.Add(key, value);
        }

        public new void Clear()
        {
            // Disposal errors are swallowed so that every key is still released.
            foreach (var key in this.Keys)
            {
                try
                {
                    key.Dispose();
                }
                catch { }
            }
            base.Clear();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    this.Clear();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }
    }
}
