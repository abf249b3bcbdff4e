/*
 * Wraps the PIN box and watermark of its markup: each password change copies the text into a
 * volatile field, shows the watermark only while the box is empty, and pushes the box's
 * SecurePassword into a dependency property for a binding to carry out.
 */
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace GaltaVo
{
    /// <summary>
    /// A PIN box with a watermark. Password is kept in a field on every change, so it can be read
    /// off the UI thread; SecurePassword is handed to the window through its binding.
    /// </summary>
    public partial class PasswordControl : UserControl
    {
        public static readonly DependencyProperty SecurePasswordProperty = DependencyProperty.Register(
            nameof(SecurePassword), typeof(SecureString), typeof(PasswordControl));

        public static readonly DependencyProperty WatermarkResourceKeyProperty = DependencyProperty.Register(
            nameof(WatermarkResourceKey), typeof(string), typeof(PasswordControl),
            new PropertyMetadata(string.Empty, (source, e) => ((PasswordControl)source).tbWatermark.SetResourceReference(TextBlock.TextProperty, e.NewValue)));

        /// <summary>
        /// Volatile so that a read from another thread sees the latest text stored by the change
        /// handler.
        /// </summary>
        private volatile string _password = string.Empty;

        public PasswordControl()
        {
            InitializeComponent();
        }

        public SecureString SecurePassword
        {
            get => (SecureString)GetValue(SecurePasswordProperty);
            set => SetValue(SecurePasswordProperty, value);
        }

        public string WatermarkResourceKey
        {
            get => (string)GetValue(WatermarkResourceKeyProperty);
            set => SetValue(WatermarkResourceKeyProperty, value);
        }

        public string Password => _password;

        public void Clear()
        {
            pbPassword.Clear();
        }

        /// <summary>
        /// Hides UIElement.Focus to move focus to the inner box; a caller holding the control as a
        /// UIElement still gets the base method.
        /// </summary>
        public new bool Focus()
        {
            return pbPassword.Focus();
        }

        private void PbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _password = pbPassword.Password;
            tbWatermark.Visibility = _password.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
            SecurePassword = pbPassword.SecurePassword;
        }
    }
}
