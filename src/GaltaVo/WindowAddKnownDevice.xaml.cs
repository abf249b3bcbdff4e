/*
 * Presents a modal window that lists connected devices, lets the user pick a device with its
 * authentication and signing certificate entries, enter its PIN, and store the result as a known
 * device in the application configuration. Opening the window starts the refresh command; its
 * result is handled in a property-changed handler on the command's ExecutionTask, which fills
 * Devices, selects the first one, and retries after the configured poll interval while nothing is
 * found. Selecting a device preselects the entries remembered for it in configuration and decides
 * which inputs are enabled. The save command lists devices again, reloads the chosen entries,
 * verifies the PIN on the device and encrypts it; its completion handler adds the known device,
 * reports true and closes. The two commands block each other while running, and a shared flag lets
 * the result action fire at most once, whether the window is saved, cancelled or closed.
 */
using CommunityToolkit.Common;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using TalbeRa.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace GaltaVo
{
	public partial class WindowAddKnownDevice : Window, INotifyPropertyChanged, IModalDialogWindow, IModalDialogWindowWithResultAction
	{
		/// <summary>
		/// Key under which size, position and state of this window are read from and written to the
		/// configuration.
		/// </summary>
		private const string DefaultWindowSettingsName = "knownDevicesAdd";
		/// <summary>
		/// Fallback settings when the configuration has none stored; CenterOwner places the first
		/// opening over the parent window.
		/// </summary>
		private static readonly WindowSettings DefaultWindowSettings = new WindowSettings
		{
			Height = 478.0,
			Width = 600.0,
			Left = 0.0,
			Top = 0.0,
			State = WindowState.Normal,
			StartupLocation = WindowStartupLocation.CenterOwner,
			IsClosed = false
		};

		private static readonly Logger _logger = LogManager.GetLog("C:\\develop\\projects\\git\\talbera\\GaltaVo\\WindowAddKnownDevice.xaml.cs");

		/// <summary>
		/// With a device id, only that device is offered, for changing its pairing.
		/// </summary>
		internal static bool? ShowAsDialog(Window parentWindow, string deviceId = null)
		{
			// The filter is set before any refresh runs, so the first device list is already
			// restricted to that id.
			var wnd = new WindowAddKnownDevice
			{
				Owner = parentWindow,
				_deviceIdFilter = deviceId
			};
			// Without a configuration the window keeps the defaults copied into CurrentWindowState
			// by its initializer.
			if (App.Configuration != null)
			{
				wnd.CurrentWindowState = App.Configuration.GetWindowSettings(DefaultWindowSettingsName, DefaultWindowSettings);
			}
			// Stored bounds and state are applied before the window is shown, so it opens where it
			// was last closed.
			wnd.Left = wnd.CurrentWindowState.Left;
			wnd.Top = wnd.CurrentWindowState.Top;
			wnd.Height = wnd.CurrentWindowState.Height;
			wnd.Width = wnd.CurrentWindowState.Width;
			wnd.WindowState = wnd.CurrentWindowState.State;
			wnd.WindowStartupLocation = wnd.CurrentWindowState.StartupLocation;
			WindowModalHelper.ShowBlockParent(wnd);
			return false;
		}

		/// <summary>
		/// Device id to keep when filtering the refreshed list, compared case-insensitively; null
		/// keeps every device.
		/// </summary>
		private string _deviceIdFilter;

		private DeviceViewModel _selectedDevice;

		/// <summary>
		/// Setting a different device rebuilds the dependent state: selection flags, preselected
		/// entries, PIN watermark, the cleared PIN box and both commands' CanExecute.
		/// </summary>
		public DeviceViewModel SelectedDevice
		{
			get => _selectedDevice;
			set
			{
				if (value != _selectedDevice)
				{
					_selectedDevice = value;
					// All inputs start disabled, so a null device or one without entries leaves
					// nothing editable.
					PincodeIsEnabled = false;
					AuthEntrySelectionIsEnabled = false;
					SignEntrySelectionIsEnabled = false;
					if (_selectedDevice != null)
					{
						var entryCount = _selectedDevice?.Entries?.Count ?? 0;
						if (entryCount > 0)
						{
							// Stored known-device record for this id, or null when the device is
							// new; it supplies the previously chosen entries.
							var knownDevice = App.Configuration.KnownDevices.GetDeviceByID(_selectedDevice.Id);

							// Auth certificate choice
							if (_selectedDevice?.AuthEntries != null && (_selectedDevice?.AuthEntries.Count ?? 0) > 0)
							{
								var idx = 0;
								// A choice is offered only with two or more entries; with exactly
								// one, that entry is taken at index 0.
								AuthEntrySelectionIsEnabled = (_selectedDevice?.AuthEntries.Count ?? 0) > 1;
								if (AuthEntrySelectionIsEnabled && !string.IsNullOrEmpty(knownDevice?.AuthEntry?.Id))
								{
									// Finds the Core entry whose model id equals the stored auth
									// entry id, ignoring case; FindIndex returns -1 when there is
									// none.
									idx = _selectedDevice.AuthEntries.FindIndex(item => item.ModelType == DeviceEntryViewModel.Types.Core && item.Model != null && string.Equals(item.Model.Id, knownDevice.AuthEntry.Id, StringComparison.OrdinalIgnoreCase));
								}
								// Falls back to the first entry when the stored entry is absent,
								// e.g. FindIndex gives -1 after the certificate was removed from
								// the device.
								if (idx < 0 || idx >= (_selectedDevice?.AuthEntries.Count ?? 0))
								{
									idx = 0;
								}
								SelectedAuthEntry = _selectedDevice.AuthEntries[idx];
							}

							// Sign certificate choice
							if (_selectedDevice?.SignEntries != null && (_selectedDevice?.SignEntries.Count ?? 0) > 0)
							{
								var idx = 0;
								// Same preselection as for auth entries, using the stored sign
								// entry id and the SignEntries list.
								SignEntrySelectionIsEnabled = (_selectedDevice?.SignEntries.Count ?? 0) > 1;
								if (SignEntrySelectionIsEnabled && !string.IsNullOrEmpty(knownDevice?.SignEntry?.Id))
								{
									idx = _selectedDevice.SignEntries.FindIndex(item => item.ModelType == DeviceEntryViewModel.Types.Core && item.Model != null && string.Equals(item.Model.Id, knownDevice.SignEntry.Id, StringComparison.OrdinalIgnoreCase));
								}
								if (idx < 0 || idx >= (_selectedDevice?.SignEntries.Count ?? 0))
								{
									idx = 0;
								}
								SelectedSignEntry = _selectedDevice.SignEntries[idx];
							}

							// PIN entry opens only with more than one entry; e.g. a Core device
							// with a single entry keeps it disabled.
							PincodeIsEnabled = entryCount > 1;
							// Enabled: the key depends on whether the device is already known.
							// Disabled: a Core device with fewer than two entries gets
							// rkErrorCertsNotFound, anything else, such as the searching
							// placeholder, gets rkErrorDeviceRequired.
							PincodeWatermarkResourceKey = PincodeIsEnabled ? (knownDevice != null ? "rkPincodeEnterKnownDevice" : "rkPincodeEnter") : (_selectedDevice.ModelType == DeviceViewModel.Types.Core && entryCount < 2 ? "rkErrorCertsNotFound" : "rkErrorDeviceRequired");
						}
					}
					// Notifies after entries and flags are set, so bindings read the finished
					// state for the new device.
					NotifyPropertyChanged();

					// A PIN typed for the previous device is discarded whenever the selection
					// changes.
					pcPincode.Clear();

					// Save depends on the selected device and its entries, so both commands
					// re-evaluate CanExecute.
					CommandRefreshAsync.NotifyCanExecuteChanged();
					CommandSaveAsync.NotifyCanExecuteChanged();
				}
			}
		}

		private bool _deviceSelectionIsEnabled;

		public bool DeviceSelectionIsEnabled
		{
			get => _deviceSelectionIsEnabled;
			set
			{
				if (value != _deviceSelectionIsEnabled)
				{
					_deviceSelectionIsEnabled = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Reads and writes go to the selected device model; with no device selected the value is
		/// dropped.
		/// </summary>
		public DeviceEntryViewModel SelectedAuthEntry
		{
			get => _selectedDevice?.SelectedAuthEntry;
			set
			{
				if (_selectedDevice != null)
				{
					var idx = -1;
					// Coupling applies only when a sign choice is offered: an auth entry with the
					// Constants.OidGostRK2015 algorithm pulls the same object into the sign
					// selection, or the first sign entry when it is not in SignEntries.
					if (SignEntrySelectionIsEnabled)
					{
						if (value != null && value.IsValid && value.Model.KeyAlgorithmOID.Equals(Constants.OidGostRK2015))
						{
							idx = _selectedDevice.SignEntries.FindIndex(item => value == item);
							if (idx < 0)
							{
								idx = 0;
							}
						}
						// The value does not carry that algorithm but the previous auth entry did,
						// so the sign selection is reset to the first entry. This reads the old
						// selection because the new one is stored afterwards.
						if (idx < 0)
						{
							var selected = _selectedDevice.SelectedAuthEntry;
							if (selected != null && selected.IsValid && selected.Model.KeyAlgorithmOID.Equals(Constants.OidGostRK2015))
							{
								idx = 0;
							}
						}
					}
					_selectedDevice.SelectedAuthEntry = value;
					NotifyPropertyChanged();
					// Example: AuthEntries [A, B] and SignEntries [S, A] with A of that algorithm;
					// choosing A gives idx 1 and the sign selection becomes A too.
					if (idx >= 0)
					{
						_selectedDevice.SelectedSignEntry = _selectedDevice.SignEntries[idx];
						NotifyPropertyChanged(nameof(SelectedSignEntry));
					}
				}
				CommandSaveAsync.NotifyCanExecuteChanged();
			}
		}

		private bool _authEntrySelectionIsEnabled;

		public bool AuthEntrySelectionIsEnabled
		{
			get => _authEntrySelectionIsEnabled;
			set
			{
				if (value != _authEntrySelectionIsEnabled)
				{
					_authEntrySelectionIsEnabled = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Mirror of SelectedAuthEntry: a sign entry with the Constants.OidGostRK2015 algorithm
		/// pulls the auth selection to the same object, or to the first auth entry.
		/// </summary>
		public DeviceEntryViewModel SelectedSignEntry
		{
			get => _selectedDevice?.SelectedSignEntry;
			set
			{
				if (_selectedDevice != null)
				{
					var idx = -1;
					if (AuthEntrySelectionIsEnabled)
					{
						if (value != null && value.IsValid && value.Model.KeyAlgorithmOID.Equals(Constants.OidGostRK2015))
						{
							idx = _selectedDevice.AuthEntries.FindIndex(item => value == item);
							if (idx < 0)
							{
								idx = 0;
							}
						}
						if (idx < 0)
						{
							var selected = _selectedDevice.SelectedSignEntry;
							if (selected != null && selected.IsValid && selected.Model.KeyAlgorithmOID.Equals(Constants.OidGostRK2015))
							{
								idx = 0;
							}
						}
					}
					_selectedDevice.SelectedSignEntry = value;
					NotifyPropertyChanged();
					if (idx >= 0)
					{
						_selectedDevice.SelectedAuthEntry = _selectedDevice.AuthEntries[idx];
						NotifyPropertyChanged(nameof(SelectedAuthEntry));
					}
				}
				CommandSaveAsync.NotifyCanExecuteChanged();
			}
		}

		private bool _signEntrySelectionIsEnabled;

		public bool SignEntrySelectionIsEnabled
		{
			get => _signEntrySelectionIsEnabled;
			set
			{
				if (value != _signEntrySelectionIsEnabled)
				{
					_signEntrySelectionIsEnabled = value;
					NotifyPropertyChanged();
				}
			}
		}

		public ObservableCollection<DeviceViewModel> Devices { get; } = new ObservableCollection<DeviceViewModel>();

		/// <summary>
		/// A fresh copy of the defaults, so the state and bounds stored on close never change the
		/// shared static DefaultWindowSettings.
		/// </summary>
		public WindowSettings CurrentWindowState { get; set; } = new WindowSettings
		{
			Left = DefaultWindowSettings.Left,
			Top = DefaultWindowSettings.Top,
			Height = DefaultWindowSettings.Height,
			Width = DefaultWindowSettings.Width,
			State = DefaultWindowSettings.State,
			StartupLocation = DefaultWindowSettings.StartupLocation,
			IsClosed = DefaultWindowSettings.IsClosed
		};

		private WindowAddKnownDevice()
		{
			// Concurrent executions are allowed, so the refresh completion handler can start the
			// next poll. Flowing exceptions to the task scheduler keeps faults out of ExecuteAsync
			// callers; the ExecutionTask handlers report them instead.
			CommandCancel = new RelayCommand(CommandCancelExecute);
			CommandRefreshAsync = new AsyncRelayCommand<int>(CommandRefreshAsyncExecute, CommandRefreshAsyncCanExecute, AsyncRelayCommandOptions.AllowConcurrentExecutions | AsyncRelayCommandOptions.FlowExceptionsToTaskScheduler);
			CommandSaveAsync = new AsyncRelayCommand(CommandSaveAsyncExecute, CommandSaveAsyncCanExecute, AsyncRelayCommandOptions.AllowConcurrentExecutions | AsyncRelayCommandOptions.FlowExceptionsToTaskScheduler);
			InitializeComponent();

			ResultAction = DefaultResultAction;
			// Weak subscriptions keep the commands and the static language event from holding the
			// window alive; they are removed again in Window_Closed.
			WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(CommandRefreshAsync, nameof(INotifyPropertyChanged.PropertyChanged), CommandRefreshAsync_PropertyChanged);
			WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(CommandSaveAsync, nameof(INotifyPropertyChanged.PropertyChanged), CommandSaveAsync_PropertyChanged);
			// A null source subscribes to the static Languages.LanguageChanged event.
			WeakEventManager<Languages, LanguageChangedEventArgs>.AddHandler(null, nameof(Languages.LanguageChanged), LanguageChanged);
		}

		public IAsyncRelayCommand<int> CommandRefreshAsync { get; }

		/// <summary>
		/// Shows a searching placeholder, optionally waits pollDelay milliseconds, then returns
		/// devices with their entries. The dictionary is consumed and disposed in the ExecutionTask
		/// handler.
		/// </summary>
		private async Task<DeviceReferenceDictionary> CommandRefreshAsyncExecute(int pollDelay, CancellationToken cancellationToken)
		{
			// The placeholder is an Info device with one Failed entry; selecting it leaves the PIN
			// and entry inputs disabled while the search runs.
			Devices.Clear();
			var item = new DeviceViewModel(DeviceViewModel.Types.Info, true, "rkSearchingDevices");
			item.Entries.Clear();
			item.Entries.Add(new DeviceEntryViewModel(DeviceEntryViewModel.Types.Failed, true, "rkActionConnectDevice"));
			Devices.Add(item);

			SelectedDevice = Devices[0];
			// Yields so the placeholder can be displayed before the listing work begins.
			await Task.Yield();

			if (pollDelay > 0)
			{
				await Task.Delay(pollDelay, cancellationToken);
			}

			// A cancel during or right after the delay ends the run before the device query
			// starts.
			cancellationToken.ThrowIfCancellationRequested();

			try
			{
				return await App.CurrentContext.DeviceDataProvider.ListDevicesWithEntries(null, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				// Any listing failure is wrapped with a resource key so the completion handler can
				// show a translated error.
				throw new TranslatableException("rkErrorDevicesList", string.Empty, e);
			}
		}

		private bool CommandRefreshAsyncCanExecute(int pollDelay)
		{
			// Neither command may start while either is running.
			return !CommandRefreshAsync.IsRunning && !CommandSaveAsync.IsRunning;
		}

		/// <summary>
		/// Runs on IsRunning changes to toggle the inputs, and on ExecutionTask changes to consume
		/// a finished refresh.
		/// </summary>
		private void CommandRefreshAsync_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender == CommandRefreshAsync)
			{
				if (e.PropertyName == nameof(CommandRefreshAsync.IsRunning))
				{
					CommandRefreshAsync.NotifyCanExecuteChanged();
					CommandSaveAsync.NotifyCanExecuteChanged();
					// While searching everything is locked; afterwards the flags are recomputed
					// from the new selection as in the SelectedDevice setter.
					if (CommandRefreshAsync.IsRunning)
					{
						DeviceSelectionIsEnabled = false;
						PincodeIsEnabled = false;
						PincodeWatermarkResourceKey = "rkActionConnectDevice";
						AuthEntrySelectionIsEnabled = false;
						SignEntrySelectionIsEnabled = false;
					}
					else
					{
						// Device selection opens only with at least two devices, so a single found
						// device is fixed.
						DeviceSelectionIsEnabled = Devices != null && Devices.Count > 1;
						PincodeIsEnabled = SelectedDevice != null && SelectedDevice.ModelType == DeviceViewModel.Types.Core && SelectedDevice?.Entries != null && SelectedDevice.Entries.Count > 1;
						PincodeWatermarkResourceKey = !PincodeIsEnabled ? ((SelectedDevice.ModelType != DeviceViewModel.Types.Core || (SelectedDevice?.Entries != null && SelectedDevice.Entries.Count >= 2)) ? "rkErrorDeviceRequired" : "rkErrorCertsNotFound") : (App.Configuration.KnownDevices.GetDeviceByID(SelectedDevice?.Id) != null ? "rkPincodeEnterKnownDevice" : "rkPincodeEnter");
						AuthEntrySelectionIsEnabled = PincodeIsEnabled && SelectedDevice?.AuthEntries != null && SelectedDevice.AuthEntries.Count > 1;
						SignEntrySelectionIsEnabled = PincodeIsEnabled && SelectedDevice?.SignEntries != null && SelectedDevice.SignEntries.Count > 1;
					}
				}
				else if (e.PropertyName == nameof(CommandRefreshAsync.ExecutionTask))
				{
					// Only a completed task is handled; the first notification for a new run
					// carries a task still in progress.
					var task = ((AsyncRelayCommand<int>)sender).ExecutionTask;
					if (task != null && task.IsCompleted)
					{
						try
						{
							// Faults and cancellation are rethrown so the outer catch logs and
							// reports them along one path.
							if (task.IsFaulted || task.IsCanceled)
							{
								if (task.Exception != null)
								{
									throw task.Exception;
								}

								if (task.IsCanceled)
								{
									throw new OperationCanceledException();
								}
								throw new Exception("Unexpected error: no exception in faulted task");
							}

							var result = task.GetResultOrDefault() as DeviceReferenceDictionary;
							if (result == null)
							{
								throw new Exception("Unexpected error: result is null or not castable");
							}

							try
							{
								Devices.Clear();
								// Keeps the entries whose device id matches the filter
								// case-insensitively; with no filter every entry is kept.
								var found = result.Where(item => _deviceIdFilter == null || string.Equals(item.Key.Value.Id, _deviceIdFilter, StringComparison.OrdinalIgnoreCase)).ToList();
								if (found.Count < 1)
								{
									// With a positive poll interval an empty result starts a new
									// refresh delayed by that interval; the return still runs the
									// finally that disposes result.
									if (App.Configuration.DevicesPollInterval > 0)
									{
										// No devices found and no error happened, retry after delay
										_ = CommandRefreshAsync.ExecuteAsync(App.Configuration.DevicesPollInterval);
										return;
									}
									// Without polling a Failed placeholder is shown, so Devices[0]
									// below always exists.
									Devices.Add(new DeviceViewModel(DeviceViewModel.Types.Failed, true, "rkErrorDevicesNotFound"));
								}
								foreach (var item in found)
								{
									Devices.Add(new DeviceViewModel(item.Key, item.Value));
								}
								// Selecting the first device runs the setter's preselection and
								// input rules.
								SelectedDevice = Devices[0];
							}
							catch
							{
								// On a failure while building the list, a Failed placeholder
								// replaces any partial list before the error is rethrown to the
								// outer catch.
								Devices.Clear();
								Devices.Add(new DeviceViewModel(DeviceViewModel.Types.Failed, true, "rkErrorDevicesNotFound"));
								SelectedDevice = Devices[0];
								throw;
							}
							finally
							{
								// The dictionary is disposed on every path once its content has
								// been turned into view models.
								result.Dispose();
							}
						}
						catch (Exception ex)
						{
							// Exceptions with a resource key are logged as warnings;
							// rkErrorCanceled is logged but no message box is shown. Others are
							// reported as rkErrorInternal and logged as errors.
							var (rk, msg) = TranslatableException.QueryContents(ex);
							if (!string.IsNullOrEmpty(rk))
							{
								_logger.Warn($"{nameof(CommandRefreshAsync)} failed: {Languages.Translated(rk)}{Environment.NewLine}{msg}");
								if (rk.Equals("rkErrorCanceled"))
								{
									rk = string.Empty;
								}
							}
							else
							{
								rk = "rkErrorInternal";
								_logger.Error($"{nameof(CommandRefreshAsync)} failed: {Languages.Translated(rk)}{Environment.NewLine}{msg}");
							}
							if (!string.IsNullOrEmpty(rk))
							{
								WindowMessageBox.ShowError(this, rk);
							}
						}
					}
				}
			}
		}

		public IAsyncRelayCommand CommandSaveAsync { get; }

		/// <summary>
		/// Validates the selection, confirms an overwrite, checks the device is still connected,
		/// reloads the chosen entries, verifies the PIN and returns the new record with the
		/// encrypted PIN.
		/// </summary>
		private async Task<KnownDevice> CommandSaveAsyncExecute(CancellationToken cancellationToken)
		{
			await Task.Yield();

			// Guards against running for the placeholder or a Failed entry, which are not Core
			// devices.
			if (SelectedDevice == null || string.IsNullOrEmpty(SelectedDevice.Id) || SelectedDevice.ModelType != DeviceViewModel.Types.Core)
			{
				throw new Exception("Invalid type of device is allowed to be selected");
			}

			cancellationToken.ThrowIfCancellationRequested();

			// An existing record for this id is replaced only after the user confirms; a refusal
			// ends the save as cancelled.
			if (App.Configuration.KnownDevices.GetDeviceByID(SelectedDevice.Id) != null &&
				await WindowMessageBox.ShowConfirmationWithFormatAsync(this, "rkKnownDeviceOverwriteConfirm", SelectedDevice.Id) != true)
			{
				throw new OperationCanceledException($"User denied known device overwrite: {SelectedDevice.Id}");
			}

			if (SecurePassword == null || SecurePassword.Length < 1)
			{
				throw new TranslatableException("rkErrorPincodeInvalid", "empty");
			}

			DeviceReferenceList connectedDevices;
			try
			{
				// The device list is read again so a device unplugged since the refresh is caught
				// before the PIN is sent.
				connectedDevices = await App.CurrentContext.DeviceDataProvider.ListDevices(cancellationToken).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				throw new TranslatableException("rkErrorDevicesList", string.Empty, e);
			}

			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				DeviceReference requiredDevice = null;
				// Matches by id, ignoring case, as the filter and the preselection do.
				if (connectedDevices != null && connectedDevices.Count >= 1)
				{
					requiredDevice = connectedDevices.FirstOrDefault(item => SelectedDevice.Id.Equals(item.Value.Id, StringComparison.OrdinalIgnoreCase));
				}
				if (requiredDevice == null)
				{
					throw new TranslatableException("rkErrorDeviceNotFound", SelectedDevice.Id);
				}

				cancellationToken.ThrowIfCancellationRequested();
				DeviceEntry authEntry = null;
				if (SelectedAuthEntry != null && SelectedAuthEntry.IsValid)
				{
					// Each entry is reloaded from the device by id and encoded certificate; a
					// chosen entry missing on the device aborts the save.
					authEntry = await requiredDevice.Value.GetEntryById(SelectedAuthEntry.Model.Id, SelectedAuthEntry.Model.CertificateDeviceEncoded, cancellationToken);
					if (authEntry == null)
					{
						throw new TranslatableException("rkErrorAuthCertNotFound", $"{SelectedDevice.Id}:{SelectedAuthEntry.Model.Id}");
					}
				}

				DeviceEntry signEntry = null;
				if (SelectedSignEntry != null && SelectedSignEntry.IsValid)
				{
					signEntry = await requiredDevice.Value.GetEntryById(SelectedSignEntry.Model.Id, SelectedSignEntry.Model.CertificateDeviceEncoded, cancellationToken);
					if (signEntry == null)
					{
						throw new TranslatableException("rkErrorSignCertNotFound", $"{SelectedDevice.Id}:{SelectedSignEntry.Model.Id}");
					}
				}

				// At least one of the two entries must be found, matching the CanExecute rule.
				if (authEntry == null && signEntry == null)
				{
					throw new TranslatableException("rkErrorCertsList", $"configured entries not found: {SelectedDevice.Id}");
				}

				cancellationToken.ThrowIfCancellationRequested();

				// A PIN the device rejects aborts the save with rkErrorPincodeInvalid, which makes
				// the completion handler focus the PIN box.
				if (!await requiredDevice.Value.VerifyPIN(pcPincode.Password, cancellationToken).ConfigureAwait(false))
				{
					throw new TranslatableException("rkErrorPincodeInvalid", SelectedDevice.Id);
				}

				string encryptedPincode;
				try
				{
					// Encryption failures are wrapped with a translatable key like the other
					// errors here.
					encryptedPincode = PincodeEncrypter.StringEncrypt(pcPincode.Password, null);
				}
				catch (Exception e)
				{
					throw new TranslatableException("rkErrorPincodeProcessing", SelectedDevice.Id, e);
				}

				return new KnownDevice(requiredDevice.Value, authEntry, signEntry, encryptedPincode);
			}
			finally
			{
				// The device list is disposed whether the save returns or throws.
				connectedDevices?.Dispose();
			}
		}

		/// <summary>
		/// Save requires no running command, a Core device, at least one valid entry and a
		/// non-empty SecurePassword.
		/// </summary>
		private bool CommandSaveAsyncCanExecute()
		{
			if (CommandRefreshAsync.IsRunning || CommandSaveAsync.IsRunning)
			{
				return false;
			}
			if (SelectedDevice == null || SelectedDevice.ModelType != DeviceViewModel.Types.Core)
			{
				return false;
			}
			if ((SelectedAuthEntry == null || !SelectedAuthEntry.IsValid) && (SelectedSignEntry == null || !SelectedSignEntry.IsValid))
			{
				return false;
			}
			return SecurePassword != null && SecurePassword.Length > 0;
		}

		/// <summary>
		/// Locks the inputs while saving; on completion it stores the record and closes, or reports
		/// the error.
		/// </summary>
		private void CommandSaveAsync_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender == CommandSaveAsync)
			{
				if (e.PropertyName == nameof(CommandSaveAsync.IsRunning))
				{
					CommandRefreshAsync.NotifyCanExecuteChanged();
					CommandSaveAsync.NotifyCanExecuteChanged();
					if (CommandSaveAsync.IsRunning)
					{
						DeviceSelectionIsEnabled = false;
						PincodeIsEnabled = false;
						AuthEntrySelectionIsEnabled = false;
						SignEntrySelectionIsEnabled = false;
					}
					else
					{
						// Restores the same enablement rules used after a refresh, without
						// changing the watermark.
						DeviceSelectionIsEnabled = Devices != null && Devices.Count > 1;
						PincodeIsEnabled = SelectedDevice != null && SelectedDevice.ModelType == DeviceViewModel.Types.Core && SelectedDevice?.Entries != null && SelectedDevice.Entries.Count > 1;
						AuthEntrySelectionIsEnabled = PincodeIsEnabled && SelectedDevice?.AuthEntries != null && SelectedDevice.AuthEntries.Count > 1;
						SignEntrySelectionIsEnabled = PincodeIsEnabled && SelectedDevice?.SignEntries != null && SelectedDevice.SignEntries.Count > 1;
					}
				}
				else if (e.PropertyName == nameof(CommandSaveAsync.ExecutionTask))
				{
					var task = ((AsyncRelayCommand)sender).ExecutionTask;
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

								if (task.IsCanceled)
								{
									throw new OperationCanceledException();
								}
								throw new Exception("Unexpected error: no exception in faulted task");
							}

							var result = task.GetResultOrDefault() as KnownDevice;
							if (result == null)
							{
								throw new Exception("Unexpected error: KnownDevice is null or not castable");
							}

							// The record is added to the configuration here, after the save task
							// has finished.
							App.Configuration.KnownDevices.AddDevice(result, false);
							// The result is delivered once; a later Window_Closed sees the flag
							// and does not report false.
							if (!_resultActionCalled)
							{
								_resultActionCalled = true;
								ResultAction?.Invoke(true);
							}
							Close();
						}
						catch (Exception ex)
						{
							var (rk, msg) = TranslatableException.QueryContents(ex);
							if (!string.IsNullOrEmpty(rk))
							{
								_logger.Warn($"{nameof(CommandSaveAsync)} failed: {Languages.Translated(rk)}{Environment.NewLine}{msg}");
								if (rk.Equals("rkErrorCanceled"))
								{
									rk = string.Empty;
								}
							}
							else
							{
								rk = "rkErrorInternal";
								_logger.Error($"{nameof(CommandSaveAsync)} failed: {Languages.Translated(rk)}{Environment.NewLine}{msg}");
							}
							if (!string.IsNullOrEmpty(rk))
							{
								WindowMessageBox.ShowError(this, rk);
								// After a rejected PIN the password box gets focus for another
								// attempt.
								if (rk.Equals("rkErrorPincodeInvalid"))
								{
									pcPincode.Focus();
								}
							}
						}
					}
				}
			}
		}

		public IRelayCommand CommandCancel { get; }

		/// <summary>
		/// Reports false and closes only the first time; once a result was delivered it does
		/// nothing.
		/// </summary>
		public void CommandCancelExecute()
		{
			if (!_resultActionCalled)
			{
				_resultActionCalled = true;
				ResultAction?.Invoke(false);
				Close();
			}
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			// The first refresh starts with no delay once the window handle exists.
			_ = CommandRefreshAsync.ExecuteAsync(0);
		}

		// Store last window state
		private void Window_StateChanged(object sender, EventArgs e)
		{
			// A minimized state is not stored, so the window never reopens minimized.
			if (WindowState != WindowState.Minimized)
			{
				CurrentWindowState.State = WindowState;
			}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// RestoreBounds holds the normal-state bounds, so a maximized window still saves a
			// usable size and position.
			CurrentWindowState.Left = RestoreBounds.Left;
			CurrentWindowState.Top = RestoreBounds.Top;
			CurrentWindowState.Height = RestoreBounds.Height;
			CurrentWindowState.Width = RestoreBounds.Width;
		}

		private bool _pincodeIsEnabled;

		public bool PincodeIsEnabled
		{
			get => _pincodeIsEnabled;
			set
			{
				if (value != _pincodeIsEnabled)
				{
					_pincodeIsEnabled = value;
					NotifyPropertyChanged();
				}
			}
		}

		private string _pincodeWatermarkResourceKey = "rkPincodeEnter";

		public string PincodeWatermarkResourceKey
		{
			get => _pincodeWatermarkResourceKey;
			set
			{
				if (!_pincodeWatermarkResourceKey.Equals(value))
				{
					_pincodeWatermarkResourceKey = value;
					NotifyPropertyChanged();
				}
			}
		}

		private SecureString _securePassword;

		/// <summary>
		/// Each assignment re-evaluates the save command, whose CanExecute checks the length of
		/// this value.
		/// </summary>
		public SecureString SecurePassword
		{
			get => _securePassword;
			set
			{
				_securePassword = value;
				CommandSaveAsync.NotifyCanExecuteChanged();
			}
		}

		/// <summary>
		/// Unhooks handlers, persists window settings, ensures a result was reported, then cancels
		/// any running command and disposes its result.
		/// </summary>
		private async void Window_Closed(object sender, EventArgs e)
		{
			WeakEventManager<Languages, LanguageChangedEventArgs>.RemoveHandler(null, nameof(Languages.LanguageChanged), LanguageChanged);
			WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(CommandRefreshAsync, nameof(INotifyPropertyChanged.PropertyChanged), CommandRefreshAsync_PropertyChanged);
			WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(CommandSaveAsync, nameof(INotifyPropertyChanged.PropertyChanged), CommandSaveAsync_PropertyChanged);

			if (App.Configuration != null)
			{
				// Switching to Manual makes the next opening use the saved Left and Top instead of
				// centering on the owner.
				if (CurrentWindowState.StartupLocation != WindowStartupLocation.Manual)
				{
					CurrentWindowState.StartupLocation = WindowStartupLocation.Manual;
				}
				App.Configuration.SetWindowSetting(DefaultWindowSettingsName, CurrentWindowState, DefaultWindowSettings);
				App.Configuration.Save();
			}

			// Closing the window without saving or cancelling reports false.
			if (!_resultActionCalled)
			{
				_resultActionCalled = true;
				ResultAction?.Invoke(false);
			}

			// Yields before awaiting the running commands, so the close handler returns first.
			await Task.Yield();

			if (CommandRefreshAsync.IsRunning && CommandRefreshAsync.ExecutionTask != null)
			{
				try
				{
					// Requests cancellation through the command's token and waits for the run to
					// end; a result already produced is disposed because no handler will consume
					// it.
					CommandRefreshAsync.Cancel();
					await CommandRefreshAsync.ExecutionTask.ConfigureAwait(false);
					if (CommandRefreshAsync.ExecutionTask.GetResultOrDefault() is IDisposable disposable)
					{
						disposable.Dispose();
					}
				}
				catch (Exception ex)
				{
					_logger.Warn($"Failed to cancel {nameof(CommandRefreshAsync)}: {ex.Message}:{ex.StackTrace}");
				}
			}

			// Same cancellation and cleanup for a save still in progress.
			if (CommandSaveAsync.IsRunning && CommandSaveAsync.ExecutionTask != null)
			{
				try
				{
					CommandSaveAsync.Cancel();
					await CommandSaveAsync.ExecutionTask.ConfigureAwait(false);
					if (CommandSaveAsync.ExecutionTask.GetResultOrDefault() is IDisposable disposable)
					{
						disposable.Dispose();
					}
				}
				catch (Exception ex)
				{
					_logger.Warn($"Failed to cancel {nameof(CommandSaveAsync)}: {ex.Message}:{ex.StackTrace}");
				}
			}
		}

		/// <summary>
		/// Lets each device view model refresh its displayed text for the new language.
		/// </summary>
		private void LanguageChanged(object sender, LanguageChangedEventArgs e)
		{
			foreach (var device in Devices ?? Enumerable.Empty<DeviceViewModel>())
			{
				device?.UpdateDisplayed();
			}
		}

		#region IModalDialogWindow support

		public bool? ModalDialogResult { get; private set; }

		/// <summary>
		/// Used until SetDialogResultAction replaces it; a null result is stored as false.
		/// </summary>
		private void DefaultResultAction(bool? result)
		{
			ModalDialogResult = result ?? false;
		}

		private Action<bool?> ResultAction { get; set; }

		/// <summary>
		/// Shared by save, cancel and close so that ResultAction runs at most once.
		/// </summary>
		private bool _resultActionCalled = false;

		/// <summary>
		/// A null action is rejected, so ResultAction stays set once replaced.
		/// </summary>
		void IModalDialogWindowWithResultAction.SetDialogResultAction(Action<bool?> dialogResultAction)
		{
			ResultAction = dialogResultAction ?? throw new ArgumentNullException(nameof(dialogResultAction));
		}

		#endregion IModalDialogWindow support

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling property's name when none is passed.
		/// </summary>
		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
