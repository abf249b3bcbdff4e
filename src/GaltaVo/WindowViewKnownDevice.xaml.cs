/*
 * Shows one known device in a modal WPF window, read-only: its device id, plus its authentication
 * and signing certificate entries, each held in a one-item list. ShowAsDialog builds the window,
 * applies any saved size and position from App.Configuration, and shows it while blocking the
 * parent. The result action fires at most once: with true from the close command, or with false
 * from Window_Closed if nothing reported first. On close, the restore bounds and any non-minimized
 * state are written back to configuration under a fixed settings name.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using TalbeRa.Common;

namespace GaltaVo
{
    public partial class WindowViewKnownDevice : Window, INotifyPropertyChanged, IModalDialogWindowWithResultAction
    {
        #region Data

        /// <summary>
        /// Fallback geometry used when nothing is saved. CenterOwner makes the first showing center
        /// on the parent. It is also passed to SetWindowSetting as the default on save.
        /// </summary>
        private static readonly WindowSettings DefaultWindowSettings = new() { Height = 475, Width = 600, Left = 0, Top = 0, State = WindowState.Normal, StartupLocation = WindowStartupLocation.CenterOwner, IsClosed = false };

        private const string DefaultWindowSettingsName = "knownDevicesView";

        /// <summary>
        /// Set before the result action runs. Because Close() leads to Window_Closed, this stops
        /// that handler from reporting a second result of false.
        /// </summary>
        private bool _resultActionCalled = false;

        #endregion Data

        #region Init

        public WindowViewKnownDevice()
        {
            // Assigned first because the property is get-only and raises no change notification,
            // so bindings must find it already set.
            CommandClose = new RelayCommand(CommandCloseExecute);

            InitializeComponent();

            // By default the result is only recorded in ModalDialogResult. A caller can swap this
            // through SetDialogResultAction.
            ResultAction = DefaultResultAction;
            
            // The source is null, so this listens to a static event. A weak handler avoids keeping
            // the window alive, and Window_Closed removes it.
            WeakEventManager<Languages, LanguageChangedEventArgs>.AddHandler(null, "LanguageChanged", LanguageChanged);
        }

        internal WindowViewKnownDevice(KnownDevice deviceDisplayed) : this()
        {
            DeviceDisplayed = deviceDisplayed ?? throw new ArgumentNullException(nameof(deviceDisplayed));

            // DeviceDisplayed was still null while this() ran, so the PIN flag read false then.
            // Raising the change makes bindings read it again.
            NotifyPropertyChanged(nameof(DeviceDisplayedPINCodeStored));

            if (DeviceDisplayed.AuthEntry != null)
            {
                AuthEntries.Add(new DeviceEntryViewModel(new DeviceEntry(DeviceDisplayed.AuthEntry.Id, DeviceDisplayed.AuthEntry.Certificate, DeviceDisplayed.AuthEntry.CertificateDeviceEncoded)));
            }
            else
            {
                // When no certificate exists, an info entry stands in, so each list always holds
                // exactly one item.
                AuthEntries.Add(new DeviceEntryViewModel(DeviceEntryViewModel.Types.Info, true, "rkCertNotSet"));
            }

            if (DeviceDisplayed.SignEntry != null)
            {
                SignEntries.Add(new DeviceEntryViewModel(new DeviceEntry(DeviceDisplayed.SignEntry.Id, DeviceDisplayed.SignEntry.Certificate, DeviceDisplayed.SignEntry.CertificateDeviceEncoded)));
            }
            else
            {
                SignEntries.Add(new DeviceEntryViewModel(DeviceEntryViewModel.Types.Info, true, "rkCertNotSet"));
            }
            Devices.Add(new DeviceViewModel(DeviceViewModel.Types.Info, false, DeviceDisplayed.DeviceId));
            // The SelectedDevice setter also selects the first auth and sign entries, so both
            // lists must be filled before this line.
            SelectedDevice = Devices[0];
        }

        #endregion Init

        internal static bool? ShowAsDialog(Window parentWindow, KnownDevice displayedDevice)
        {
            var view = new WindowViewKnownDevice(displayedDevice)
            {
                Owner = parentWindow
            };
            // Without configuration, the property initializer's copy of the defaults is used
            // unchanged.
            if(App.Configuration != null)
                view.CurrentWindowState = App.Configuration.GetWindowSettings(DefaultWindowSettingsName, DefaultWindowSettings); //load position and size
            view.Left = view.CurrentWindowState.Left;
            view.Top = view.CurrentWindowState.Top;
            view.Height = view.CurrentWindowState.Height;
            view.Width = view.CurrentWindowState.Width;
            view.WindowState = view.CurrentWindowState.State;
            view.WindowStartupLocation = view.CurrentWindowState.StartupLocation;
            WindowModalHelper.ShowBlockParent(view);
            // The dialog's outcome is not carried by this return value. It reaches the caller
            // through ResultAction.
            return false;
        }

        /// <summary>
        /// A separate object with the default values copied in, so the state changes made later
        /// never alter DefaultWindowSettings.
        /// </summary>
        public WindowSettings CurrentWindowState { get; set; } = new()
        {
            Left = DefaultWindowSettings.Left,
            Top = DefaultWindowSettings.Top,
            Height = DefaultWindowSettings.Height,
            Width = DefaultWindowSettings.Width,
            State = DefaultWindowSettings.State,
            StartupLocation = DefaultWindowSettings.StartupLocation,
            IsClosed = DefaultWindowSettings.IsClosed
        };

        #region Properties

        private KnownDevice DeviceDisplayed { get; }

        /// <summary>
        /// False when there is no device or its PIN is null or empty. Only presence is exposed,
        /// never the PIN.
        /// </summary>
        public bool DeviceDisplayedPINCodeStored => !string.IsNullOrEmpty(DeviceDisplayed?.PINCode);

        #endregion Properties

        #region Observable Properties

        public System.Collections.ObjectModel.ObservableCollection<DeviceViewModel> Devices { get; } = new();

        public System.Collections.ObjectModel.ObservableCollection<DeviceEntryViewModel> AuthEntries { get; } = new();

        public System.Collections.ObjectModel.ObservableCollection<DeviceEntryViewModel> SignEntries { get; } = new();

        #endregion Observable Properties

        public bool? ModalDialogResult { get; private set; } = null;

        private void DefaultResultAction(bool? result)
        {
            // A null result is stored as false.
            ModalDialogResult = result ?? false;
        }

        private Action<bool?> ResultAction { get; set; }

        void IModalDialogWindowWithResultAction.SetDialogResultAction(Action<bool?> dialogResultAction)
        {
            // Null is rejected, so ResultAction stays non-null after this call.
            ResultAction = dialogResultAction ?? throw new ArgumentNullException(nameof(dialogResultAction));
        }

        #region Comboboxes property

        private DeviceViewModel _selectedDevice;
        public DeviceViewModel SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // Assigning the current value again raises no notification and does not reset the
                // entry selections.
                if (value == _selectedDevice)
                    return;

                _selectedDevice = value;
                NotifyPropertyChanged(nameof(SelectedDevice));
                // Clearing the device selection leaves the entry selections as they were.
                if(_selectedDevice != null)
                {
                    if (AuthEntries.Count > 0)
                        SelectedAuthEntry = AuthEntries[0];
                    if (SignEntries.Count > 0)
                        SelectedSignEntry = SignEntries[0];
                }
            }
        }

        private DeviceEntryViewModel _selectedAuthEntry;
        public DeviceEntryViewModel SelectedAuthEntry
        {
            get => _selectedAuthEntry;
            set
            {
                if (value == _selectedAuthEntry)
                    return;

                _selectedAuthEntry = value;
                NotifyPropertyChanged(nameof(SelectedAuthEntry));
            }
        }


        private DeviceEntryViewModel _selectedSignEntry;
        public DeviceEntryViewModel SelectedSignEntry
        {
            get => _selectedSignEntry;
            set
            {
                if (value == _selectedSignEntry)
                    return;

                _selectedSignEntry = value;
                NotifyPropertyChanged(nameof(SelectedSignEntry));
            }
        }
        #endregion Comboboxes property

        #region Button "OK"

        public IRelayCommand CommandClose { get; }

        //Button "OK" on Click
        public void CommandCloseExecute()
        {
            // Clicks after the first are ignored.
            if (_resultActionCalled == false)
            {
                _resultActionCalled = true;
                // Reports true before Close(), so the flag is already set when Window_Closed runs.
                ResultAction?.Invoke(true);
                Close();
            }
        }

        #endregion Button "OK"

        #region Window state and size

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Minimized is never stored, so a reopened window does not start minimized. For
            // example, Maximized then Minimized keeps Maximized.
            if (WindowState != WindowState.Minimized)
                CurrentWindowState.State = WindowState;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // RestoreBounds gives the normal-state bounds even when maximized, so the saved size
            // is the size the window restores to.
            CurrentWindowState.Left = RestoreBounds.Left;
            CurrentWindowState.Top = RestoreBounds.Top;
            CurrentWindowState.Height = RestoreBounds.Height;
            CurrentWindowState.Width = RestoreBounds.Width;
        }

        #endregion Window state and size

        #region Window closed

        private void Window_Closed(object sender, EventArgs e)
        {
            WeakEventManager<Languages, LanguageChangedEventArgs>.RemoveHandler(null, "LanguageChanged", LanguageChanged);

            if (App.Configuration != null)
            {
                // After the first close, later showings use the saved Left and Top instead of
                // centering on the owner.
                if (CurrentWindowState.StartupLocation != WindowStartupLocation.Manual)
                    CurrentWindowState.StartupLocation = WindowStartupLocation.Manual;

                App.Configuration.SetWindowSetting(DefaultWindowSettingsName, CurrentWindowState, DefaultWindowSettings); //save position and size
                App.Configuration.Save();
            }

            // A close by any other path, such as the title-bar button, reports false once.
            if (_resultActionCalled == false)
            {
                _resultActionCalled = true;
                ResultAction?.Invoke(false);
            }
        }

        #endregion Window closed

        #region Change language

        /// <summary>
        /// Nothing to do here, since bound strings refresh themselves. The subscription exists only
        /// so this handler can be attached and removed.
        /// </summary>
        private void LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            //Strings will be updated by binding
        }

        #endregion Change language

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when the argument is omitted. Every call
        /// here passes a name explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        #endregion INotifyPropertyChanged
    }
}
