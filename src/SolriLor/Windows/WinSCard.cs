/*
 * Wraps a PC/SC resource manager context, which is created on first use by ListSmartCardReaders or
 * ConnectToReader. If a call reports SCARD_E_SERVICE_STOPPED, the context is released,
 * re-established and the call retried once; a second failure is thrown. Readers are built on the
 * same context handle. The context is released on Dispose or by the finalizer, and any error from
 * that release is discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SolriLor.Windows {
    internal class WinSCard : IPCSC, IDisposable {
        public WinSCard() {
        }
        /// <summary>
        /// Uses the two-call pattern: first ask for the needed buffer size with a null buffer, then
        /// fill a buffer of that size. If no readers are available, the result is an empty list,
        /// not an exception. Other errors are thrown directly rather than through the returned
        /// task.
        /// </summary>
        public Task<List<string>> ListSmartCardReaders() {
            List<string> ListReaders = new List<string>();
            TaskCompletionSource<List<string>> Result = new TaskCompletionSource<List<string>>();
            // The task is already completed here but holds the same list object. Because the
            // method returns only after the list is filled, callers see every name.
            Result.SetResult(ListReaders);

            UInt32 ListSize = 0;
            if (this.Context == IntPtr.Zero) {
                this.EstablishContext(SCOPE.User);
            }
            int ReturnCode = NativeMethods.SCardListReaders(this.Context, null, null, ref ListSize);
            if (ReturnCode == WinSCard.SCARD_E_SERVICE_STOPPED) {
                this.ReleaseContext();
                this.EstablishContext(SCOPE.User);
                ReturnCode = NativeMethods.SCardListReaders(this.Context, null, null, ref ListSize);
            }
            if (ReturnCode != SCARD_S_SUCCESS) {
                if (ReturnCode == WinSCard.SCARD_E_NO_READERS_AVAILABLE) {
                    return Result.Task;
                }
                throw new WinSCardException(ReturnCode, "SCardListReaders:size");
            }
            byte[] ReaderNamesBuffer = new byte[ListSize];
            ReturnCode = NativeMethods.SCardListReaders(this.Context, null, ReaderNamesBuffer, ref ListSize);
            if (ReturnCode != SCARD_S_SUCCESS) {
                throw new WinSCardException(ReturnCode, "SCardListReaders:value");
            }
            List<char> ReaderName = new List<char>();
            // Each byte becomes one char, and NULs separate names. For example, "A\0B\0\0" yields
            // ["A","B"]. Empty segments, such as the final double NUL, are skipped. The check
            // after the loop keeps a last name that has no terminating NUL.
            for (int i = 0; i < ListSize; i++) {
                char c = (char)ReaderNamesBuffer[i];
                if (c == '\0') {
                    if (ReaderName.Count > 0) {
                        ListReaders.Add(new string(ReaderName.ToArray()));
                    }
                    ReaderName.Clear();
                } else {
                    ReaderName.Add(c);
                }
            }
            if (ReaderName.Count > 0) {
                ListReaders.Add(new string(ReaderName.ToArray()));
            }
            return Result.Task;
        }

        public ISmartCardReader ConnectToReader(string readerName) {
            if (this.Context == IntPtr.Zero) {
                this.EstablishContext(SCOPE.User);
            }
            try {
                return new WinSCardReader(this.Context, readerName);
            } catch (WinSCardException e) {
                if (e.NativeErrorCode != WinSCard.SCARD_E_SERVICE_STOPPED) {
                    throw;
                }
                this.ReleaseContext();
                this.EstablishContext(SCOPE.User);
                return new WinSCardReader(this.Context, readerName);
            }
        }
        /// <summary>
        /// The context is released whether this is called from Dispose or the finalizer. Errors are
        /// swallowed so that neither path can throw.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            try {
                ReleaseContext();
            } catch {
            }
        }

        ~WinSCard() { 
            this.Dispose(false);
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        const SCOPE EstablishContextScope = SCOPE.User;
        private void EstablishContext(SCOPE Scope = SCOPE.User) {
            // This overwrites Context without releasing it first, so callers only call it when
            // Context is zero or has just been released.
            int ReturnCode = NativeMethods.SCardEstablishContext((uint)Scope, IntPtr.Zero, IntPtr.Zero, out this.Context);
            if (ReturnCode != SCARD_S_SUCCESS) {
                throw new WinSCardException(ReturnCode, "SCardEstablishContext");
            }
        }

        public void ReleaseContext() {
            if (this.Context == IntPtr.Zero) {
                return;
            }
            int ReturnCode = NativeMethods.SCardReleaseContext(this.Context);
            // Context is cleared before the result is checked. Even a failed release therefore
            // leaves no handle, and later calls return early.
            this.Context = IntPtr.Zero;
            if (ReturnCode != SCARD_S_SUCCESS) {
                throw new WinSCardException(ReturnCode, "SCardReleaseContext");
            }
        }
        public const int SCARD_S_SUCCESS = 0;

        public const int SCARD_E_NO_READERS_AVAILABLE = -2146435026;

        public const int SCARD_E_SERVICE_STOPPED = -2146435042;

        private IntPtr Context = IntPtr.Zero;
    }
}
