/*
 * Holds one slot of a SemaphoreSlim and gives it back on Dispose, so a using block can scope a
 * lock. The factory methods wait on the semaphore first and return the releaser only once the wait
 * succeeds, so a cancelled or failed wait returns no object and releases nothing.
 */
using TalbeRa.Common;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalbeRa.Common
{
    internal class SemaphoreSlimReleaser : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private bool _disposedValue;

        public static async Task<SemaphoreSlimReleaser> AcquireSemaphoreAsync(SemaphoreSlim sema, CancellationToken cancellationToken)
        {
            var rv = new SemaphoreSlimReleaser(sema);
            await sema.WaitAsync(cancellationToken);
            return rv;
        }

        public static SemaphoreSlimReleaser AcquireSemaphore(SemaphoreSlim sema, CancellationToken cancellationToken)
        {
            var rv = new SemaphoreSlimReleaser(sema);
            sema.Wait(cancellationToken);
            return rv;
        }

        public SemaphoreSlimReleaser(SemaphoreSlim sema)
        {
            _semaphore = sema ?? throw new ArgumentNullException(nameof(sema));
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes Release run once, even when Dispose is called twice.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (_semaphore != null)
                    {
                        _semaphore.Release();
                    }
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
