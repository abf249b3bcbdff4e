/*
 * View model for one entry in a device list. A Core model wraps a real device and its DeviceEntry
 * items, while Failed and Info models only carry a message and one error entry. Entries holds
 * every entry; AuthEntries and SignEntries are filtered copies for the authentication and signing
 * combo boxes, built on first read and cached. Each of those lists falls back to a single Failed
 * entry when nothing passes its filter. UpdateDisplayed re-translates the model's own text and
 * then each entry's text after a language change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TalbeRa.Common;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System;

namespace GaltaVo
{
    public class DeviceViewModel : ObservableObject
    {
        #region Основные свойства
        /// <summary>
        /// Core comes only from the device constructor, Failed and Info only from the message
        /// constructor.
        /// </summary>
        public enum Types
        {
            Failed,
            Info,
            Core
        }
        public Types ModelType { get; }

        public string Id { get; } = string.Empty;

        public string ReaderName { get; } = string.Empty;

        private string _displayTextResourceKey = string.Empty;
        /// <summary>
        /// Ignored for Core models, for an unchanged key and for an empty key. The key is stored
        /// only after its translation succeeds, so a missing resource leaves both key and
        /// DisplayText as they were.
        /// </summary>
        public string DisplayTextResourceKey
        {
            get => _displayTextResourceKey;
            set
            {
                if (ModelType != Types.Core
                    && _displayTextResourceKey != value
                    && !string.IsNullOrEmpty(value))
                {
                    try
                    {
                        DisplayText = Languages.Translated(value);
                        SetProperty(ref _displayTextResourceKey, value);
                    }
                    catch (ResourceReferenceKeyNotFoundException)
                    {
                    }
                }
            }
        }

        private string _displayText = string.Empty;
        public string DisplayText
        {
            get => _displayText;
            private set => SetProperty(ref _displayText, value);
        }

        public List<DeviceEntryViewModel> Entries { get; } = new List<DeviceEntryViewModel>();

        /// <summary>
        /// A Core model keeps its "Id (ReaderName)" text; only non-Core models re-translate, and
        /// every entry in Entries is refreshed.
        /// </summary>
        public void UpdateDisplayed()
        {
            if (ModelType != Types.Core && !string.IsNullOrEmpty(DisplayTextResourceKey))
            {
                try
                {
                    DisplayText = Languages.Translated(DisplayTextResourceKey);
                }
                catch (ResourceReferenceKeyNotFoundException)
                {
                }
            }
            var items = this.Entries;
            foreach (var item in items ?? Enumerable.Empty<DeviceEntryViewModel>())
            {
                item.UpdateDisplayed();
            }
        }

        private DeviceEntryViewModel _selectedEntry;
        public DeviceEntryViewModel SelectedEntry
        {
            get => _selectedEntry;
            set => SetProperty(ref _selectedEntry, value);
        }
        #endregion

        #region Для ComboBox
        /// <summary>
        /// Keeps non-Core entries, such as the not-selected placeholder, and Core certificates that
        /// use the GOST 2015 key OID or are not signature certificates. A GOST 2015 certificate
        /// therefore appears in both this list and SignEntries. The list is built once, so later
        /// changes to Entries are not reflected. The first read also sets SelectedAuthEntry to the
        /// first item, raising its change notification.
        /// </summary>
        private List<DeviceEntryViewModel> _authEntries;
        public List<DeviceEntryViewModel> AuthEntries
        {
            get
            {
                if (_authEntries is null)
                {
                    _authEntries = new List<DeviceEntryViewModel>();
                    foreach (var item in Entries)
                    {
                        if (item is null)
                            continue;
                        if (item.ModelType != DeviceEntryViewModel.Types.Core
                            || ((item.Model is not null) && (item.Model.KeyAlgorithmOID.Equals(Constants.OidGostRK2015) || !item.Model.IsSignatureCertificate())))
                        {
                            _authEntries.Add(item);
                        }
                    }
                    if (_authEntries.Count == 0)
                        _authEntries.Add(new DeviceEntryViewModel(DeviceEntryViewModel.Types.Failed, true, "rkErrorCertsNotFound"));

                    SelectedAuthEntry = _authEntries[0];
                }
                return _authEntries;
            }
        }

        private DeviceEntryViewModel _selectedAuthEntry;
        public DeviceEntryViewModel SelectedAuthEntry
        {
            get => _selectedAuthEntry;
            set => SetProperty(ref _selectedAuthEntry, value);
        }

        /// <summary>
        /// Mirrors AuthEntries but keeps Core certificates that are signature certificates or use
        /// the GOST 2015 key OID; the first read likewise selects the first item.
        /// </summary>
        private List<DeviceEntryViewModel> _signEntries;
        public List<DeviceEntryViewModel> SignEntries
        {
            get
            {
                if (_signEntries is null)
                {
                    _signEntries = new List<DeviceEntryViewModel>();
                    foreach (var item in Entries)
                    {
                        if (item is null)
                            continue;
                        if (item.ModelType != DeviceEntryViewModel.Types.Core
                            || ((item.Model is not null) && (item.Model.KeyAlgorithmOID.Equals(Constants.OidGostRK2015) || item.Model.IsSignatureCertificate())))
                        {
                            _signEntries.Add(item);
                        }
                    }
                    if (_signEntries.Count == 0)
                        _signEntries.Add(new DeviceEntryViewModel(DeviceEntryViewModel.Types.Failed, true, "rkErrorCertsNotFound"));

                    SelectedSignEntry = _signEntries[0];
                }
                return _signEntries;
            }
        }

        private DeviceEntryViewModel _selectedSignEntry;
        public DeviceEntryViewModel SelectedSignEntry
        {
            get => _selectedSignEntry;
            set => SetProperty(ref _selectedSignEntry, value);
        }
        #endregion // Для ComboBox

        #region Конструкторы

        /// <summary>
        /// DisplayText is assigned directly because DisplayTextResourceKey ignores Core models. For
        /// Id "D1" and reader "R" it reads "D1 (R)".
        /// </summary>
        internal DeviceViewModel(DeviceReference device, IList<DeviceEntry> entries)
        {
            if (device?.Value is null)
                throw new ArgumentNullException(nameof(device));

            ModelType = Types.Core;
            Id = device.Value.Id;
            ReaderName = device.Value.ReaderName;
            DisplayText = Id + " (" + ReaderName + ")";
            // Slot 0 is always the not-selected placeholder, which SelectedEntry starts on.
            Entries.Insert(0, new DeviceEntryViewModel(DeviceEntryViewModel.Types.NotSelected, true, "rkCertNotSelected"));
            
            var items = entries;
            foreach (var item in items ?? Enumerable.Empty<DeviceEntry>())
            {
                Entries.Add(new DeviceEntryViewModel(item));
            }

            // A count of 1 means no certificates were added, so the placeholder is replaced by a
            // single "certs not found" error entry.
            if (Entries.Count == 1)
            {
                Entries.Clear();
                Entries.Add(new DeviceEntryViewModel(DeviceEntryViewModel.Types.Failed, true, "rkErrorCertsNotFound"));
            }

            SelectedEntry = Entries[0];
        }

        /// <summary>
        /// Builds a placeholder model. With isResourceKey true the text goes through
        /// DisplayTextResourceKey, so an unknown key leaves DisplayText empty.
        /// </summary>
        internal DeviceViewModel(Types modelType, bool isResourceKey, string displayTextOrResourceKey)
        {
            Id = string.Empty;
            ReaderName = string.Empty;

            if (!(modelType == Types.Failed || modelType == Types.Info))
                throw new ArgumentException(nameof(modelType));

            ModelType = modelType;
            if (isResourceKey)
            {
                if (string.IsNullOrEmpty(displayTextOrResourceKey))
                    throw new ArgumentException(nameof(displayTextOrResourceKey));
                DisplayTextResourceKey = displayTextOrResourceKey;
            }
            else DisplayText = displayTextOrResourceKey;
            // This non-Core entry passes both combo box filters, so AuthEntries and SignEntries
            // each hold just the "device required" entry.
            Entries.Add(new DeviceEntryViewModel(DeviceEntryViewModel.Types.Failed, true, "rkErrorDeviceRequired"));
        }
        #endregion // Конструкторы

        /// <summary>
        /// Only Core models can match, comparing case-insensitively against the Id or the reader
        /// name. A null or empty argument, and any placeholder model, gives false.
        /// </summary>
        public bool DeviceIdentifierMatches(string? deviceIdOrReaderName)
        {
            return (ModelType == Types.Core && !string.IsNullOrEmpty(deviceIdOrReaderName))
                ? (deviceIdOrReaderName.Equals(Id, StringComparison.OrdinalIgnoreCase)
                    || deviceIdOrReaderName.Equals(ReaderName, StringComparison.OrdinalIgnoreCase))
                : false;
        }
    }
}
