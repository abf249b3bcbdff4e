using System;
using System.Collections.Generic;

namespace TalbeRa.Common
{
	/// <summary>
	/// List of Device reference
	/// </summary>
	internal class DeviceReferenceList: List<DeviceReference>, IDisposable
    {
        private bool _disposedValue;

        public DeviceReferenceList(IList<DeviceReference> toWrap) : base(toWrap) { }

        /// <summary>
        /// Each element drops one count, so a device stays alive while other holders keep it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
					// Just call Dispose on each object because then will be called reference dispose method
                    foreach (DeviceReference reference in this)
                    {
                        try
                        {
                            reference.Dispose();
                        }
                        catch
                        {

                        }
                    }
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
