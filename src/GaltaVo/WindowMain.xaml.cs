/*
 * Builds the main settings window, whose commands choose content service groups and restart the
 * service pool, show the TLS certificate, open the log folder, switch language, and add, view,
 * modify, validate or delete known devices. The validate, delete and apply commands run
 * asynchronously, and every command's CanExecute is false while any of those three is running. The
 * window watches PropertyChanged on those three commands. An IsRunning change makes all commands
 * re-query CanExecute, and a finished ExecutionTask becomes a log entry plus, where needed, a
 * message box. Window placement is read from the configuration in CreateDialog, updated as the
 * window is minimized, hidden or closed, and written back in Window_Closed, which also cancels and
 * awaits any async command still running.
 */
using CommunityToolkit.Common;
using CommunityToolkit.Mvvm.Input;
using TalbeRa.Common;
using TalbeRa.ServiceCore;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace GaltaVo
{
    public partial class WindowMain : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Key under which this window's placement is read from and written to the configuration,
        /// in CreateDialog and in Window_Closed.
        /// </summary>
        private static readonly string DefaultWindowSettingsName = "settings";

        /// <summary>
        /// Fallback placement handed to the configuration when reading and writing the settings,
        /// and the source of the initial CurrentWindowState values. Centered, 600 by 480, normal
        /// state, not closed.
        /// </summary>
        private static readonly WindowSettings DefaultWindowSettings = new WindowSettings
        {
            Height = 480,
            Width = 600,
            Left = 0,
            Top = 0,
            State = WindowState.Normal,
            StartupLocation = WindowStartupLocation.CenterScreen,
            IsClosed = false,
        };

        /// <summary>
        /// Builds the window and applies the stored placement before it is shown. Left, Top,
        /// Height, Width and WindowState come from CurrentWindowState, which keeps its default copy
        /// when there is no configuration. When autostart is true, IsClosed is set to true, so
        /// Window_SourceInitialized minimizes the window instead of showing it normally.
        /// </summary>
        internal static WindowMain CreateDialog(bool autostart)
        {
            var dlg = new WindowMain();
            if (App.Configuration != null)
            {
                // Replaces the default copy with the stored settings. DefaultWindowSettings is
                // passed along as the fallback for a missing entry.
                dlg.CurrentWindowState = App.Configuration.GetWindowSettings(DefaultWindowSettingsName, DefaultWindowSettings);
            }
            dlg.Left = dlg.CurrentWindowState.Left;
            dlg.Top = dlg.CurrentWindowState.Top;
            dlg.Height = dlg.CurrentWindowState.Height;
            dlg.Width = dlg.CurrentWindowState.Width;
            dlg.WindowState = dlg.CurrentWindowState.State;
            // Only IsClosed is changed here. Size and position still come from the stored
            // settings, so a later restore reopens the window where it was.
            if (autostart) // During autostart is always minimized to tray
            {
                dlg.CurrentWindowState.IsClosed = true;
            }
            // StartupLocation is applied last. A stored value of Manual keeps the Left and Top set
            // above, while CenterScreen, the default, overrides them when the window opens.
            dlg.WindowStartupLocation = dlg.CurrentWindowState.StartupLocation;
            return dlg;
        }

        public string WindowTitle
        {
            // Recomputed on every read and never announced through PropertyChanged.
            // LanguageChanged reassigns Title to pick up a new translation.
            get => $"{Languages.Translated("rkAppTitle")} ({App.Configuration.ApplicationVersion})";
        }

        /// <summary>
        /// Field-by-field copy of the defaults, so that the bounds and IsClosed updates made by the
        /// window event handlers never change the shared static DefaultWindowSettings object.
        /// </summary>
        public WindowSettings CurrentWindowState { get; set; } = new WindowSettings
        {
            Left = DefaultWindowSettings.Left,
            Top = DefaultWindowSettings.Top,
            Height = DefaultWindowSettings.Height,
            Width = DefaultWindowSettings.Width,
            State = DefaultWindowSettings.State,
            StartupLocation = DefaultWindowSettings.StartupLocation,
            IsClosed = DefaultWindowSettings.IsClosed,
        };

        /// <summary>
        /// The commands, the TLS view model and _selectedApis are all set up before
        /// InitializeComponent, so the XAML bindings find them already populated when they first
        /// read.
        /// </summary>
        public WindowMain()
        {
            // AsyncRelayCommandOptions.FlowExceptionsToTaskScheduler keeps a failed apply from
            // rethrowing on the UI thread. Its outcome is reported by
            // CommandApplyAPIsAndRestartAsync_PropertyChanged instead.
            CommandApplyAPIsAndRestartAsync = new AsyncRelayCommand(
                CommandApplyAPIsAndRestartAsyncExecute,
                CommandApplyAPIsAndRestartAsyncCanExecute,
                AsyncRelayCommandOptions.FlowExceptionsToTaskScheduler);

            CommandViewCertificate = new RelayCommand(
                CommandViewCertificateExecute,
                CommandViewCertificateCanExecute);

            CommandOpenLogDirectory = new RelayCommand(
                CommandOpenLogDirectoryExecute,
                CommandOpenLogDirectoryCanExecute);

            CommandAddKnownDevice = new RelayCommand(
                CommandAddKnownDeviceExecute,
                CommandAddKnownDeviceCanExecute);

            CommandViewKnownDevice = new RelayCommand<KnownDevice>(
                CommandViewKnownDeviceExecute,
                CommandViewKnownDeviceCanExecute);

            // AllowConcurrentExecutions stops the command from disabling itself while it runs.
            // Exclusivity comes from the IsRunning checks in the CanExecute predicates instead.
            // FlowExceptionsToTaskScheduler leaves each outcome to the *_PropertyChanged handler
            // instead of rethrowing it on the UI thread.
            CommandValidateKnownDeviceAsync = new AsyncRelayCommand<KnownDevice>(
                CommandValidateKnownDeviceAsyncExecute,
                CommandValidateKnownDeviceAsyncCanExecute,
                AsyncRelayCommandOptions.AllowConcurrentExecutions | AsyncRelayCommandOptions.FlowExceptionsToTaskScheduler);

            CommandModifyKnownDevice = new RelayCommand<KnownDevice>(
                CommandModifyKnownDeviceExecute,
                CommandModifyKnownDeviceCanExectue);

            CommandDeleteKnownDeviceAsync = new AsyncRelayCommand<KnownDevice>(
                CommandDeleteKnownDeviceAsyncExecute,
                CommandDeleteKnownDeviceAsyncCanExecute,
                AsyncRelayCommandOptions.AllowConcurrentExecutions | AsyncRelayCommandOptions.FlowExceptionsToTaskScheduler);

            // Takes its settings from App.Configuration, which therefore has to exist before the
            // window is constructed. The same holds for the API read on the next line.
            TLSCertificate = new TlsSettingsViewModel(App.Configuration.TlsSettings);
            // Starts the checkbox selection equal to the active configuration, so
            // CommandApplyAPIsAndRestartAsyncCanExecute is false until the user toggles something.
            _selectedApis = App.Configuration.API;
            InitializeComponent();
            // Weak subscriptions to the three async commands. Window_Closed removes them first, so
            // that cancelling those commands on close produces no message boxes.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(CommandApplyAPIsAndRestartAsync, nameof(INotifyPropertyChanged.PropertyChanged), CommandApplyAPIsAndRestartAsync_PropertyChanged);
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(CommandValidateKnownDeviceAsync, nameof(INotifyPropertyChanged.PropertyChanged), CommandValidateKnownDeviceAsync_PropertyChanged);
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(CommandDeleteKnownDeviceAsync, nameof(INotifyPropertyChanged.PropertyChanged), CommandDeleteKnownDeviceAsync_PropertyChanged);
            // A null source subscribes to the static Languages.LanguageChanged event.
            WeakEventManager<Languages, LanguageChangedEventArgs>.AddHandler(null, nameof(Languages.LanguageChanged), LanguageChanged);
        }

        /// <summary>
        /// Every CanExecute predicate reads the IsRunning flags of the three async commands, and
        /// the apply predicate also compares SelectedApis. So all eight commands must be re-queried
        /// whenever any of these changes, otherwise buttons stay enabled or disabled with stale
        /// state.
        /// </summary>
        private void NotifyCommandsCanExecuteChanged()
        {
            CommandApplyAPIsAndRestartAsync.NotifyCanExecuteChanged();
            CommandViewCertificate.NotifyCanExecuteChanged();
            CommandOpenLogDirectory.NotifyCanExecuteChanged();
            CommandAddKnownDevice.NotifyCanExecuteChanged();
            CommandViewKnownDevice.NotifyCanExecuteChanged();
            CommandValidateKnownDeviceAsync.NotifyCanExecuteChanged();
            CommandModifyKnownDevice.NotifyCanExecuteChanged();
            CommandDeleteKnownDeviceAsync.NotifyCanExecuteChanged();
        }

        public IRelayCommand CommandAddKnownDevice { get; }

        /// <summary>
        /// Opens the add dialog modally with this window as owner.
        /// </summary>
        void CommandAddKnownDeviceExecute() => WindowAddKnownDevice.ShowAsDialog(this);

        bool CommandAddKnownDeviceCanExecute() => !CommandValidateKnownDeviceAsync.IsRunning
            && !CommandDeleteKnownDeviceAsync.IsRunning
            && !CommandApplyAPIsAndRestartAsync.IsRunning;

        public IRelayCommand<KnownDevice> CommandViewKnownDevice { get; }

        void CommandViewKnownDeviceExecute(KnownDevice device) => WindowViewKnownDevice.ShowAsDialog(this, device);

        bool CommandViewKnownDeviceCanExecute(KnownDevice _)
            => !CommandValidateKnownDeviceAsync.IsRunning
            && !CommandDeleteKnownDeviceAsync.IsRunning
            && !CommandApplyAPIsAndRestartAsync.IsRunning;


        public IAsyncRelayCommand<KnownDevice> CommandValidateKnownDeviceAsync { get; }

        /// <summary>
        /// Checks that a stored known device is usable. The device must be connected, its decrypted
        /// PIN must verify, and any configured auth and sign entries must be found on it. Each
        /// failure is thrown as a TranslatableException with a resource key, and
        /// CommandValidateKnownDeviceAsync_PropertyChanged turns it into a log line and an error
        /// box. A normal return means success.
        /// </summary>
        async Task CommandValidateKnownDeviceAsyncExecute(KnownDevice device, CancellationToken cancellationToken)
        {
            // Yields first, so the command reports IsRunning and the other commands disable before
            // any device work starts.
            await Task.Yield();

            DeviceReferenceList connectedDevices;
            try
            {
                // After ConfigureAwait(false), the rest of this method may run off the UI thread.
                // It touches no UI and only throws or returns.
                connectedDevices = await App.CurrentContext.DeviceDataProvider.ListDevices(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any listing failure is wrapped as rkErrorDevicesList, with an empty detail
                // argument and the original exception kept as the inner exception.
                throw new TranslatableException("rkErrorDevicesList", string.Empty, ex);
            }

            // From here on the finally block disposes the device list on success and on every
            // failure path below.
            try
            {
                if (connectedDevices == null || connectedDevices.Count < 1)
                {
                    throw new TranslatableException("rkErrorDevicesNotConnected");
                }

                // Device IDs are matched case-insensitively. For example, a stored "ab12" matches
                // a connected device with Id "AB12", and the first match wins.
                var requiredDevice = connectedDevices.FirstOrDefault(item => device.DeviceId.Equals(item.Value.Id, StringComparison.OrdinalIgnoreCase));

                if (requiredDevice == null)
                {
                    throw new TranslatableException("rkErrorDeviceNotConnected", device.DeviceId);
                }
                
                // Last cancellation check before the PIN is decrypted and sent to the device.
                cancellationToken.ThrowIfCancellationRequested();

                string pincode;

                try
                {
                    // Any decryption failure is reported as rkErrorPincodeProcessing for this
                    // device, with the cause kept as the inner exception.
                    pincode = PincodeEncrypter.StringDecrypt(device.PINCode);
                }
                catch(Exception ex)
                {
                    throw new TranslatableException("rkErrorPincodeProcessing", device.DeviceId, ex);
                }

                if (await requiredDevice.Value.VerifyPIN(pincode, cancellationToken).ConfigureAwait(false) == false) // User not logged in
                {
                    throw new TranslatableException("rkErrorPincodeInvalid", device.DeviceId);
                }

                // Only configured entries are checked. A device with neither AuthEntry nor
                // SignEntry passes once its PIN verifies.
                if (device.AuthEntry != null)
                {
                    if (await requiredDevice.Value.GetEntryById(
                        device.AuthEntry.Id,
                        device.AuthEntry.CertificateDeviceEncoded,
                        cancellationToken).ConfigureAwait(false) == null)
                    {
                        // The detail text joins device ID and entry ID, for example "ab12: 3".
                        throw new TranslatableException("rkErrorAuthCertNotFound", $"{device.DeviceId}: {device.AuthEntry.Id}");
                    }
                }

                if (device.SignEntry != null)
                {
                    if (await requiredDevice.Value.GetEntryById(
                        device.SignEntry.Id,
                        device.SignEntry.CertificateDeviceEncoded,
                        cancellationToken).ConfigureAwait(false) == null)
                    {
                        throw new TranslatableException("rkErrorSignCertNotFound", $"{device.DeviceId}: {device.SignEntry.Id}");
                    }
                }
            }
            finally
            {
                // Runs after every use of requiredDevice. It is null-conditional because
                // connectedDevices may be null when the list came back empty.
                connectedDevices?.Dispose();
            }
        }

        /// <summary>
        /// Also requires a stored PIN, so a device with no PINCode, or a null parameter, keeps the
        /// validate button disabled.
        /// </summary>
        bool CommandValidateKnownDeviceAsyncCanExecute(KnownDevice device) => !string.IsNullOrEmpty(device?.PINCode)
            && !CommandValidateKnownDeviceAsync.IsRunning
            && !CommandDeleteKnownDeviceAsync.IsRunning
            && !CommandApplyAPIsAndRestartAsync.IsRunning;

        /// <summary>
        /// Turns command notifications into UI updates. IsRunning triggers a CanExecute refresh for
        /// all commands. ExecutionTask is acted on only once the task has completed, which skips
        /// the notification raised when the task starts.
        /// </summary>
        void CommandValidateKnownDeviceAsync_PropertyChanged(object _1, PropertyChangedEventArgs e)
        {
            if (_1 == CommandValidateKnownDeviceAsync)
            {
                if (e.PropertyName == nameof(IAsyncRelayCommand.IsRunning))
                {
                    NotifyCommandsCanExecuteChanged();
                }
                else if (e.PropertyName == nameof(AsyncRelayCommand<KnownDevice>.ExecutionTask))
                {
                    var task = CommandValidateKnownDeviceAsync.ExecutionTask;

                    if (task != null && task.IsCompleted)
                    {
                        try
                        {
                            // Rethrows the task's outcome so that one catch block handles failure
                            // and cancellation alike. A faulted task throws its
                            // AggregateException. A cancelled task with no exception becomes
                            // OperationCanceledException.
                            if (task.IsFaulted || task.IsCanceled)
                            {
                                if (task.Exception != null)
                                {
                                    throw task.Exception;
                                }
                                else if (task.IsCanceled)
                                {
                                    throw new OperationCanceledException();
                                }
                                else
                                {
                                    throw new Exception("Unexpected error: no exception in faulted task");
                                }
                            }

                            _ = task.GetResultOrDefault();

                            // Only reached when the task ran to completion. Validation is the only
                            // one of the three async commands that reports success to the user.
                            WindowMessageBox.ShowInfo(this, "rkActionValidateKnownDeviceSucceed");
                        }
                        catch (Exception ex)
                        {
                            // A translatable failure is logged as a warning under its own key.
                            // Anything QueryContents cannot translate is logged as an error and
                            // shown as rkErrorInternal.
                            var (translationPattern, details) = TranslatableException.QueryContents(ex);

                            if (!string.IsNullOrEmpty(translationPattern))
                            {
                                _logger.Warn($"CommandValidateKnownDeviceAsync failed: {Languages.Translated(translationPattern)}{Environment.NewLine}{details}");

                                if (translationPattern.Equals("rkErrorCanceled")) // It is for operation cancel only
                                {
                                    translationPattern = string.Empty; // No report
                                }
                            }
                            else
                            {
                                translationPattern = "rkErrorInternal";
                                _logger.Error($"CommandValidateKnownDeviceAsync failed: {Languages.Translated(translationPattern)}{Environment.NewLine}{details}");
                            }

                            if (!string.IsNullOrEmpty(translationPattern))
                            {
                                WindowMessageBox.ShowError(this, translationPattern);
                            }
                        }
                    }
                }
            }
        }

        public IRelayCommand<KnownDevice> CommandModifyKnownDevice { get; }

        /// <summary>
        /// Opens the modify dialog modally for the given device, with this window as owner.
        /// </summary>
        void CommandModifyKnownDeviceExecute(KnownDevice device) => WindowModifyKnownDevice.ShowAsDialog(this, device);

        bool CommandModifyKnownDeviceCanExectue(KnownDevice _)
            => !CommandValidateKnownDeviceAsync.IsRunning
            && !CommandDeleteKnownDeviceAsync.IsRunning
            && !CommandApplyAPIsAndRestartAsync.IsRunning;

        public IAsyncRelayCommand<KnownDevice> CommandDeleteKnownDeviceAsync { get; }

        /// <summary>
        /// Deletes a known device from the configuration once the user confirms. Failures and
        /// refusals are thrown rather than returned, so that
        /// CommandDeleteKnownDeviceAsync_PropertyChanged reports them.
        /// </summary>
        async Task CommandDeleteKnownDeviceAsyncExecute(KnownDevice device, CancellationToken cancellationToken)
        {
            // Yields first, so IsRunning is raised and the other commands disable before the
            // confirmation box opens.
            await Task.Yield();
            
            if (string.IsNullOrEmpty(device?.DeviceId))
            {
                throw new Exception("Device to delete not given (null)");
            }

            // A result of false or null both count as a refusal.
            if (await WindowMessageBox.ShowConfirmationWithFormatAsync(this, "rkKnownDeviceDeleteConfirm", device.DeviceId) != true)
            {
                // Refusal ends the task with OperationCanceledException, not with success, which
                // sends it through the same reporting path as cancellation.
                throw new OperationCanceledException("User denied known device deletion: " + device.DeviceId);
            }

            // The cancellation token is not consulted. Once the user confirms, the removal always
            // runs.
            App.Configuration.KnownDevices.RemoveDeviceByID(device.DeviceId);
        }

        bool CommandDeleteKnownDeviceAsyncCanExecute(KnownDevice _)
            => !CommandValidateKnownDeviceAsync.IsRunning
            && !CommandDeleteKnownDeviceAsync.IsRunning
            && !CommandApplyAPIsAndRestartAsync.IsRunning;

        /// <summary>
        /// Same pattern as the validate handler. IsRunning refreshes every CanExecute, and a
        /// completed task is rethrown and reported. Success shows nothing.
        /// </summary>
        void CommandDeleteKnownDeviceAsync_PropertyChanged(object _1, PropertyChangedEventArgs e)
        {
            if (_1 == CommandDeleteKnownDeviceAsync)
            {
                if (e.PropertyName == nameof(IAsyncRelayCommand.IsRunning))
                {
                    NotifyCommandsCanExecuteChanged();
                }
                else if (e.PropertyName == nameof(AsyncRelayCommand<KnownDevice>.ExecutionTask))
                {
                    var task = CommandDeleteKnownDeviceAsync.ExecutionTask;

                    if (task != null && task.IsCompleted)
                    {
                        try
                        {
                            if (task.IsFaulted || task.IsCanceled)
                            {
                                if (task.Exception != null)
                                {
                                    throw task.Exception;
                                }
                                else if (task.IsCanceled)
                                {
                                    throw new OperationCanceledException();
                                }
                                else
                                {
                                    throw new Exception("Unexpected error: no exception in faulted task");
                                }
                            }

                            _ = task.GetResultOrDefault();
                        }
                        catch (Exception ex)
                        {
                            var (translationPattern, details) = TranslatableException.QueryContents(ex);

                            if (!string.IsNullOrEmpty(translationPattern))
                            {
                                _logger.Warn($"CommandDeleteKnownDeviceAsync failed: {Languages.Translated(translationPattern)}{Environment.NewLine}{details}");

                                if (translationPattern.Equals("rkErrorCanceled")) // It is for operation cancel only
                                {
                                    translationPattern = string.Empty; // No report
                                }
                            }
                            else
                            {
                                translationPattern = "rkErrorInternal";
                                _logger.Error($"CommandDeleteKnownDeviceAsync failed: {Languages.Translated(translationPattern)}{Environment.NewLine}{details}");
                            }

                            if (!string.IsNullOrEmpty(translationPattern))
                            {
                                WindowMessageBox.ShowError(this, translationPattern);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serves both the certificate view and its guard in CommandViewCertificateCanExecute.
        /// </summary>
        public TlsSettingsViewModel TLSCertificate { get; }

        public IRelayCommand CommandViewCertificate { get; }

        /// <summary>
        /// Shows the system certificate dialog, owned by this window's native handle. Any failure
        /// is logged with its stack trace and shown as rkErrorInternal instead of escaping the
        /// command.
        /// </summary>
        void CommandViewCertificateExecute()
        {
            try
            {
                X509Certificate2UI.DisplayCertificate(TLSCertificate.Certificate, new WindowInteropHelper(this).Handle);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to show TLS certificate: {ex.Message}: {ex.StackTrace}");
                WindowMessageBox.ShowError(this, "rkErrorInternal");
            }
        }

        bool CommandViewCertificateCanExecute() => TLSCertificate != null
            && !CommandValidateKnownDeviceAsync.IsRunning
            && !CommandDeleteKnownDeviceAsync.IsRunning
            && !CommandApplyAPIsAndRestartAsync.IsRunning;

        public IRelayCommand CommandOpenLogDirectory { get; }

        void CommandOpenLogDirectoryExecute()
        {
            try
            {
                // A null process result counts as a failure too, so it reaches the same log and
                // error box as an exception.
                if (Process.Start("explorer.exe", AppSettings.LogDirectory) == null)
                {
                    throw new Exception("Unexpected error");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to start Windows Explorer: [{AppSettings.LogDirectory}]: {ex.Message}: {ex.StackTrace}");
                WindowMessageBox.ShowError(this, "rkErrorInternal");
            }
        }

        bool CommandOpenLogDirectoryCanExecute() => !CommandValidateKnownDeviceAsync.IsRunning
            && !CommandDeleteKnownDeviceAsync.IsRunning
            && !CommandApplyAPIsAndRestartAsync.IsRunning;

        /// <summary>
        /// Item source for the language selector.
        /// </summary>
        public System.Collections.IEnumerable SupportedLanguages => Languages.Supported;

        /// <summary>
        /// The language combo's choice; a new choice switches the language, and the configuration,
        /// which listens to LanguageChanged, marks itself modified.
        /// </summary>
        public object SelectedLanguage
        {
            get => Languages.Current;
            set
            {
                // Values of any other type are ignored, so the current language stays unchanged.
                if (value is CultureInfoViewModel language)
                {
                    Languages.Current = language;
                }
            }
        }

        private ContentServiceGroups _selectedApis;
        /// <summary>
        /// Each assignment toggles the given bits instead of replacing the value. For example, with
        /// 0b11 selected, setting 0b10 clears it to 0b01, and setting 0b10 again restores 0b11.
        /// HasFlag is true only when all bits of value are already set, so a multi-bit value with
        /// any bit missing is OR-ed in whole.
        /// </summary>
        public ContentServiceGroups SelectedApis
        {
            get => _selectedApis;

            set
            {
                if (_selectedApis.HasFlag(value))
                {
                    _selectedApis &= ~value;
                }
                else
                {
                    _selectedApis |= value;
                }

                // Raises PropertyChanged for SelectedApis, then re-queries commands because the
                // apply command's CanExecute compares this value with the configuration.
                NotifyPropertyChanged();

                NotifyCommandsCanExecuteChanged();
            }
        }

        public IAsyncRelayCommand CommandApplyAPIsAndRestartAsync { get; }

        /// <summary>
        /// Stores SelectedApis in the configuration, saves it, then awaits the service pool
        /// restart. Unlike the other two async commands, the awaits here keep their captured
        /// context.
        /// </summary>
        async Task CommandApplyAPIsAndRestartAsyncExecute(CancellationToken cancellationToken)
        {
            await Task.Yield();

            // Guards against running with nothing changed, even though CanExecute already requires
            // a difference.
            if (App.Configuration.API == SelectedApis)
            {
                return; // Do not restart, no change
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Saving happens before the restart, so the new choice is already persisted if the
            // restart fails.
            App.Configuration.API = SelectedApis;

            App.Configuration.Save();

            cancellationToken.ThrowIfCancellationRequested();

            // Not given the cancellation token, so once the restart begins it can no longer be
            // cancelled from here.
            await App.CurrentContext.RestartServicePoolAsync();
        }

        /// <summary>
        /// After a successful apply, the configuration equals SelectedApis, so this turns false
        /// when the IsRunning change re-queries commands.
        /// </summary>
        bool CommandApplyAPIsAndRestartAsyncCanExecute() => App.Configuration.API != SelectedApis
            && !CommandValidateKnownDeviceAsync.IsRunning
            && !CommandDeleteKnownDeviceAsync.IsRunning
            && !CommandApplyAPIsAndRestartAsync.IsRunning;

        /// <summary>
        /// Same pattern as the validate handler. IsRunning refreshes every CanExecute, and a
        /// completed task is rethrown and only failures are reported.
        /// </summary>
        void CommandApplyAPIsAndRestartAsync_PropertyChanged(object _1, PropertyChangedEventArgs e)
        {
            if (_1 == CommandApplyAPIsAndRestartAsync)
            {
                if (e.PropertyName == nameof(IAsyncRelayCommand.IsRunning))
                {
                    NotifyCommandsCanExecuteChanged();
                }
                else if (e.PropertyName == nameof(AsyncRelayCommand.ExecutionTask))
                {
                    var task = CommandApplyAPIsAndRestartAsync.ExecutionTask;

                    if (task != null && task.IsCompleted)
                    {
                        try
                        {
                            if (task.IsFaulted || task.IsCanceled)
                            {
                                if (task.Exception != null)
                                {
                                    throw task.Exception;
                                }
                                else if (task.IsCanceled)
                                {
                                    throw new OperationCanceledException();
                                }
                                else
                                {
                                    throw new Exception("Unexpected error: no exception in faulted task");
                                }
                            }

                            _ = task.GetResultOrDefault();
                        }
                        catch (Exception ex)
                        {
                            var (translationPattern, details) = TranslatableException.QueryContents(ex);

                            if (!string.IsNullOrEmpty(translationPattern))
                            {
                                _logger.Warn($"CommandApplyAPIsAndRestartAsync failed: {Languages.Translated(translationPattern)}{Environment.NewLine}{details}");

                                if (translationPattern.Equals("rkErrorCanceled")) // It is for operation cancel only
                                {
                                    translationPattern = string.Empty; // No report
                                }
                            }
                            else
                            {
                                translationPattern = "rkErrorInternal";
                                _logger.Error($"CommandApplyAPIsAndRestartAsync failed: {Languages.Translated(translationPattern)}{Environment.NewLine}{details}");
                            }

                            if (!string.IsNullOrEmpty(translationPattern))
                            {
                                WindowMessageBox.ShowError(this, translationPattern);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Minimizes early when the stored or autostart state marks the window as closed.
        /// Window_StateChanged then hides a minimized window, so it does not stay visible.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            if (CurrentWindowState.IsClosed)
            {
                WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Minimizing hides the window and marks it closed. Any other state is remembered, so a
        /// maximized window reopens maximized. Minimized itself is never stored.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                Hide();
                CurrentWindowState.IsClosed = true;
            }
            else
            {
                CurrentWindowState.State = WindowState;
                CurrentWindowState.IsClosed = false;
            }
        }

        /// <summary>
        /// Unless App.ForceClose is set, closing is cancelled and the window is only hidden, so it
        /// can be shown again. The bounds are captured either way. RestoreBounds gives the
        /// normal-state rectangle, so a maximized window still saves its normal size.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!App.ForceClose)
            {
                e.Cancel = true;
                Hide();
                CurrentWindowState.IsClosed = true;
            }
            CurrentWindowState.Left = RestoreBounds.Left;
            CurrentWindowState.Top = RestoreBounds.Top;
            CurrentWindowState.Height = RestoreBounds.Height;
            CurrentWindowState.Width = RestoreBounds.Width;
        }

        /// <summary>
        /// Runs only on a real close. It unsubscribes before cancelling anything, so cancelled
        /// commands no longer reach their PropertyChanged handlers and show no error boxes after
        /// the window is gone. It then persists placement and cancels and awaits each running async
        /// command, logging instead of throwing because this is an async void handler.
        /// </summary>
        private async void Window_Closed(object sender, EventArgs e)
        {
            WeakEventManager<Languages, LanguageChangedEventArgs>.RemoveHandler(null, nameof(Languages.LanguageChanged), LanguageChanged);

            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(CommandDeleteKnownDeviceAsync, nameof(INotifyPropertyChanged.PropertyChanged), CommandDeleteKnownDeviceAsync_PropertyChanged);
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(CommandValidateKnownDeviceAsync, nameof(INotifyPropertyChanged.PropertyChanged), CommandValidateKnownDeviceAsync_PropertyChanged);
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(CommandApplyAPIsAndRestartAsync, nameof(INotifyPropertyChanged.PropertyChanged), CommandApplyAPIsAndRestartAsync_PropertyChanged);

            if (App.Configuration != null)
            {
                // Switching to Manual makes the next CreateDialog open at the saved Left and Top
                // instead of re-centering.
                if (CurrentWindowState.StartupLocation != WindowStartupLocation.Manual)
                {
                    CurrentWindowState.StartupLocation = WindowStartupLocation.Manual; // Fix startup location to last used
                }

                App.Configuration.SetWindowSetting(DefaultWindowSettingsName, CurrentWindowState, DefaultWindowSettings);
                App.Configuration.Save();
            }

            // Gives continuations already queued on the dispatcher a chance to run before the
            // running commands are inspected.
            await Task.Yield(); // Await all current awaiters

            // Cancel only signals the token each command was started with. Awaiting the task then
            // waits for the command to observe it, and the resulting OperationCanceledException
            // lands in the catch as a warning.
            if (CommandApplyAPIsAndRestartAsync.IsRunning && CommandApplyAPIsAndRestartAsync.ExecutionTask != null)
            {
                try
                {
                    CommandApplyAPIsAndRestartAsync.Cancel();
                    await CommandApplyAPIsAndRestartAsync.ExecutionTask.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Failed to cancel CommandApplyAPIsAndRestartAsync: {ex.Message}: {ex.StackTrace}");
                }
            }

            if (CommandValidateKnownDeviceAsync.IsRunning && CommandValidateKnownDeviceAsync.ExecutionTask != null)
            {
                try
                {
                    CommandValidateKnownDeviceAsync.Cancel();
                    await CommandValidateKnownDeviceAsync.ExecutionTask.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Failed to cancel CommandValidateKnownDeviceAsync: {ex.Message}: {ex.StackTrace}");
                }
            }

            if (CommandDeleteKnownDeviceAsync.IsRunning && CommandDeleteKnownDeviceAsync.ExecutionTask != null)
            {
                try
                {
                    CommandDeleteKnownDeviceAsync.Cancel();
                    await CommandDeleteKnownDeviceAsync.ExecutionTask.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Failed to cancel CommandDeleteKnownDeviceAsync: {ex.Message}: {ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Refreshes the text that is rebuilt from translations, namely the window title and the
        /// certificate view model's displayed values.
        /// </summary>
        void LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            Title = WindowTitle;
            TLSCertificate?.UpdateDisplayed();
        }

        /// <summary>
        /// Raised only by NotifyPropertyChanged, which the SelectedApis setter calls.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// One static logger shared by every instance of this window.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLog();
    }
}
