/*
 * Keeps the CA certificate body from the settings and turns it into an X509Certificate2 for
 * display, announcing each change through SetProperty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace GaltaVo
{
    /// <summary>
    /// Shows the local CA certificate of the TLS settings, the one a user installs.
    /// </summary>
    public class TlsSettingsViewModel : ObservableObject
    {
        private readonly byte[] _caCertificateBody;

        private X509Certificate2 _certificate;
        public X509Certificate2 Certificate
        {
            get => _certificate;
            private set => SetProperty(ref _certificate, value);
        }

        internal TlsSettingsViewModel(TlsSettings settings)
        {
            // Null settings leave no body, so Certificate stays null.
            _caCertificateBody = settings?.CACertificateBody;
            UpdateDisplayed();
        }

        public void UpdateDisplayed()
        {
            // Builds a new certificate object from the same stored bytes on every call.
            Certificate = _caCertificateBody == null ? null : new X509Certificate2(_caCertificateBody);
        }
    }
}
