/*
 * Wraps a single-slot SemaphoreSlim as a mutual-exclusion lock whose waits can be cancelled by the
 * caller's token and also by a lock-wide token source. Wait and WaitAsync take the slot and leave
 * the caller to call Release. AcquireLock and AcquireLockAsync instead return a
 * SemaphoreSlimReleaser that gives the slot back when disposed. CancelAll and Dispose cancel the
 * lock-wide source, so every pending and later wait fails.
 */
using TalbeRa.Common;
using Org.BouncyCastle.Asn1.Cms;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalbeRa.Common
{
    internal class AsyncLock : IDisposable
    {
        private bool _disposedValue;

        /// <summary>
        /// Lock-wide source that is linked into every wait; this class never resets it, so once
        /// cancelled the lock cannot be waited on again.
        /// </summary>
        protected CancellationTokenSource _cts = new();
        /// <summary>
        /// An initial and maximum count of 1 allows at most one holder; releasing while nobody
        /// holds the slot throws SemaphoreFullException.
        /// </summary>
        protected readonly SemaphoreSlim _semaphore = new(1, 1);

        public AsyncLock() { }

        public void Wait()
        {
            this.Wait(CancellationToken.None);
        }

        public void Wait(CancellationToken cancellationToken)
        {
            // The linked source only has to live for the duration of the wait; cancelling either
            // token ends the wait with OperationCanceledException.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(this._cts.Token, cancellationToken);
            this._semaphore.Wait(cts.Token);
        }

        public SemaphoreSlimReleaser AcquireLock()
        {
            return AcquireLock(CancellationToken.None);
        }

        public SemaphoreSlimReleaser AcquireLock(CancellationToken cancellationToken)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(this._cts.Token, cancellationToken);
            return SemaphoreSlimReleaser.AcquireSemaphore(this._semaphore, cts.Token);
        }

        public Task WaitAsync()
        {
            return WaitAsync(CancellationToken.None);
        }

        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(this._cts.Token, cancellationToken);
            await this._semaphore.WaitAsync(cts.Token);
        }

        public Task<SemaphoreSlimReleaser> AcquireLockAsync()
        {
            return AcquireLockAsync(CancellationToken.None);
        }

        public async Task<SemaphoreSlimReleaser> AcquireLockAsync(CancellationToken cancellationToken)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(this._cts.Token, cancellationToken);
            return await SemaphoreSlimReleaser.AcquireSemaphoreAsync(this._semaphore, cts.Token);
        }

        public int Release()
        {
            return this._semaphore.Release();
        }

        /// <summary>
        /// Cancellation is requested at most once; throwOnFirstException false lets every
        /// registered callback run even if one of them throws.
        /// </summary>
        public void CancelAll()
        {
            if (this._cts.IsCancellationRequested)
                return;
            this._cts.Cancel(throwOnFirstException: false);
        }


        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                try
                {
                    if (disposing)
                    {
                        this.CancelAll();
                        this._semaphore.Dispose();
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
    }
}
