/*
 * Loads and saves application settings as JSON in two files under the user's local application
 * data folder: the main settings file and a separate map of window geometry by name. Read holds a
 * static lock that Save also takes. It builds an instance, flags a first run when the main file is
 * missing or empty, normalizes the known-device list and subscribes weakly to device-list and
 * language changes. Property setters take a per-instance lock and set dirty flags. Save takes and
 * clears those flags, then writes only the files that changed, keeping a backup of the previous
 * main file. The instance also enables or disables HTTP and websocket services by its API flags,
 * and a converter stores NLog levels by name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TalbeRa.Common;
using TalbeRa.ServiceCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;

namespace GaltaVo {

    /// <summary>
    /// OptIn means only members carrying JsonProperty reach the JSON: Version, Language,
    /// DevicesPollInterval, LogLevel, KnownDevices, TlsSettings and API. FirstRun,
    /// ApplicationVersion and the window map stay out of it; Save writes the window map to its own
    /// file.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class AppSettings : IServiceConfigurer {

        public const string APPDATA_FOLDER_NAME = "GaltaVo";

        /// <summary>
        /// Application data local log directory.
        /// </summary>
        public static string LogDirectory
        {
            // Each read builds the path under the local application data folder and creates the
            // folder if it is absent, so callers can write into it at once; CreateDirectory does
            // nothing when the folder already exists.
            get {
                string path = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    APPDATA_FOLDER_NAME, "log");

                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Application data local settings directory.
        /// </summary>
        public static string ConfigDirectory {
            // Same pattern as LogDirectory, for the folder that holds both JSON files.
            get {
                var path = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    APPDATA_FOLDER_NAME, "config");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Static and shared by Read and Save across all instances, so a load never overlaps a
        /// write of the same files.
        /// </summary>
        private static readonly AsyncLock _readSaveLock = new AsyncLock();
        private static readonly TalbeRa.Common.Logger _logger = TalbeRa.Common.LogManager.GetLog();
        /// <summary>
        /// Static initialization reads ConfigDirectory, so the config folder is created when the
        /// class is first used.
        /// </summary>
        private static readonly string SettingsFileName = Path.Combine(ConfigDirectory, "application.settings.json");
        private static readonly string WindowsSettingsFileName = Path.Combine(ConfigDirectory, "application.windows.settings.json");

        /// <summary>
        /// The main file decides FirstRun, and the window file is read only when FirstRun is false.
        /// Failures in the window file are logged and swallowed, while failures in the main file
        /// propagate to the caller.
        /// </summary>
        internal static async System.Threading.Tasks.Task<AppSettings> Read(CertificateParser certParser) {

            using (await _readSaveLock.AcquireLockAsync().ConfigureAwait(false)) {

                AppSettings appSettings = new AppSettings();
                if (File.Exists(SettingsFileName)) {
                    using (StreamReader jsonTextReader = File.OpenText(SettingsFileName)) {
                        var jsonSerializer = new JsonSerializer();
                        // The deserializer gives null for an empty file, which is treated like a
                        // missing file: defaults are kept and FirstRun is set.
                        if (((AppSettings)jsonSerializer.Deserialize(jsonTextReader, typeof(AppSettings)) is AppSettings appSettingsRead)) {
                            appSettings = appSettingsRead;
                        } else {
                            appSettings.FirstRun = true;
                        }
                    }
                } else {
                    appSettings.FirstRun = true;
                }

                // The "devices" entry may be absent. Trace for a first run: FirstRun is already
                // true, so the KnownDevices setter assigns _isModified = true and the next Save
                // writes the main file.
                appSettings.KnownDevices ??= new KnownDeviceList();
                appSettings.KnownDevices.Normalize(certParser, true);
                // Weak subscriptions let the list and the static language event hold these
                // handlers without keeping this instance alive.
                System.Windows.WeakEventManager<INotifyCollectionChanged, NotifyCollectionChangedEventArgs>.AddHandler(
                    appSettings.KnownDevices, "CollectionChanged",
                    new EventHandler<NotifyCollectionChangedEventArgs>(appSettings.OnKnownDevicesChanged));
                // A null source subscribes to the static LanguageChanged event of Languages.
                System.Windows.WeakEventManager<Languages, LanguageChangedEventArgs>.AddHandler(
                    null, "LanguageChanged",
                    new EventHandler<LanguageChangedEventArgs>(appSettings.OnLanguageChanged));

                // Read windows settings
                if (!appSettings.FirstRun) {
                    try {
                        if (File.Exists(WindowsSettingsFileName)) {
                            using (StreamReader jsonTextReader = File.OpenText(WindowsSettingsFileName)) {
                                var jsonSerializer = new JsonSerializer();
                                if (((Dictionary<string, WindowSettings>)jsonSerializer.Deserialize(jsonTextReader,
                                        typeof(Dictionary<string, WindowSettings>)) is Dictionary<string, WindowSettings>
                                    appSettingsRead)) {
                                    // The setter copies the entries into the existing readonly
                                    // dictionary instead of replacing it.
                                    appSettings.SerializedWindowsSettings = appSettingsRead;
                                } else {
                                    _logger.Debug("Windows settings file is empty: " + WindowsSettingsFileName);
                                }
                            }
                        } else {
                            _logger.Debug("Windows settings file not found: " + WindowsSettingsFileName);
                        }
                    } catch (Exception ex) {
                        _logger.Warn("Failed to read windows settings from file: " + WindowsSettingsFileName +
                                     Environment.NewLine +
                                     ex.Message + ":" + ex.StackTrace);
                    }
                }

                return appSettings;
            }
        }
        
        public static Version DefaultVersion = new Version(1, 0, 0, 0);

        private readonly AsyncLock _lock = new AsyncLock();
        private Version _appVersion;
        private Version _appVersionStored = DefaultVersion;
        /// <summary>
        /// The serialized setters and the change handlers set this flag; Save reads and clears it
        /// under _lock.
        /// </summary>
        public bool _isModified;
        private bool _isWindowsSettingsModified;
        private bool _firstRun;

        /// <summary>
        /// Taken lazily from the executing assembly's version, cached and never serialized; the
        /// value stored in the file is Version.
        /// </summary>
        public Version ApplicationVersion {

            get {
                using (_lock.AcquireLock()) {
                    if (_appVersion == null) {
                        _appVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    }

                    return _appVersion;
                }
            }
        }

        /// <summary>
        /// Takes the static lock first, then takes _lock only to read and clear the two dirty
        /// flags, so changes made during the write set them again for the next Save. Does nothing
        /// when neither flag is set.
        /// </summary>
        public void Save() {

            bool isModified = false;
            bool isWindowsSettingsModified = false;
            using (_readSaveLock.AcquireLock()) {
                using (_lock.AcquireLock()) {
                    isModified = _isModified;
                    _isModified = false;
                    isWindowsSettingsModified = _isWindowsSettingsModified;
                    _isWindowsSettingsModified = false;
                }

                if (!isModified && !isWindowsSettingsModified) {
                    return;
                }

                if (isModified) {
                    // On a first run the main file may not exist and File.Copy would throw, so the
                    // backup is made only otherwise.
                    if (!FirstRun) {
                        File.Copy(SettingsFileName, SettingsFileName + ".backup", true);
                    }

                    using (StreamWriter jsonTextWriter = File.CreateText(SettingsFileName)) {
                        var jsonSerializer = new JsonSerializer { Formatting = Formatting.Indented };
                        // Serializes this instance, so each getter takes _lock again while
                        // writing.
                        jsonSerializer.Serialize(jsonTextWriter, this);
                    }
                }

                if (!isWindowsSettingsModified) {
                    return;
                }
                // Window geometry is best effort: a failed write is logged, while a failure
                // writing the main file above escapes to the caller.
                try {
                    using (StreamWriter jsonTextWriter = File.CreateText(WindowsSettingsFileName)) {
                        var jsonSerializer = new JsonSerializer { Formatting = Formatting.Indented };
                        jsonSerializer.Serialize(jsonTextWriter, SerializedWindowsSettings);
                    }
                } catch (Exception ex) {
                    _logger.Warn("Failed to save windows settings to file: " + WindowsSettingsFileName +
                                 Environment.NewLine +
                                 ex.Message + ":" + ex.StackTrace);
                }
            }
        }

        
        /// <summary>
        /// Only Read sets this, before KnownDevices is assigned; the KnownDevices and TlsSettings
        /// setters copy it into _isModified.
        /// </summary>
        public bool FirstRun {
            get {
                using (_lock.AcquireLock()) {
                    return _firstRun;
                }
            }
            private set {
                using (_lock.AcquireLock()) {
                    _firstRun = value;
                }
            }
        }

        #region Serialized Property: Version
        /// <summary>
        /// Written whenever it is non-null, because the declared default is null. A missing
        /// "version" leaves DefaultVersion. A different value read from the file goes through the
        /// setter and marks the instance modified.
        /// </summary>
        [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [DefaultValue(null)]
        [JsonConverter(typeof(VersionConverter))]
        public Version Version {
            get {

                using (_lock.AcquireLock()) {
                    return _appVersionStored;
                }
            }
            private set {
                using (_lock.AcquireLock()) {
                    if (_appVersionStored != value) {
                        _appVersionStored = value ?? throw new ArgumentNullException(nameof(Version));
                        _isModified = true;
                    }
                }
            }
        }
        #endregion

        #region Serialized Property: Language
        /// <summary>
        /// Holds no state of its own: reading returns the current culture name of Languages, and
        /// setting it, including from the file, switches the application language.
        /// </summary>
        [JsonProperty("language", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [DefaultValue(null)]
        public string Language {
            get
            {
                using (_lock.AcquireLock()) {
                    return Languages.Current.Culture.Name;
                }
            }
            set
            {
                using (_lock.AcquireLock()) {
                    // A name is looked up only when it differs; IsSupported returns null for an
                    // unsupported one, which throws and leaves the language unchanged.
                    if (!Languages.Current.Culture.Name.Equals(value)) {
                        Languages.Current = Languages.IsSupported(value) ??
                                            throw new ArgumentOutOfRangeException(
                                                "Language is not supported: " + value);
                        _isModified = true;
                    }
                }
            }
        }
        /// <summary>
        /// Changing the language elsewhere in the app marks the settings dirty. Setting the same
        /// culture again leaves the flag as it was.
        /// </summary>
        private void OnLanguageChanged(object sender, LanguageChangedEventArgs e) {
            if (!e.NewCulture.Equals(e.OldCulture)) {
                _isModified = true;
            }
        }
        #endregion

        #region Serialized Property: DevicesPollInterval

        public const int DefaultDevicesPollInterval = 3000;

        private int _devicesPollInterval = DefaultDevicesPollInterval;

        /// <summary>
        /// With Ignore and this DefaultValue, the property is left out of the file while it equals
        /// 3000, and a missing entry keeps the field initializer.
        /// </summary>
        [JsonProperty("devicesPollInterval", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(DefaultDevicesPollInterval)]
        public int DevicesPollInterval
        {
            get
            {
                using (_lock.AcquireLock()) {
                    return _devicesPollInterval;
                }
            }
            // Negative values throw, zero is accepted, and a change does not set _isModified.
            private set {
                using (_lock.AcquireLock()) {
                    if (value < 0) {
                        throw new ArgumentOutOfRangeException(nameof(DevicesPollInterval));
                    }

                    if (_devicesPollInterval != value) {
                        _devicesPollInterval = value;
                    }
                }
            }
        }
        #endregion

        #region Serialized Property: LogLevel
        public static readonly LogLevel DefaultLogLevel = LogLevel.Warn;

        private LogLevel _logLevel = DefaultLogLevel;

        /// <summary>
        /// IgnoreAndPopulate omits nothing on write, since the getter never returns null and the
        /// default is null. On read, a missing "logLevel" populates null, which the setter turns
        /// into DefaultLogLevel.
        /// </summary>
        [JsonProperty("logLevel", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        [DefaultValue(null)]
        [JsonConverter(typeof(NLogLevelJsonConverter))]
        public LogLevel LogLevel {
            get
            {
                using (_lock.AcquireLock()) {
                    return _logLevel;
                }
            }
            // Each accepted value goes to the logging system at once; null always resets to Warn
            // and applies it again, even when Warn is already set. Level changes do not set
            // _isModified.
            private set {
                using (_lock.AcquireLock()) {
                    if (value == null) {
                        _logLevel = DefaultLogLevel;
                        TalbeRa.Common.LogManager.SetLogLevel(_logLevel);
                        return;
                    }

                    if (value != _logLevel) {
                        _logLevel = value;
                        TalbeRa.Common.LogManager.SetLogLevel(_logLevel);
                    }
                }
            }
        }
        #endregion

        #region Serialized Property: Windows Settings

        private readonly Dictionary<string, WindowSettings> _windowsSettings = new Dictionary<string, WindowSettings>();

        /// <summary>
        /// Has no JsonProperty, so OptIn keeps it out of the main file; Read and Save move it
        /// through the separate window file.
        /// </summary>
        private Dictionary<string, WindowSettings> SerializedWindowsSettings
        {
            get
            {
                using (_lock.AcquireLock()) {
                    return _windowsSettings;
                }
            }

            set
            {
                using (_lock.AcquireLock()) {
                    // Without the reference check, assigning the held dictionary to itself would
                    // Clear it and then copy nothing. A null value clears every entry.
                    if (!ReferenceEquals(_windowsSettings, value)) {
                        _windowsSettings.Clear();
                        foreach (KeyValuePair<string, WindowSettings> item in value ??
                                 Enumerable.Empty<KeyValuePair<string, WindowSettings>>()) {
                            if (_windowsSettings.ContainsKey(item.Key)) {
                                throw new System.Exception("Duplicate window settings: " + item.Key);
                            }

                            _windowsSettings.Add(item.Key, item.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a copy of the stored geometry, or of defaultValue when the entry is missing or
        /// any of Height, Width, Left or Top is infinite or NaN. Example: a stored Width of NaN is
        /// replaced by a copy of defaultValue, and the window file is marked for rewriting.
        /// </summary>
        public WindowSettings GetWindowSettings(string name, WindowSettings defaultValue) {
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException(nameof(name));
            }

            if (defaultValue == null) {
                throw new ArgumentNullException(nameof(defaultValue));
            }

            using (_lock.AcquireLock()) {
                WindowSettings result;
                if (!_windowsSettings.TryGetValue(name, out result) || double.IsInfinity(result.Height) ||
                    double.IsNaN(result.Height) || double.IsInfinity(result.Width) || double.IsNaN(result.Width) ||
                    double.IsInfinity(result.Left) || double.IsNaN(result.Left) || double.IsInfinity(result.Top) ||
                    double.IsNaN(result.Top)) {
                    result = defaultValue;

                    // A new default entry does not set the window flag, so it reaches disk only
                    // with a later change; replacing a bad stored entry does set the flag.
                    if (!_windowsSettings.ContainsKey(name)) {
                        _windowsSettings.Add(name, new WindowSettings(defaultValue));
                    } else {
                        _isWindowsSettingsModified = true;
                        _windowsSettings[name] = new WindowSettings(defaultValue);
                    }
                }

                // A copy, so the window's changes reach the store only through SetWindowSetting.
                return new WindowSettings(result);
            }
        }

        /// <summary>
        /// Stores a copy of value, or of defaultValue when any size or position is infinite or NaN.
        /// The window file is marked dirty when the entry is new or differs by
        /// WindowSettings.Equals.
        /// </summary>
        public void SetWindowSetting(string name, WindowSettings value, WindowSettings defaultValue) {
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException(nameof(name));
            }

            if (value == null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (defaultValue == null) {
                throw new ArgumentNullException(nameof(defaultValue));
            }

            using (_lock.AcquireLock()) {

                if (double.IsInfinity(value.Height) || double.IsNaN(value.Height) || double.IsInfinity(value.Width) ||
                    double.IsNaN(value.Width) || double.IsInfinity(value.Left) || double.IsNaN(value.Left) ||
                    double.IsInfinity(value.Top) || double.IsNaN(value.Top)) {
                    value = defaultValue;
                }

                if (!_windowsSettings.ContainsKey(name)) {
                    _windowsSettings.Add(name, new WindowSettings(value));
                    _isWindowsSettingsModified = true;
                } else {
                    if (!value.Equals(_windowsSettings[name])) {
                        _windowsSettings[name] = new WindowSettings(value);
                        _isWindowsSettingsModified = true;
                    }
                }
            }
        }
        #endregion

        #region Serialized Property: KnownDevices
        private KnownDeviceList _knownDevices;

        [JsonProperty("devices", DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore)]
        [DefaultValue(null)]
        public KnownDeviceList KnownDevices
        {
            get
            {
                using (_lock.AcquireLock()) {
                    return _knownDevices;
                }
            }
            // Assigns rather than ORs: on a first run it marks the settings modified, otherwise it
            // clears any pending flag. The setter also runs when deserialization reads "devices".
            private set {
                using (_lock.AcquireLock()) {
                    if (!ReferenceEquals(_knownDevices, value)) {
                        _knownDevices = value;
                        _isModified = _firstRun;
                    }
                }
            }
        }

        /// <summary>
        /// A Replace of one item by an equal item is ignored; any other list change marks the
        /// settings modified and saves at once. _lock is released before Save, which takes both
        /// locks itself.
        /// </summary>
        private void OnKnownDevicesChanged(object sender, NotifyCollectionChangedEventArgs e) {

            if (e.Action == NotifyCollectionChangedAction.Replace &&
                e.OldItems != null && e.OldItems.Count == 1 && e.NewItems != null && e.NewItems.Count == 1 &&
                e.OldItems[0].Equals(e.NewItems[0])) {
                return;
            }

            using (_lock.AcquireLock()) {
                _isModified = true;
            }

            Save();
        }

        #endregion

        #region Serialized Property: TlsSettings

        private TlsSettings _tlsSettings;

        /// <summary>
        /// Required.Always makes deserializing the main file throw when "tls" is missing or null,
        /// and that exception leaves Read.
        /// </summary>
        [JsonProperty("tls", Required = Required.Always, 
            DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [DefaultValue(null)]
        internal TlsSettings TlsSettings
        {
            get
            {
                using (_lock.AcquireLock()) {
                    return _tlsSettings;
                }
            }
            // Copies _firstRun into _isModified in the same way as the KnownDevices setter.
            set {
                using (_lock.AcquireLock()) {
                    if (!ReferenceEquals(_tlsSettings, value)) {
                        _tlsSettings = value;
                        _isModified = _firstRun;
                    }
                }
            }
        }
        #endregion

        #region Serialized Property: API

        internal const ContentServiceGroups DefaultApis = ContentServiceGroups.SIGEX | ContentServiceGroups.NCALayer;
        private ContentServiceGroups _apis = DefaultApis;

        /// <summary>
        /// Include writes the flags on every save, even when they equal DefaultApis.
        /// </summary>
        [JsonProperty("api", DefaultValueHandling = DefaultValueHandling.Include)]
        [DefaultValue(DefaultApis)]
        internal ContentServiceGroups API
        {
            get
            {
                using (_lock.AcquireLock()) {
                    return _apis;
                }
            }
            set {
                using (_lock.AcquireLock()) {
                    // The check uses the enum's numeric value, so only negative combinations are
                    // refused.
                    if (value < 0) {
                        throw new ArgumentOutOfRangeException(nameof(API));
                    }

                    if (_apis != value) {
                        _apis = value;
                        _isModified = true;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Disables a service unless every bit of its API value is present in API. Example: with
        /// SIGEX | NCALayer set, a SIGEX service stays enabled, and a service whose group bit is
        /// absent is disabled. A null svc or null Options throws.
        /// </summary>
        void IServiceConfigurer.ConfigureHttpService(HttpService svc)
        {
            if (svc?.Options == null) {
                throw new ArgumentNullException(nameof(svc));
            }

            svc.Options.Disabled = !API.HasFlag(svc.API);
        }

        /// <summary>
        /// Applies the same rule to websocket services.
        /// </summary>
        void IServiceConfigurer.ConfigureWebsocketService(WebsocketService svc)
        {
            if (svc?.Options == null) {
                throw new ArgumentNullException(nameof(svc));
            }

            svc.Options.Disabled = !API.HasFlag(svc.API);
        }
    }

    /// <summary>
    /// Stores an NLog level as its name string and reads it back by name.
    /// </summary>
    public class NLogLevelJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            if (value == null) {
                writer.WriteNull();
                return;
            }

            LogLevel val = value as LogLevel;
            if (val == null) {
                throw new JsonSerializationException("Expected NLog.LogLevel object value");
            }

            writer.WriteValue(val.Name);
        }

        /// <summary>
        /// A null token gives null, which the LogLevel setter maps to the default. A name that
        /// LogLevel.FromString rejects becomes DefaultLogLevel instead of failing the load. Any
        /// other token type throws.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            if (reader.TokenType == JsonToken.Null) {
                return null;
            }

            if (reader.TokenType == JsonToken.String) {
                LogLevel val;
                try {
                    val = LogLevel.FromString((string)reader.Value);
                } catch {
                    val = AppSettings.DefaultLogLevel;
                }

                return val;
            }

            throw new JsonSerializationException(string.Format(CultureInfo.InvariantCulture,
                "Unexpected token or value when parsing logLevel. Token: {0}, Value: {1}", reader.TokenType, reader.Value));
        }

        public override bool CanConvert(Type objectType) {
            return objectType == typeof(LogLevel);
        }
    }
}
