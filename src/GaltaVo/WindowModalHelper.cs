/*
 * Extension methods that make a WPF window act modal toward its owner while showing it modelessly.
 * Each method disables the owner's native window with Win32 EnableWindow, shows and raises the
 * window, and on close restores the owner's earlier enabled state and brings it forward. They
 * differ in how the caller waits: a nested dispatcher frame, an awaited task, or not at all.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace GaltaVo
{
    public static class WindowModalHelper
    {
        /// <summary>
        /// Win32 EnableWindow returns nonzero when the window was already disabled, so callers
        /// negate it to learn whether the owner was enabled and later restore exactly that state.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnableWindow")]
        public static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        public static void BringToFront(this Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
            // Toggling Topmost on and off lifts the window above other windows without leaving it
            // permanently topmost.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }

        public static bool? ShowDialogNonBlocking(this Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }

            // Without an owner there is nothing to disable, so the standard blocking ShowDialog is
            // used.
            if (window.Owner == null)
            {
                return window.ShowDialog();
            }
            
            // Tasks awaits, etc. are not dealing well with non-recursive event loop, so we have to use recursive one
            var isWindowEnabled = true;

            var windowParentHandle = new WindowInteropHelper(window.Owner).Handle;
            var frame = new DispatcherFrame();

            try
            {
                isWindowEnabled = !WindowModalHelper.EnableWindow(windowParentHandle, false);

                window.Closed += CloseHandler;

                window.Show();
                window.BringToFront();

                // Blocks here while still pumping messages. CloseHandler clears frame.Continue
                // when the window closes, which ends PushFrame and lets the finally block
                // re-enable the owner.
                Dispatcher.PushFrame(frame);
            }
            finally
            {
                window.Closed -= CloseHandler;
                EnableWindow(windowParentHandle, isWindowEnabled);
                window.Owner.BringToFront();
            }
            
            // A window implementing IModalDialogWindow reports its result through
            // ModalDialogResult, which takes precedence over DialogResult.
            if (window is IModalDialogWindow modalWindow)
            {
                return modalWindow.ModalDialogResult;
            }

            return window.DialogResult;
            
            void CloseHandler(object sender, EventArgs args)
            {
                frame.Continue = false;
            }
        }

        public static async Task<bool?> ShowDialogNonBlockingAsync(this Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }

            var tcs = new TaskCompletionSource<bool?>();
            
            // Short delay before we are starting to show dialog window
            await Task.Yield();

            var isWindowEnabled = true;
            var windowParentHandle = IntPtr.Zero;

            // For these windows the task completes when the window invokes the supplied action,
            // and the Closed handler leaves the result alone. TrySetResult ignores any later call,
            // so only the first result counts.
            if (window is IModalDialogWindowWithResultAction dialogWindowWithResultAction)
            {
                dialogWindowWithResultAction.SetDialogResultAction(dialogResult => tcs.TrySetResult(dialogResult));
            }
            
            if (window.Owner != null)
            {
                windowParentHandle = new WindowInteropHelper(window.Owner).Handle;
                isWindowEnabled = !WindowModalHelper.EnableWindow(windowParentHandle, false);
            }

            window.Closed += CloseHandler;

            window.Show();
            window.BringToFront();
            
            // Awaiting hands control back to the caller's dispatcher instead of nesting a frame.
            // The method resumes once either the result action or CloseHandler completes tcs.
            return await tcs.Task;

            void CloseHandler(object sender, EventArgs args)
            {
                window.Closed -= CloseHandler;

                if (!(window is IModalDialogWindowWithResultAction))
                {
                    if (window is IModalDialogWindow modalWindow)
                    {
                        tcs.TrySetResult(modalWindow.ModalDialogResult);
                    }
                    else
                    {
                        // A window with neither result interface completes with false when it
                        // closes.
                        tcs.TrySetResult(false);
                    }
                }

                // windowParentHandle stays IntPtr.Zero when there was no owner, so the owner is
                // re-enabled and raised only if it was disabled above.
                if (windowParentHandle != IntPtr.Zero)
                {
                    WindowModalHelper.EnableWindow(windowParentHandle, isWindowEnabled);
                    window.Owner.BringToFront();
                }
            }
        }

        /// <summary>
        /// Shows the window and returns at once. The owner stays disabled until the window's Closed
        /// event runs CloseHandler.
        /// </summary>
        public static void ShowBlockParent(this Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }
            if (window.Owner == null)
            {
                window.Show();
                return;
            }
            
            var isWindowEnabled = true;
            var windowParentHandle = new WindowInteropHelper(window.Owner).Handle;
            
            if (window.Owner != null)
            {
                windowParentHandle = new WindowInteropHelper(window.Owner).Handle;
                isWindowEnabled = !WindowModalHelper.EnableWindow(windowParentHandle, false);
            }

            window.Closed += CloseHandler;

            window.Show();
            window.BringToFront();
            
            void CloseHandler(object sender, EventArgs args)
            {
                window.Closed -= CloseHandler;
                if (windowParentHandle != IntPtr.Zero)
                {
                    WindowModalHelper.EnableWindow(windowParentHandle, isWindowEnabled);
                    window.Owner.BringToFront();
                }
            }
        }
    }
}
