/*
 * Runs one selection dialog from PrepareDialog to DoneTask. PrepareDialog builds the window and
 * applies the stored placement, and SourceInitialized starts the first device search, which fills
 * Devices and _references side by side. OK finds the chosen device's reference by its position in
 * Devices and verifies the PIN when the mode needs one. It then completes DoneTask with a result
 * that holds a reference of its own. Closing saves the placement, cancels DoneTask if nothing
 * completed it, stops any search or PIN check through _closedCTS and disposes the window's
 * references.
 */
using CommunityToolkit.Mvvm.Input;
using TalbeRa.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace GaltaVo
{
    /// <summary>
    /// The dialog behind IDataSelector.Select: a device, a certificate when the mode needs one, and
    /// the PIN when the mode needs it, checked on the token before it is accepted. The user's
    /// cancel, closing the window or Cancel from App complete DoneTask as cancelled.
    /// </summary>
    internal partial class WindowSelectCertificate : Window, ISelectionWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Key under which this dialog's placement is read from and written to App.Configuration.
        /// </summary>
        private const string DefaultWindowSettingsName = "select";

        private static readonly WindowSettings DefaultWindowSettings = new WindowSettings
        {
            Height = 420.0,
            Width = 600.0,
            Left = 0.0,
            Top = 0.0,
            State = WindowState.Normal,
            StartupLocation = WindowStartupLocation.CenterScreen,
            IsClosed = false
        };

        private static readonly Logger _logger = LogManager.GetLog();

        private readonly IDataSelector.SelectParameters _args;
        /// <summary>
        /// With RunContinuationsAsynchronously, code awaiting DoneTask does not run inside
        /// TrySetResult or TrySetCanceled, so Close and the rest of the completing method finish
        /// first.
        /// </summary>
        private readonly TaskCompletionSource<DataSelectResult> _done = new TaskCompletionSource<DataSelectResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Cancelled only in Window_Closed; it ends the polling loop and any PIN check still
        /// running on a closed window.
        /// </summary>
        private readonly CancellationTokenSource _closedCTS = new CancellationTokenSource();
        /// <summary>
        /// The devices behind Devices, in the same order; released when the window closes.
        /// </summary>
        private readonly List<DeviceReference> _references = new List<DeviceReference>();

        internal static ISelectionWindow PrepareDialog(Window owner, IDataSelector.SelectParameters args)
        {
            var wnd = new WindowSelectCertificate(args)
            {
                Owner = owner
            };
            // Without a configuration, the window keeps the copy of the defaults made by the
            // CurrentWindowState initializer.
            if (App.Configuration != null)
            {
                wnd.CurrentWindowState = App.Configuration.GetWindowSettings(DefaultWindowSettingsName, DefaultWindowSettings);
            }
            wnd.Left = wnd.CurrentWindowState.Left;
            wnd.Top = wnd.CurrentWindowState.Top;
            wnd.Height = wnd.CurrentWindowState.Height;
            wnd.Width = wnd.CurrentWindowState.Width;
            wnd.WindowState = wnd.CurrentWindowState.State;
            wnd.WindowStartupLocation = wnd.CurrentWindowState.StartupLocation;
            return wnd;
        }

        private WindowSelectCertificate(IDataSelector.SelectParameters args)
        {
            _args = args ?? throw new ArgumentNullException(nameof(args));
            CommandCancel = new RelayCommand(Cancel);
            // Refresh and OK exclude each other while either runs, and OK also needs a Core device
            // row, so placeholder rows can never be confirmed.
            CommandRefreshAsync = new AsyncRelayCommand(CommandRefreshAsyncExecute, () => !CommandRefreshAsync.IsRunning && !CommandOkAsync.IsRunning);
            CommandOkAsync = new AsyncRelayCommand(CommandOkAsyncExecute, () => !CommandRefreshAsync.IsRunning && !CommandOkAsync.IsRunning && SelectedDevice?.ModelType == DeviceViewModel.Types.Core);
            // The handler runs on every property change of the refresh command, including
            // IsRunning, so OK's availability is rechecked when a search starts or ends.
            CommandRefreshAsync.PropertyChanged += (sender, e) => CommandOkAsync.NotifyCanExecuteChanged();
            InitializeComponent();
            // A null source subscribes to the static Languages.LanguageChanged event; the weak
            // handler does not keep the window alive, and Window_Closed removes it.
            WeakEventManager<Languages, LanguageChangedEventArgs>.AddHandler(null, nameof(Languages.LanguageChanged), LanguageChanged);
        }

        /// <summary>
        /// A copy, so Window_Closing writes into this instance and never into the shared static
        /// defaults.
        /// </summary>
        public WindowSettings CurrentWindowState { get; set; } = new WindowSettings(DefaultWindowSettings);

        public Window Handle => this;

        public Task<DataSelectResult> DoneTask => _done.Task;

        public void Cancel()
        {
            // A window that already closed has completed DoneTask, and is not closed again.
            if (_done.TrySetCanceled())
            {
                Close();
            }
        }

        public ObservableCollection<DeviceViewModel> Devices { get; } = new ObservableCollection<DeviceViewModel>();

        private DeviceViewModel _selectedDevice;

        public DeviceViewModel SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                if (value != _selectedDevice)
                {
                    _selectedDevice = value;
                    NotifyPropertyChanged();
                    // OK's can-execute depends on the selected row's type, so it must be
                    // re-queried on every change.
                    CommandOkAsync.NotifyCanExecuteChanged();
                }
            }
        }

        public Visibility EntryVisibility => _args.Mode.DeviceEntryRequired() ? Visibility.Visible : Visibility.Collapsed;

        public Visibility PincodeVisibility => _args.Mode.PINCodeRequired() ? Visibility.Visible : Visibility.Collapsed;

        public Visibility MultisignVisibility => _args.MultisignDocumentsCount > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Rebuilt from the translated template on each read; LanguageChanged raises a change for
        /// it so a binding picks up the new language.
        /// </summary>
        public string MultisignText => _args.MultisignDocumentsCount > 0 ? string.Format(Languages.Translated("rkMultisignDocumentsCount"), _args.MultisignDocumentsCount) : string.Empty;

        public IRelayCommand CommandCancel { get; }

        public IAsyncRelayCommand CommandRefreshAsync { get; }

        /// <summary>
        /// Lists the connected devices, with the entries that the request accepts when it needs
        /// one, and polls while none is connected.
        /// </summary>
        private async Task CommandRefreshAsyncExecute()
        {
            // Devices and _references must stay aligned by index. The old references are released
            // first, and the searching row added next has no reference, because OK is disabled for
            // it.
            ReleaseDevices();
            Devices.Add(new DeviceViewModel(DeviceViewModel.Types.Info, true, "rkSearchingDevices"));
            SelectedDevice = Devices[0];
            var cancellationToken = _closedCTS.Token;
            try
            {
                while (true)
                {
                    IEnumerable<KeyValuePair<DeviceReference, IList<DeviceEntry>>> found;
                    if (_args.Mode.DeviceEntryRequired())
                    {
                        found = await _args.Source.ListDevicesWithEntries(_args.IncludeFilter, cancellationToken);
                    }
                    else
                    {
                        found = (await _args.Source.ListDevices(cancellationToken)).Select(item => new KeyValuePair<DeviceReference, IList<DeviceEntry>>(item, null)).ToList();
                    }
                    // An empty result leaves the searching row in place and polls again after the
                    // interval.
                    if (found.Any())
                    {
                        Devices.Clear();
                        foreach (var item in found)
                        {
                            _references.Add(item.Key);
                            Devices.Add(new DeviceViewModel(item.Key, item.Value));
                        }
                        SelectedDevice = Devices[0];
                        return;
                    }
                    // When the window closes, the cancelled token makes Task.Delay throw
                    // OperationCanceledException, which ends the loop quietly below.
                    await Task.Delay(App.Configuration?.DevicesPollInterval ?? AppSettings.DefaultDevicesPollInterval, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.Error($"{nameof(CommandRefreshAsync)} failed: {ex.Message}: {ex.StackTrace}");
                // Any other failure ends polling and leaves a single Failed row, so OK stays
                // disabled until a manual refresh.
                Devices.Clear();
                Devices.Add(new DeviceViewModel(DeviceViewModel.Types.Failed, true, "rkErrorDevicesList"));
                SelectedDevice = Devices[0];
            }
        }

        public IAsyncRelayCommand CommandOkAsync { get; }

        private async Task CommandOkAsyncExecute()
        {
            // This works because only Core rows enable OK, and each of them was added together
            // with its reference at the same index.
            var device = _references[Devices.IndexOf(SelectedDevice)];
            var entry = SelectedDevice.SelectedEntry;
            // The entry is checked only when the mode needs one; otherwise it may be null and is
            // not used.
            if (_args.Mode.DeviceEntryRequired() && (entry == null || !entry.IsValid))
            {
                WindowMessageBox.ShowError(this, "rkErrorCertsNotFound");
                return;
            }

            string pincode = string.Empty;
            if (_args.Mode.PINCodeRequired())
            {
                pincode = pcPincode.Password;
                bool verified;
                try
                {
                    // An empty PIN counts as wrong without being sent to the token.
                    verified = !string.IsNullOrEmpty(pincode) && await device.Value.VerifyPIN(pincode, _closedCTS.Token);
                }
                catch (OperationCanceledException)
                {
                    // The window has closed and Window_Closed has already cancelled DoneTask, so
                    // there is nothing to report.
                    return;
                }
                catch (Exception ex)
                {
                    // Any error from the token is shown to the user as a wrong PIN.
                    _logger.Warn($"VerifyPIN failed: {ex.Message}");
                    verified = false;
                }
                // The window may have closed while the PIN was checked, and its devices with it.
                if (_closedCTS.IsCancellationRequested)
                {
                    return;
                }
                if (!verified)
                {
                    WindowMessageBox.ShowError(this, "rkErrorPincodeInvalid");
                    pcPincode.Focus();
                    return;
                }
            }

            // DataSelectResultCreator returns a factory, and the second call creates the result.
            var result = ((IDataSelector)App.CurrentContext).DataSelectResultCreator()();
            // The result keeps its own reference; the window's are released when it closes.
            device.Retain();
            result.DeviceContext = device;
            result.Entry = _args.Mode.DeviceEntryRequired() ? entry.Model : null;
            result.PINCode = pincode;
            // TrySetResult fails when DoneTask was already completed, for example by Cancel during
            // the PIN check. Disposing the unused result then gives back what it holds.
            if (_done.TrySetResult(result))
            {
                Close();
            }
            else
            {
                result.Dispose();
            }
        }

        private void ReleaseDevices()
        {
            // Rows are cleared before their references are disposed, so no visible row points at a
            // released device.
            Devices.Clear();
            foreach (var item in _references)
            {
                item.Dispose();
            }
            _references.Clear();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Fire-and-forget is acceptable here because the refresh method catches its own
            // exceptions.
            _ = CommandRefreshAsync.ExecuteAsync(null);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // RestoreBounds gives the normal-state bounds even when the window is maximized or
            // minimized.
            CurrentWindowState.Left = RestoreBounds.Left;
            CurrentWindowState.Top = RestoreBounds.Top;
            CurrentWindowState.Height = RestoreBounds.Height;
            CurrentWindowState.Width = RestoreBounds.Width;
            // A minimized state is not stored, so the dialog never reopens minimized.
            if (WindowState != WindowState.Minimized)
            {
                CurrentWindowState.State = WindowState;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            WeakEventManager<Languages, LanguageChangedEventArgs>.RemoveHandler(null, nameof(Languages.LanguageChanged), LanguageChanged);
            // This covers closing from the title bar. It has no effect when Cancel or OK already
            // completed DoneTask.
            _done.TrySetCanceled();
            _closedCTS.Cancel();
            ReleaseDevices();
            if (App.Configuration != null)
            {
                // Manual placement makes the stored Left and Top apply next time instead of
                // centring on the screen again.
                CurrentWindowState.StartupLocation = WindowStartupLocation.Manual;
                App.Configuration.SetWindowSetting(DefaultWindowSettingsName, CurrentWindowState, DefaultWindowSettings);
                App.Configuration.Save();
            }
        }

        private void LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            foreach (var device in Devices)
            {
                device?.UpdateDisplayed();
            }
            // MultisignText does not cache its text, so a change notification is enough to
            // re-translate it.
            NotifyPropertyChanged(nameof(MultisignText));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
