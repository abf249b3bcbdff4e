/*
 * Runs the WPF application as a single-instance tray program. At startup it uses a named event to
 * hand control to an already running copy. Otherwise it reads settings, generating TLS material on
 * the first run, starts the service pool, and then shows the tray icon and the main window. It
 * also implements IDataSelector, which service code calls to have the user pick a device or
 * certificate entry or to follow multisign progress. The static AsyncLock `_lock` and the
 * `_entrySelectHandlerId` marker allow only one such UI session at a time, and the same lock
 * serialises starting, stopping and restarting the service pool. Unhandled exceptions from the
 * AppDomain, the TaskScheduler and the Dispatcher are logged and shown, and the application then
 * shuts down.
 */
using SolriLor.Windows;
using TalbeRa.Common;
using TalbeRa.ServiceCore;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using Application = System.Windows.Application;
using ExitEventArgs = System.Windows.ExitEventArgs;
using StartupEventArgs = System.Windows.StartupEventArgs;

namespace GaltaVo
{
    public partial class App : Application, IDataSelector
    {
        private static readonly Logger _logger = LogManager.GetLog();
        /// <summary>
        /// Name of a system-wide named event. A second launch opens this event and signals the
        /// first instance instead of starting a copy of its own.
        /// </summary>
        private static readonly string _singleInstanceEventGuid = "{FB3C2C1E-C2BA-4F23-BB41-2CFE46270A27}";
        /// <summary>
        /// True only in the process that created the named event. Application_Exit does its full
        /// cleanup only when this is set.
        /// </summary>
        private static bool IsSingleInstance { get; set; } = false;
        /// <summary>
        /// In the first instance this is the created event, which the listener task waits on. In a
        /// second instance it is the opened existing event, which is set once.
        /// </summary>
        private static EventWaitHandle _singleInstanceEventWaitHandle;
        /// <summary>
        /// Window close message code. Application_OnThreadFilterMessage intercepts it to shut the
        /// application down.
        /// </summary>
        private const int WM_CLOSE = 0x0010;
        public static App CurrentContext => Current as App;
        /// <summary>
        /// Loaded by Application_StartupConfigure. It is read by the service pool, by the
        /// default-signer lookup and by the exit path, which saves it.
        /// </summary>
        public static AppSettings Configuration { get; set; }

        /// <summary>
        /// Static, so there is one per process. It guards _entrySelectHandlerId,
        /// _windowMultisignProgress and the service pool lifecycle together.
        /// </summary>
        private static readonly AsyncLock _lock = new AsyncLock();
        /// <summary>
        /// Busy marker. It is non-empty while a selection dialog or a multisign progress session
        /// owns the UI. It starts as null, and IsNullOrEmpty treats both null and empty as free.
        /// </summary>
        private string _entrySelectHandlerId;

        DataSelectResultFactory IDataSelector.DataSelectResultCreator()
        {
            // The marker is read once, when the factory is created. Results built later by this
            // factory therefore log that id even after the marker has changed or been cleared.
            string selectHandlerId = _entrySelectHandlerId;
            return new DataSelectResultFactory(() =>
            {
                DataSelectResult dataSelectResult = new DataSelectResult();
                dataSelectResult.Handled += (sender, args) =>
                {
                    // A null args counts as success and is logged only at debug level.
                    if (args?.Error is not null)
                    {
                        _logger.Error($"Data select failed: {selectHandlerId}: {(sender as DataSelectResult)}: {args.Error.Message}: {args.Error.StackTrace}");
                        return;
                    }
                    _logger.Debug($"Data selected: {selectHandlerId}: {(sender as DataSelectResult)}");
                };
                return dataSelectResult;
            });
        }

        /// <summary>
        /// Mode Ignore returns null, and a page's pre-selection or the default signer is loaded,
        /// without taking the lock or marking the app busy.
        /// </summary>
        async Task<DataSelectResult> IDataSelector.Select(IDataSelector.SelectParameters args, CancellationToken cancellationToken)
        {
            // The thread id is used only to correlate the log lines of one call.
            int startupThreadId = Thread.CurrentThread.ManagedThreadId;
            _logger.Debug($"IDataSelector.Select [{startupThreadId}]: mode: {args.Mode}, source: {args.Source}, preselected: {args.Selector}");
            if (args.Mode == DataSelectorMode.Ignore)
            {
                return null;
            }
            // A page's pre-selection and the default signer are loaded without a dialog.
            if (args.Selector is not null)
            {
                return await args.Source.LoadPreSelected(args.Mode, ((IDataSelector)this).DataSelectResultCreator(), args.Selector, args.IncludeFilter, cancellationToken).ConfigureAwait(false);
            }
            if (args.Mode == DataSelectorMode.DefaultDeviceEntryWithPin)
            {
                return await SelectDefaultSigner(args.Source, cancellationToken).ConfigureAwait(false);
            }

            // The check and the claim of the marker happen together under the lock, so two
            // concurrent calls cannot both pass. The later one gets a ServiceCoreException with
            // code 500. An open multisign session also holds the marker, so it blocks this path as
            // well.
            using (await _lock.AcquireLockAsync().ConfigureAwait(false))
            {
                if (!string.IsNullOrEmpty(_entrySelectHandlerId))
                {
                    _logger.Debug($"IDataSelector.Select [{startupThreadId}]: busy");
                    throw new ServiceCoreException(Languages.Translated("rkErrorOperationSingle"), 500);
                }

                // Each call gets a fresh id. This lets the cleanup code tell this call's claim
                // apart from a newer one.
                _entrySelectHandlerId = Utils.GenerateUniqueIdentifier();
                _logger.Debug($"IDataSelector.Select [{startupThreadId}]: selectHandlerId: {_entrySelectHandlerId}");
            }

            DataSelectResult result = null;
            // Assigned on the UI thread and read by both the cancellation callback and the finally
            // block.
            ISelectionWindow selectWindow = null;
            // Captured so a late cancellation or the finally block clears only this call's marker
            // and not the marker of a selection started after this one ended.
            string expectedEntrySelectHandlerId = _entrySelectHandlerId;
            try
            {
                // The registration is disposed when the try block exits, so later cancellations no
                // longer reach this call. The callback only queues work to the pool, so the thread
                // that cancels the token never blocks waiting on the lock.
                using var registeredCancellation = cancellationToken.Register(() =>
                {
                    _ = Task.Run(() =>
                    {
                        using (_lock.AcquireLock()) // wait (timeout) as long as we need for dialog to close
                        {
                            // Clears the marker only if it still belongs to this call, so a
                            // selection that started later keeps its claim.
                            if (expectedEntrySelectHandlerId.Equals(_entrySelectHandlerId))
                            {
                                _entrySelectHandlerId = string.Empty;
                            }
                            if (selectWindow?.DoneTask is not null && !selectWindow.DoneTask.IsCompleted)
                            {
                                // An open dialog is cancelled through the dispatcher, because the
                                // window belongs to the UI thread.
                                Application.Current?.Dispatcher?.Invoke(selectWindow.Cancel);
                                selectWindow = null;
                            }
                        }
                    });
                });

                await (Application.Current?.Dispatcher?.InvokeAsync(() =>
                {
                    // Modes that need a device entry get the certificate dialog, and all other
                    // modes get the device dialog.
                    selectWindow = args.Mode.DeviceEntryRequired() ?
                        WindowSelectCertificate.PrepareDialog(null, args) :
                        WindowSelectDevice.PrepareDialog(null, args);

                    // Show is non-modal, so the UI thread stays free. The user's answer arrives
                    // through DoneTask.
                    selectWindow.Handle.Show();
                    WindowModalHelper.BringToFront(selectWindow.Handle);
                } ));

                result = await selectWindow.DoneTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException opcex)
            {
                if (result is not null)
                {
                    result.Error = opcex;
                    result.Dispose();
                    result = null;
                }
                else
                {
                    _logger.Warn($"IDataSelector.Select canceled [{startupThreadId}]: selectHandlerID: {_entrySelectHandlerId}, message: {opcex.Message}, stack: {opcex.StackTrace}");
                }
                // A cancellation from the caller's own token is swallowed, and the call returns
                // null. An OperationCanceledException carrying any other token is rethrown.
                if (opcex.CancellationToken != cancellationToken)
                {
                    throw;
                }

            }
            catch (Exception ex)
            {
                // Any other failure is stored on the result, or logged when there is no result,
                // and is always rethrown.
                if (result is not null)
                {
                    result.Error = ex;
                    result.Dispose();
                    result = null;
                }
                else
                {
                    _logger.Error($"IDataSelector.Select failed [{startupThreadId}]: selectHandlerID: {_entrySelectHandlerId}, message: {ex.Message}, stack: {ex.StackTrace}");
                }
                throw;
            }
            finally
            {
                // The finally block runs on every path, so this call's busy marker is released
                // here, unless the cancellation callback cleared it and a new selection took over.
                using (await _lock.AcquireLockAsync().ConfigureAwait(false))
                {
                    // A dialog still open after an exception is cancelled here, so no window is
                    // left waiting for input.
                    if (selectWindow?.DoneTask is not null && !selectWindow.DoneTask.IsCompleted)
                    {
                        Application.Current?.Dispatcher?.Invoke(selectWindow.Cancel);
                        selectWindow = null;
                    }
                    if (expectedEntrySelectHandlerId.Equals(_entrySelectHandlerId))
                    {
                        _entrySelectHandlerId = string.Empty;
                    }
                }
            }
            // The result is null when the caller's token cancelled the selection.
            return result;
        }

        /// <summary>
        /// The stored sign entry and PIN of the first paired token that is connected; null when
        /// none is.
        /// </summary>
        private async Task<DataSelectResult> SelectDefaultSigner(DevicePool source, CancellationToken cancellationToken)
        {
            // The listing is disposed at the end of this block, which releases the device
            // references it holds.
            using (var connectedDevices = await source.ListDevices(cancellationToken).ConfigureAwait(false))
            {
                // Only known devices with both a stored sign entry and a PIN are tried, in
                // snapshot order. The first one that is connected and still has the entry wins.
                foreach (var knownDevice in Configuration.KnownDevices.SnapshotDevices().Where(item => item.SignEntry != null && !string.IsNullOrEmpty(item.PINCode)))
                {
                    // Device ids are compared without regard to case.
                    var device = connectedDevices.FirstOrDefault(item => string.Equals(item.Value.Id, knownDevice.DeviceId, StringComparison.OrdinalIgnoreCase));
                    // A paired device that is absent, or that no longer has the entry, moves the
                    // loop on to the next known device.
                    var entry = device == null ? null : await device.Value.GetEntryById(knownDevice.SignEntry.Id, knownDevice.SignEntry.CertificateDeviceEncoded, cancellationToken).ConfigureAwait(false);
                    if (entry != null)
                    {
                        var result = ((IDataSelector)this).DataSelectResultCreator()();
                        // The result keeps its own reference; the listing's are released here.
                        device.Retain();
                        result.DeviceContext = device;
                        result.Entry = entry;
                        // The PIN is stored encrypted and is placed on the result decrypted.
                        result.PINCode = PincodeEncrypter.StringDecrypt(knownDevice.PINCode);
                        return result;
                    }
                }
            }
            return null;
        }

        private CertificateParser CertificateParserDefault { get; } = new CertificateParserZipped(); // Zipped is the most fail-tolerant one

        private DevicePool _deviceDataProvider;

        internal DevicePool DeviceDataProvider
        {
            get
            {
                // Created lazily on first access. Because StopServicePoolLockedAsync disposes and
                // clears it, the next access after a stop builds a new pool.
                _deviceDataProvider ??= new DevicePool(new WinSCard(), CertificateParserDefault, new DeviceEntryCache(), TalbeRa.ServiceCore.EvrivexDevice.Factory);
                return _deviceDataProvider;
            }
        }

        /// <summary>
        /// A separate static lock for the main-window and exit-confirmation state. Because it is
        /// separate, tray actions do not contend with selection or service-pool work.
        /// </summary>
        private static readonly AsyncLock _notifyLock = new AsyncLock();
        private WindowMain _mainWindow;
        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Kept so its label can be retranslated when the language changes.
        /// </summary>
        private ToolStripItem _notifyIconMenuExit;

        public App()
        {
            // Registered in the constructor, so the handlers are in place before Startup runs.
            UnhandledExceptionsHandlerRegister();
        }

        private void UnhandledExceptionsHandlerRegister()
        {
            AppDomain.CurrentDomain.UnhandledException +=
                (sender, args) =>
                {
                    // When ExceptionObject is not an Exception, null is passed and only the header
                    // line is logged.
                    UnhandledExceptionShow(args.ExceptionObject as Exception, "AppDomain");
                };
            TaskScheduler.UnobservedTaskException +=
                (sender, args) =>
                {
                    UnhandledExceptionShow(args.Exception, "TaskScheduler");
                };
            Current.DispatcherUnhandledException +=
                (sender, args) =>
                {
                    // Marking the exception handled stops WPF's default crash. The process still
                    // exits, with code -2, through UnhandledExceptionShow.
                    args.Handled = true;
                    UnhandledExceptionShow(args.Exception, "Dispatcher");
                };
        }

        private void UnhandledExceptionShow(Exception ex, string unhandledExceptionType)
        {
            string str = "UnhandledException (" + unhandledExceptionType + ")";
            // Aggregates are flattened, and the whole InnerException chain of each inner exception
            // is walked, skipping empty messages. For example, two faulted tasks A and B, where A
            // wraps an IOException, give the lines A, IOException, B.
            if (ex is AggregateException aggregateException)
            {
                str += " (aggregate):" + Environment.NewLine;
                foreach (var flattenEx in aggregateException.Flatten().InnerExceptions)
                {
                    Exception innerEx = flattenEx;
                    do
                    {
                        if (!string.IsNullOrEmpty(innerEx.Message))
                        {
                            str += innerEx.Message + ":" + innerEx.StackTrace + Environment.NewLine;
                        }
                    }
                    while ((innerEx = innerEx.InnerException) is not null);
                }
            }
            else if (ex is not null)
            {
                str += ":" + Environment.NewLine;
                Exception innerEx = ex;
                do
                {
                    if (!string.IsNullOrEmpty(innerEx.Message))
                    {
                        str += innerEx.Message + ":" + innerEx.StackTrace + Environment.NewLine;
                    }
                }
                while ((innerEx = innerEx.InnerException) is not null);
            }

            _logger.Error(str);
            // The handler may run on a pool or finalizer thread; the dialog and the shutdown belong
            // to the UI thread.
            Current?.Dispatcher?.Invoke(() =>
            {
                // Shown modally, so shutdown with code -2 happens only after the user dismisses
                // the error box.
                WindowMessageBox.CreateErrorExtra(null, "rkErrorUnhandled", "rkErrorAppClose").ShowDialog();
                Current.Shutdown(-2);
            });
        }

        /// <summary>
        /// Loads the settings and returns the TLS PKCS#12 key pair with its decrypted password. A
        /// TranslatableException keeps its own key, and any other failure is wrapped as
        /// rkErrorAppConfig.
        /// </summary>
        private async Task<Pkcs12KeyPair> Application_StartupConfigure()
        {
            try
            {
                Configuration = await AppSettings.Read(CertificateParserDefault);
                _logger.Info($"Version: {Configuration.ApplicationVersion}, configuration version: {Configuration.Version}, logLevel: {Configuration.LogLevel}");
                if (Configuration.FirstRun)
                {
                    // The OS UI culture is matched against the supported languages, ignoring case.
                    // When nothing matches, the configured language is left unchanged.
                    CultureInfoViewModel current = Languages.Supported.FirstOrDefault((ci) => ci.Culture.Name.Equals(System.Globalization.CultureInfo.CurrentUICulture.Name, StringComparison.CurrentCultureIgnoreCase));
                    if (current is not null)
                    {
                        Configuration.Language = current.Culture.Name;
                    }
                    _logger.Info("Generate certificates and keys required for TLS networking");
                    // Pkcs12Password is later decrypted with StringDecrypt, which matches the
                    // encrypter passed in here.
                    Configuration.TlsSettings = TlsSettings.Generate(PincodeEncrypter.StringEncrypt, 10, 20).Item2;
                    // Saved before the certificate file is written, so the generated keys are
                    // persisted even if the file write fails. That failure is only logged.
                    Configuration.Save();
                    string certificatePath = Path.Combine(AppSettings.ConfigDirectory, "galtavo.ca.crt");
                    try
                    {
                        File.WriteAllBytes(certificatePath, Configuration.TlsSettings.CACertificateBody);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"Failed to save CA certificate to file: {certificatePath}: {ex.Message}: {ex.StackTrace}");
                    }
                }
                string password = string.Empty;
                try
                {
                    // A decryption failure gets its own message key, rkErrorAppInitDPAPI, separate
                    // from other configuration errors.
                    password = PincodeEncrypter.StringDecrypt(Configuration.TlsSettings.Pkcs12Password);
                }
                catch (Exception ex)
                {
                    throw new TranslatableException("rkErrorAppInitDPAPI", null, ex);
                }
                return new Pkcs12KeyPair(Configuration.TlsSettings.Pkcs12, password);
            }
            catch (TranslatableException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new TranslatableException("rkErrorAppConfig", null, ex);
            }
        }

        /// <summary>
        /// An async void event handler, so every failure is caught here and turned into an error
        /// dialog. The order is: single-instance check, event listener, configuration and service
        /// pool, tray icon, then the main window.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // Ensure only one instance with one desktop GUI tray icon is running
            if (EventWaitHandle.TryOpenExisting(_singleInstanceEventGuid, out _singleInstanceEventWaitHandle))
            {
                // The second instance wakes the first so that it shows its window, then exits with
                // code -3 without touching settings or services.
                IsSingleInstance = false;
                _singleInstanceEventWaitHandle.Set();
                ForceClose = true;
                Current?.Shutdown(-3);
                return;
            }

            string displayedErrorResourceKey = string.Empty; // Empty = no error
            try
            {
                // With AutoReset, each Set wakes the listener exactly once; it shows the main
                // window and then waits again.
                _singleInstanceEventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, _singleInstanceEventGuid);
                IsSingleInstance = true;
                ComponentDispatcher.ThreadFilterMessage += new ThreadMessageEventHandler(Application_OnThreadFilterMessage);
                // LongRunning gives the loop a dedicated thread, since it blocks on WaitOne for
                // the life of the process.
                _ = Task.Factory.StartNew(() =>
                {
                    while (_singleInstanceEventWaitHandle.WaitOne())
                    {
                        ShowMainWindow();
                    }
                }, TaskCreationOptions.LongRunning);

                try
                {
                    // The pool starts only after the configuration has supplied the key pair.
                    // Errors that are not translatable become rkErrorAppInitNCALayer.
                    var keyPair = await Application_StartupConfigure();
                    await StartServicePoolAsync(keyPair);
                }
                catch (Exception ex)
                {
                    if (ex is TranslatableException)
                    {
                        throw;
                    }

                    throw new TranslatableException("rkErrorAppInitNCALayer", null, ex);
                }

                _notifyIcon = new NotifyIcon();
                using (Stream iconStream = GetResourceStream(new Uri("pack://application:,,,/Resources/drawable/app.ico")).Stream)
                {
                    _notifyIcon.Icon = new System.Drawing.Icon(iconStream);
                }
                _notifyIcon.Text = Languages.Translated("rkAppTitle");
                _notifyIcon.MouseClick += new MouseEventHandler(OnNotifyIconMouseClick);
                _notifyIcon.ContextMenuStrip = new ContextMenuStrip();
                // Kept in a field so Application_OnLanguageChanged can relabel it.
                _notifyIconMenuExit = _notifyIcon.ContextMenuStrip.Items.Add(Languages.Translated("rkActionExit"), null, OnNotifyIconMenuExitClick);
                _notifyIcon.Visible = true;
                Languages.LanguageChanged += Application_OnLanguageChanged;

                // The /autostart command-line switch is forwarded to the main window.
                _mainWindow = WindowMain.CreateDialog(e.Args.Contains("/autostart"));
                _mainWindow.Show();
            }
            catch (AggregateException aex)
            {
                string str = "Application_Startup() failed (aggregate):" + Environment.NewLine;
                // The first exception visited decides the dialog key. For example, a flattened
                // list [IOException, TranslatableException] gives rkErrorAppInit, because the
                // IOException comes first.
                foreach (var flattenEx in aex.Flatten().InnerExceptions)
                {
                    Exception innerEx = flattenEx;
                    do
                    {
                        if (!string.IsNullOrEmpty(innerEx.Message))
                        {
                            str += innerEx.Message + ":" + innerEx.StackTrace + Environment.NewLine;
                        }
                        if (string.IsNullOrEmpty(displayedErrorResourceKey))
                        {
                            displayedErrorResourceKey = innerEx is TranslatableException translatableInnerEx ? translatableInnerEx.ResourceName : "rkErrorAppInit";
                        }
                    }
                    while ((innerEx = innerEx.InnerException) is not null);
                }
                _logger.Error(str);
                if (string.IsNullOrEmpty(displayedErrorResourceKey))
                {
                    displayedErrorResourceKey = "rkErrorAppInit"; // No empty dialog please
                }
            }
            catch (Exception ex)
            {
                string str = "Application_Startup() failed ():" + Environment.NewLine;
                // The key comes from the outer exception only. Inner exceptions are logged but
                // never chosen.
                displayedErrorResourceKey = ex is TranslatableException translatableEx ? translatableEx.ResourceName : "rkErrorAppInit";
                Exception innerEx = ex;
                do
                {
                    if (!string.IsNullOrEmpty(innerEx.Message))
                    {
                        str += innerEx.Message + ":" + innerEx.StackTrace + Environment.NewLine;
                    }
                }
                while ((innerEx = innerEx.InnerException) is not null);
                _logger.Error(str);
            }

            // A non-empty key means startup failed. The user sees the error, and the application
            // then exits with code -1.
            if (!string.IsNullOrEmpty(displayedErrorResourceKey))
            {
                await WindowMessageBox.ShowErrorExtraAsync(
                    null,
                    displayedErrorResourceKey,
                    "rkErrorAppClose");

                Current.Shutdown(-1);
            }
        }

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // Ending the Windows session sets ForceClose without calling Shutdown here.
            ForceClose = true;
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // A second instance set up no tray icon and no services, so it only flushes the log.
            if (IsSingleInstance)
            {
                ComponentDispatcher.ThreadFilterMessage -= new ThreadMessageEventHandler(Application_OnThreadFilterMessage);
                Languages.LanguageChanged -= Application_OnLanguageChanged;

                _notifyIcon?.Dispose();
                _mainWindow = null;
                // Waited for on the pool, so the services stop and the log is written before the
                // process ends.
                Task.Run(() => StopServicePoolAsync()).GetAwaiter().GetResult();
                _logger.Info($"Done: {e.ApplicationExitCode}");
            }
            LogManager.Flush();
        }

        private void Application_OnLanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            // Raised on LanguageChanged; it refreshes the tray tooltip and the exit menu label.
            _notifyIcon.Text = Languages.Translated("rkAppTitle");
            if (_notifyIconMenuExit is not null)
            {
                _notifyIconMenuExit.Text = Languages.Translated("rkActionExit");
            }
        }

        private void Application_OnThreadFilterMessage(ref MSG msg, ref bool handled)
        {
            // A close message posted to the thread itself, not to a window, is consumed here and
            // shuts the application down with code -9.
            if (msg.message == WM_CLOSE)
            {
                handled = true;
                Current?.Dispatcher?.Invoke(() =>
                {
                    ForceClose = true;
                    Current?.Shutdown(-9);
                });
            }
        }

        private void ShowMainWindow()
        {
            // Called both from the listener thread and from tray clicks. Visibility is set
            // synchronously while the lock is held. The activation is queued and retakes the lock,
            // so it waits until this call has released it.
            using (_notifyLock.AcquireLock())
            {
                if (_mainWindow is not null)
                {
                    Current?.Dispatcher?.Invoke(() =>
                    {
                        // Checked again on the UI thread, because Application_Exit can clear
                        // _mainWindow in the meantime.
                        if (_mainWindow is not null)
                        {
                            _mainWindow.Visibility = Visibility.Visible;
                        }
                    });

                    _ = Current?.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        using (_notifyLock.AcquireLock())
                        {
                            if (_mainWindow is not null)
                            {
                                // Restores the remembered window state and marks the window as
                                // open again.
                                _mainWindow.WindowState = _mainWindow.CurrentWindowState.State;
                                _mainWindow.CurrentWindowState.IsClosed = false;
                                _ = _mainWindow.Activate();
                                // Turning Topmost on and then off raises the window above the
                                // others without leaving it pinned on top.
                                _mainWindow.Topmost = true;
                                _mainWindow.Topmost = false;
                                _ = _mainWindow.Focus();
                            }
                        }
                    }));
                }
            }
        }

        private void OnNotifyIconMouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Only a left click reacts here; a right click opens the context menu instead.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                ShowMainWindow();
            }
        }

        /// <summary>
        /// Non-null while the exit confirmation is open. A second click brings that dialog to the
        /// front instead of opening another one.
        /// </summary>
        private WindowMessageBox _notifyConfirmationDialogExit = null;
        private async void OnNotifyIconMenuExitClick(object sender, EventArgs e)
        {
            using (await _notifyLock.AcquireLockAsync())
            {
                if (_notifyConfirmationDialogExit is not null)
                {
                    WindowModalHelper.BringToFront(_notifyConfirmationDialogExit);
                    return;
                }
                _notifyConfirmationDialogExit = WindowMessageBox.CreateConfirmation(null, "rkActionExitConfirm");
            }
            // Awaited outside the lock, so further clicks can reach the bring-to-front branch. A
            // null answer counts as No.
            if ((await WindowModalHelper.ShowDialogNonBlockingAsync(_notifyConfirmationDialogExit)) ?? false)
            {
                ForceClose = true;
                // The settings are saved before the exit with code 0. The dialog field is left set
                // because the process is ending.
                Configuration.Save();
                Current?.Shutdown(0);
                return;
            }
            using (await _notifyLock.AcquireLockAsync())
            {
                _notifyConfirmationDialogExit = null;
            }
        }

        #region IServiceManager

        /// <summary>
        /// Null whenever no pool is running.
        /// </summary>
        private ServicePool _servicePool;

        /// <summary>
        /// The caller must hold _lock. Stop errors are logged and swallowed. The pool and the
        /// device provider are cleared either way, so the next start builds fresh ones.
        /// </summary>
        private async Task StopServicePoolLockedAsync()
        {
            if (_servicePool is not null)
            {
                try
                {
                    await _servicePool.Stop();
                }
                catch (Exception ex)
                {
                    _logger.Error($"_servicePool.Stop() failed: {ex.Message}:{ex.StackTrace}");
                }
                _servicePool = null;
            }
            if (_deviceDataProvider is not null)
            {
                _deviceDataProvider.Dispose();
                _deviceDataProvider = null;
            }
            _logger.Debug("Service pool stopped");
        }
        private async Task StopServicePoolAsync()
        {
            // The locking wrapper; Application_Exit uses it.
            using (await _lock.AcquireLockAsync().ConfigureAwait(false))
            {
                await StopServicePoolLockedAsync();
            }
        }

        private async Task StartServicePoolAsync(Pkcs12KeyPair keyPair)
        {
            using (await _lock.AcquireLockAsync().ConfigureAwait(false))
            {
                try
                {
                    // A repeated start is a no-op that only logs a warning.
                    if (_servicePool is not null)
                    {
                        _logger.Warn("Second attempt to start ServicePool");
                        return;
                    }
                    _servicePool = new ServicePool(Configuration, DeviceDataProvider, this, keyPair) ?? throw new Exception("Failed to create ServicePool");
                    await _servicePool.Start();
                    _logger.Info("Service pool started");
                }
                catch (Exception ex)
                {
                    // A failed start tears down whatever was built, ignores cleanup errors and
                    // rethrows the original exception.
                    _logger.Error($"Failed to start service pool: {ex.Message}: {ex.StackTrace}");
                    try
                    {
                        await StopServicePoolLockedAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Stops the running pool, decrypts the password again from the current settings and starts
        /// a new pool. Any failure leaves both the pool and the device provider cleared, then
        /// rethrows. A null Configuration throws before the running pool is touched.
        /// </summary>
        public async Task RestartServicePoolAsync()
        {
            using (await _lock.AcquireLockAsync().ConfigureAwait(false))
            {
                try
                {
                    if (Configuration is null)
                    {
                        throw new TranslatableException("rkErrorAppConfig");
                    }
                    _logger.Info($"Restart: Version: {Configuration.ApplicationVersion}, configuration version: {Configuration.Version}");
                    try
                    {
                        await StopServicePoolLockedAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Failed to stop running service pool: {ex.Message}: {ex.StackTrace}");
                    }
                    finally
                    {
                        // Cleared even when stopping threw, so the pool is rebuilt below rather
                        // than reused.
                        _servicePool = null;
                    }
                    string password = string.Empty;
                    try
                    {
                        password = PincodeEncrypter.StringDecrypt(Configuration.TlsSettings.Pkcs12Password);
                    }
                    catch (Exception ex)
                    {
                        throw new TranslatableException("rkErrorAppInitDPAPI", null, ex);
                    }
                    _servicePool = new ServicePool(
                        Configuration,
                        DeviceDataProvider,
                        this,
                        new Pkcs12KeyPair(Configuration.TlsSettings.Pkcs12, password)) ?? throw new Exception("Failed to create ServicePool");

                    await _servicePool.Start();
                    _logger.Info("Service pool restarted");
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to restart service pool: {ex.Message}: {ex.StackTrace}");
                    try
                    {
                        await StopServicePoolLockedAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                    _servicePool = null;
                    throw;
                }
            }
        }

        #region IDataSelector.MultisignProgress

        /// <summary>
        /// Static. It is non-null while a progress window is open, and it always goes together with
        /// a non-empty marker.
        /// </summary>
        private static WindowMultisignProgress _windowMultisignProgress = null;

        /// <summary>
        /// Signing code calls this method repeatedly with running counts. It returns true while
        /// signing should continue, and false once done equals total or the window was cancelled.
        /// For calls (0,3), (1,3) and (3,3), the first claims the marker and opens the window, the
        /// second updates it, and the third closes it, clears the marker and returns false.
        /// </summary>
        async Task<bool> IDataSelector.UpdateMultisignProgress(int done, int total, IDataSelector.CancelMultisign cancelMultisign)
        {
            int startupThreadId = Thread.CurrentThread.ManagedThreadId;
            _logger.Debug($"IDataSelector.UpdateMultisignProgress [{startupThreadId}]: done: {done}, total: {total}");

            using (await _lock.AcquireLockAsync().ConfigureAwait(false))
            {
                // Busy check
                if (!string.IsNullOrEmpty(_entrySelectHandlerId) && _windowMultisignProgress is null)
                {
                    _logger.Debug($"IDataSelector.UpdateMultisignProgress [{startupThreadId}]: busy");
                    throw new ServiceCoreException(Languages.Translated("rkErrorOperationSingle"), 500);
                }
                if (string.IsNullOrEmpty(_entrySelectHandlerId) && _windowMultisignProgress is not null)
                {
                    _logger.Debug($"IDataSelector.UpdateMultisignProgress [{startupThreadId}]: bad state");
                    _windowMultisignProgress = null;
                    throw new ServiceCoreException(Languages.Translated("rkErrorOperationSingle"), 500);
                }

                // New entry 
                if (string.IsNullOrEmpty(_entrySelectHandlerId))
                {
                    _entrySelectHandlerId = Utils.GenerateUniqueIdentifier();
                    _logger.Debug($"IDataSelector.UpdateMultisignProgress [{startupThreadId}]: selectHandlerId: {_entrySelectHandlerId}");
                }

                // Create
                if (_windowMultisignProgress is null && done != total)
                {
                    await (Application.Current?.Dispatcher?.InvokeAsync(() =>
                    {
                        _windowMultisignProgress = WindowMultisignProgress.PrepareDialog(null, async () =>
                        {
                            // The user's cancel clears both the window and the marker under the
                            // lock before the signing code is told to stop.
                            using (await _lock.AcquireLockAsync().ConfigureAwait(false))
                            {
                                _windowMultisignProgress = null;
                                _entrySelectHandlerId = string.Empty;
                                cancelMultisign();
                            }
                        });
                        _windowMultisignProgress.Show();
                        WindowModalHelper.BringToFront(_windowMultisignProgress);
                    }));
                }

                // Update
                if (_windowMultisignProgress is not null)
                {
                    await (Application.Current?.Dispatcher?.InvokeAsync(() =>
                    {
                        _windowMultisignProgress.Done = done;
                        _windowMultisignProgress.Total = total;
                        _windowMultisignProgress.UpdateProgress();
                    }));
                }

                // Close
                if (done == total || (_windowMultisignProgress is not null && _windowMultisignProgress.Cancelled))
                {
                    if (_windowMultisignProgress is not null)
                    {
                        await (Application.Current?.Dispatcher?.InvokeAsync(() =>
                        {
                            _windowMultisignProgress.Handled = true;
                            _windowMultisignProgress.Close();
                        }));
                    }
                    _windowMultisignProgress = null;
                    _entrySelectHandlerId = string.Empty;
                    _logger.Debug($"IDataSelector.UpdateMultisignProgress [{startupThreadId}]: selectHandlerId: {{cleared}}");
                    return false;
                }
            }

            // True tells the caller to keep signing.
            return true;
        }

        #endregion

        /// <summary>
        /// Set to true by the second-instance, session-ending, close-message and tray-exit paths.
        /// Nothing in this class resets it to false.
        /// </summary>
        public static bool ForceClose = false;
        #endregion
    }
}
