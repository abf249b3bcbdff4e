/*
 * A WPF message-box window that shows a caption, a main text, an optional extra text, an icon and
 * one or two buttons, all picked by its Types value. The static Create* methods build a window
 * with an owner, and the Show* methods pass it to WindowModalHelper and return that helper's
 * result. Texts given as resource keys are resolved through Languages in UpdateDisplayed, which
 * runs again on each LanguageChanged event. The positive button, the negative button and closing
 * the window each report one result through ResultAction, and a shared flag makes sure only the
 * first of these is reported.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Drawing = System.Drawing;



namespace GaltaVo
{

    public partial class WindowMessageBox : Window, INotifyPropertyChanged, IModalDialogWindow, IModalDialogWindowWithResultAction
    {
        /// <summary>
        /// MF_BYCOMMAND is zero, so passing MF_GRAYED alone to EnableMenuItem already identifies
        /// the item by its command id.
        /// </summary>
        const uint MF_BYCOMMAND = 0x00000000;
        const uint MF_GRAYED = 0x00000001;

        const uint SC_CLOSE = 0xF060;

        [DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        public static WindowMessageBox CreateInfo(Window owner, string mainTextResourceKey)
        {
            // The main text is a resource key, and the extra text is a literal empty string, so
            // UpdateDisplayed never looks up an extra text for this box.
            return new WindowMessageBox(Types.Information, true, mainTextResourceKey, false, string.Empty) { Owner = owner };
        }

        public static void ShowInfo(Window owner, string mainTextResourceKey)
        {
            WindowModalHelper.ShowBlockParent(CreateInfo(owner, mainTextResourceKey));
        }

        public static Task<bool?> ShowInfoAsync(Window owner, string mainTextResourceKey)
        {
            return WindowModalHelper.ShowDialogNonBlockingAsync(CreateInfo(owner, mainTextResourceKey));
        }

        public static WindowMessageBox CreateWarning(Window owner, string mainTextResourceKey)
        {
            return new WindowMessageBox(Types.Warning, true, mainTextResourceKey, false, string.Empty) { Owner = owner };
        }

        public static void ShowWarning(Window owner, string mainTextResourceKey)
        {
            WindowModalHelper.ShowBlockParent(CreateWarning(owner, mainTextResourceKey));
        }

        public static Task<bool?> ShowWarningAsync(Window owner, string mainTextResourceKey)
        {
            return WindowModalHelper.ShowDialogNonBlockingAsync(CreateWarning(owner, mainTextResourceKey));
        }

        public static WindowMessageBox CreateConfirmation(Window owner, string mainTextResourceKey)
        {
            return new WindowMessageBox(Types.Confirmation, true, mainTextResourceKey, false, string.Empty) { Owner = owner };
        }

        public static bool? ShowConfiramtion(Window owner, string mainTextResourceKey)
        {
            return WindowModalHelper.ShowDialogNonBlocking(CreateConfirmation(owner, mainTextResourceKey));
        }

        public static Task<bool?> ShowConfirmatonAsync(Window owner, string mainTextResourceKey)
        {
            return WindowModalHelper.ShowDialogNonBlockingAsync(CreateConfirmation(owner, mainTextResourceKey));
        }

        public static WindowMessageBox CreateConfirmationWithFormat(Window owner, string mainTextResourceKey, params object[] formatParams)
        {
            return new WindowMessageBox(Types.Confirmation, true, mainTextResourceKey, false, string.Empty, formatParams) { Owner = owner };
        }

        public static bool? ShowConfiramtionWithFormat(Window owner, string mainTextResourceKey, params object[] formatParams)
        {
            return WindowModalHelper.ShowDialogNonBlocking(CreateConfirmationWithFormat(owner, mainTextResourceKey, formatParams));
        }

        public static Task<bool?> ShowConfirmationWithFormatAsync(Window owner, string mainTextResourceKey, params object[] formatParams)
        {
            return WindowModalHelper.ShowDialogNonBlockingAsync(CreateConfirmationWithFormat(owner, mainTextResourceKey, formatParams));
        }

        public static WindowMessageBox CreateError(Window owner, string mainTextResourceKey)
        {
            return new WindowMessageBox(Types.Error, true, mainTextResourceKey, false, string.Empty) { Owner = owner };
        }

        public static void ShowError(Window owner, string mainTextResourceKey)
        {
            WindowModalHelper.ShowBlockParent(CreateError(owner, mainTextResourceKey));
        }

        public static Task<bool?> ShowErrorAsync(Window owner, string mainTextResourceKey)
        {
            return WindowModalHelper.ShowDialogNonBlockingAsync(CreateError(owner, mainTextResourceKey));
        }

        public static WindowMessageBox CreateErrorExtra(Window owner, string mainTextResourceKey, string extraTextResourceKey)
        {
            // An extra key that is null or empty is not looked up; it is stored as literal extra
            // text instead.
            return new WindowMessageBox(Types.Error, true, mainTextResourceKey, !string.IsNullOrEmpty(extraTextResourceKey), extraTextResourceKey) { Owner = owner };
        }

        public static void ShowErrorExtra(Window owner, string mainTextResourceKey, string extraTextResourceKey)
        {
            WindowModalHelper.ShowBlockParent(CreateErrorExtra(owner, mainTextResourceKey, extraTextResourceKey));
        }

        public static Task<bool?> ShowErrorExtraAsync(Window owner, string mainTextResourceKey, string extraTextResourceKey)
        {
            return WindowModalHelper.ShowDialogNonBlockingAsync(CreateErrorExtra(owner, mainTextResourceKey, extraTextResourceKey));
        }

        #region Implementation of IModalDialogWindow
        /// <summary>
        /// Set only by DefaultResultAction, so once SetDialogResultAction replaces that action,
        /// this property keeps its initial null.
        /// </summary>
        public bool? ModalDialogResult { get; private set; }
        #endregion

        #region Implementation of IModalDialogWindowWithResaultAction
        /// <summary>
        /// Turns the result into a strict bool: true stays true, while false and null both become
        /// false.
        /// </summary>
        private void DefaultResultAction(bool? result)
        {
            ModalDialogResult = result == true;
        }

        private Action<bool?> ResultAction { get; set; }

        /// <summary>
        /// Replaces DefaultResultAction entirely, so the supplied action receives every result
        /// instead of ModalDialogResult.
        /// </summary>
        void IModalDialogWindowWithResultAction.SetDialogResultAction(Action<bool?> dialogResultAction)
        {
            ResultAction = dialogResultAction ?? throw new ArgumentNullException(nameof(dialogResultAction));
        }
        #endregion

        /// <summary>
        /// The byte values are what the switch statements compare against; any undefined value
        /// falls to their default branches.
        /// </summary>
        public enum Types : byte
        {
            Information = 0,
            Warning = 1,
            Confirmation = 2,
            Error = 3,
        }

        private WindowMessageBox()
        {
            // The commands are get-only properties with no change notification, so they are
            // created before InitializeComponent and are already set when anything reads them.
            CommandPositive = new RelayCommand(CommandPositiveExecute);
            CommandNegative = new RelayCommand(CommandNegativeExecute);

            InitializeComponent();

            // The default action is assigned after InitializeComponent, and it stays in place
            // unless SetDialogResultAction replaces it.
            ResultAction = DefaultResultAction;
            // A null source subscribes to the static Languages.LanguageChanged event. The weak
            // manager keeps that static event from holding this window alive, and the handler is
            // removed again in Window_Closed.
            WeakEventManager<Languages, LanguageChangedEventArgs>.AddHandler(null, nameof(Languages.LanguageChanged), LanguageChanged);
        }

        public WindowMessageBox(Types msgBoxType, bool isMainResourceKey, string textMain, bool isExtraResourceKey, string textExtra, params object[] textMainParams) : this()
        {
            // MessageBoxType is set after InitializeComponent, so anything read earlier saw the
            // default Information. Because MessageIcon and NegativeButtonIsVisible are computed
            // from the type, they are re-announced here.
            this.MessageBoxType = msgBoxType;
            NotifyPropertyChanged(nameof(MessageIcon));
            NotifyPropertyChanged(nameof(NegativeButtonIsVisible));

            if (isMainResourceKey)
            {
                TextMainResourceKey = textMain;
                if ((textMainParams != null) && (textMainParams.Length > 0))
                {
                    // Cloning the array stops later changes to the caller's array from affecting
                    // the text that UpdateDisplayed formats again after each language change.
                    TextMainFormatParameters = (object[])textMainParams.Clone();
                }
            }
            else
            {
                // Literal text is set once here; UpdateDisplayed leaves it unchanged, so it is not
                // re-translated when the language changes.
                TextMain = textMain;
            }

            if (isExtraResourceKey)
            {
                TextExtraResourceKey = textExtra;
            }
            else
            {
                TextExtra = textExtra;
            }

            UpdateDisplayed();
        }


        /// <summary>
        /// The native handle first exists at SourceInitialized, so the system menu's Close entry is
        /// greyed here rather than in the constructor.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            IntPtr systemMenu = GetSystemMenu(hWnd, false);
            if (systemMenu != IntPtr.Zero)
            {
                EnableMenuItem(systemMenu, SC_CLOSE, MF_GRAYED);
            }
        }

        /// <summary>
        /// Guards ResultAction so it is called once. The button commands set this flag before they
        /// call Close, which keeps Window_Closed from reporting a second result of false.
        /// </summary>
        private bool _resultActionCalled = false;

        private void Window_Closed(object sender, EventArgs e)
        {
            WeakEventManager<Languages, LanguageChangedEventArgs>.RemoveHandler(null, nameof(Languages.LanguageChanged), LanguageChanged);

            // Reached without a button press when the window closes any other way; in that case
            // the result is reported as false.
            if (!_resultActionCalled)
            {
                _resultActionCalled = true;
                ResultAction?.Invoke(false);
            }
        }

        #region Data public properties

        #region Caption
        /// <summary>
        /// Undefined type values also fall through to the information caption.
        /// </summary>
        public string CaptionResourceKey
        {
            get
            {
                switch (MessageBoxType)
                {
                    case Types.Warning:
                        return "rkMessageBoxWarnCaption";
                    case Types.Confirmation:
                        return "rkMessageBoxConfirmCaption";
                    case Types.Error:
                        return "rkMessageBoxErrorCaption";
                    default:
                        return "rkMessageBoxInfoCaption";
                }
            }
        }

        private string _caption = string.Empty;
        public string Caption
        {
            get
            {
                return _caption;
            }
            private set
            {
                // The comparison ignores case, so a value that differs only in letter case (for
                // example "Info" and "INFO") is not stored and raises no notification.
                if (!_caption.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    _caption = value;
                    NotifyPropertyChanged(nameof(Caption));
                }
            }
        }
        #endregion

        #region TextMain
        // Main test Resoucre Key (may be empty)
        private string TextMainResourceKey { get; } = string.Empty;
        private string _textMain = string.Empty;
        private object[] TextMainFormatParameters { get; } = null;

        public string TextMain
        {
            get
            {
                return _textMain;
            }
            private set
            {
                if (!_textMain.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    _textMain = value;
                    NotifyPropertyChanged(nameof(TextMain));
                }
            }
        }
        #endregion

        #region TextExtra
        // Extra test Resource Key (optional)
        private string TextExtraResourceKey { get; } = string.Empty;
        private string _textExtra = string.Empty;
        public string TextExtra
        {
            get
            {
                return _textExtra;
            }
            private set
            {
                if (!_textExtra.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    _textExtra = value;
                    NotifyPropertyChanged(nameof(TextExtra));
                }
            }
        }
        #endregion

        #region Icon
        /// <summary>
        /// Builds a new ImageSource on every read. The type cannot change after construction, so
        /// the value is announced only once, in the constructor. Confirmation uses the exclamation
        /// icon, and an undefined type yields null.
        /// </summary>
        public ImageSource MessageIcon
        {
            get
            {
                ImageSource imageSource = null;
                Drawing.Icon icon = null;
                try
                {
                    switch (MessageBoxType)
                    {
                        case Types.Warning:
                            icon = Drawing.SystemIcons.Warning;
                            break;
                        case Types.Confirmation:
                            icon = Drawing.SystemIcons.Exclamation;
                            break;
                        case Types.Error:
                            icon = Drawing.SystemIcons.Error;
                            break;
                        case Types.Information:
                            icon = Drawing.SystemIcons.Information;
                            break;
                        default:
                            icon = null;
                            break;
                    }
                    if (icon != null)
                    {
                        // Int32Rect.Empty converts the whole icon at its own size.
                        imageSource = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    }
                }
                finally
                {
                    // The icon is released after conversion, and also if conversion throws.
                    icon?.Dispose();
                }
                return imageSource;
            }
        }
        #endregion

        #region Positive Button
        public string PositiveButtonText
        {
            get
            {
                if (MessageBoxType == Types.Confirmation)
                {
                    return Languages.Translated("rkActionYes", null);
                }
                else
                {
                    return Languages.Translated("rkActionOk", null);
                }
            }
        }
        #endregion

        #region Negative Button
        /// <summary>
        /// True only for Confirmation, which is the one type with a second button meant to be
        /// shown; every other type shows a single button.
        /// </summary>
        public bool NegativeButtonIsVisible
        {
            get { return MessageBoxType == Types.Confirmation; }
        }

        /// <summary>
        /// Non-confirmation types map to the cancel text, even though NegativeButtonIsVisible is
        /// false for them.
        /// </summary>
        public string NegativeButtonText
        {
            get
            {
                if (MessageBoxType == Types.Confirmation)
                {
                    return Languages.Translated("rkActionNo", null);
                }
                else
                {
                    return Languages.Translated("rkActionCancel", null);
                }
            }
        }
        #endregion

        /// <summary>
        /// Resolves every key-based text for the current language and re-announces the computed
        /// button texts, whose getters translate on each read. The constructor calls it, and so
        /// does each LanguageChanged event.
        /// </summary>
        public void UpdateDisplayed()
        {
            Caption = Languages.Translated(CaptionResourceKey, null);
            if (!string.IsNullOrEmpty(TextMainResourceKey))
            {
                string textMSG = Languages.Translated(TextMainResourceKey, null);
                // A resolved text of "Delete {0}?" with parameters ["a.txt"] becomes "Delete
                // a.txt?". With no parameters the text is used as is, so literal braces in it are
                // not treated as placeholders.
                TextMain = (TextMainFormatParameters == null || TextMainFormatParameters.Length == 0) ? textMSG : string.Format(textMSG, TextMainFormatParameters);
            }
            if (!string.IsNullOrEmpty(TextExtraResourceKey))
            {
                TextExtra = Languages.Translated(TextExtraResourceKey, null);
            }
            // The button text getters have no backing fields, so notifying is enough to make
            // readers translate them again.
            NotifyPropertyChanged(nameof(PositiveButtonText));
            NotifyPropertyChanged(nameof(NegativeButtonText));
        }
        #endregion

        #region Commands
        #region CommandPositive
        public IRelayCommand CommandPositive { get; }

        private void CommandPositiveExecute()
        {
            // Only the first press counts: the flag is set before Close, so a repeated press or
            // the Closed handler cannot report another result.
            if (!_resultActionCalled)
            {
                _resultActionCalled = true;
                ResultAction?.Invoke(true);
                Close();
            }
        }
        #endregion

        #region CommandNegative
        public IRelayCommand CommandNegative { get; }

        /// <summary>
        /// Mirrors CommandPositiveExecute but reports false, which is the same result as closing
        /// the window without pressing a button.
        /// </summary>
        private void CommandNegativeExecute()
        {
            if (!_resultActionCalled)
            {
                _resultActionCalled = true;
                ResultAction?.Invoke(false);
                Close();
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Raised through the weak subscription made in the constructor. It refreshes all key-based
        /// texts, so an open box switches language in place.
        /// </summary>
        private void LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            UpdateDisplayed();
        }

        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name only when no name is passed; every
        /// call in this class passes an explicit nameof.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Private data

        #region MessageBoxType
        /// <summary>
        /// Get-only and assigned only in the constructor, so the caption key, icon, button texts
        /// and negative-button visibility are all fixed for the window's lifetime.
        /// </summary>
        public Types MessageBoxType { get; }
        #endregion

        #endregion
    }
}
