/*
 * Shows a BouncyCastle X509 certificate as a set of read-only display strings and offers a command
 * that opens the Windows certificate dialog for it. The strings cover subject, organization,
 * serial number, key algorithm, validity and extended key usages. Setting Certificate runs
 * OnCertificateValueChanged, which rebuilds every string through the Format methods and refreshes
 * whether the command can run. The algorithm label, the validity dates and the key usage names
 * depend on the current language, so UpdateDisplayed recomputes just those three. It runs on each
 * Languages LanguageChanged event, which is subscribed weakly in the constructor and on each
 * Loaded and dropped on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Interop;
using TalbeRa.Common;
using CommunityToolkit.Mvvm.Input;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace GaltaVo
{
    /// <summary>
    /// Interaction logic for CertificateInfoControl.xaml
    /// </summary>
    public partial class CertificateInfoControl : UserControl
    {
        /// <summary>
        /// Shared by all instances; CommandViewCertificateExecute writes its failures here instead
        /// of letting them reach the UI.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLog("C:\\develop\\projects\\git\\talbera\\GaltaVo\\CertificateInfoControl.xaml.cs");

        public CertificateInfoControl()
        {
            // CommandViewCertificate is get-only and raises no change notification, so the command
            // has to exist before InitializeComponent lets XAML bind to it.
            CommandViewCertificate = new RelayCommand(CommandViewCertificateExecute, CommandViewCertificateCanExecute);

            InitializeComponent();

            // The null source marks a static event; the weak manager keeps that static event from
            // holding this control alive.
            WeakEventManager<Languages, LanguageChangedEventArgs>.AddHandler(null, "LanguageChanged", LanguageChanged);
        }

        /// <summary>
        /// Its change callback is the only path that fills Subject, SubjectOrganization and
        /// SerialNumber.
        /// </summary>
        public static readonly DependencyProperty CertificateProperty = DependencyProperty.Register(
            nameof(Certificate), typeof(X509Certificate), typeof(CertificateInfoControl), new PropertyMetadata(null, OnCertificateValueChanged));
        public static readonly DependencyProperty CertificateTypeProperty = DependencyProperty.Register(
            nameof(CertificateType), typeof(DisplayedCertificateTypes), typeof(CertificateInfoControl), new PropertyMetadata(DisplayedCertificateTypes.General));

        public X509Certificate? Certificate
        {
            get => (X509Certificate?)GetValue(CertificateProperty);
            set => SetValue(CertificateProperty, value);
        }
        private static void OnCertificateValueChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (source is CertificateInfoControl control)
                control.OnCertificateValueChanged(e);
        }

        /// <summary>
        /// A null or non-certificate new value still runs every formatter, which yields empty
        /// strings and the not-set text for Authorities.
        /// </summary>
        protected virtual void OnCertificateValueChanged(DependencyPropertyChangedEventArgs e)
        {
            var cert = e.NewValue as X509Certificate;

            Subject = FormatSubject(cert);
            SubjectOrganization = FormatSubjectOrganization(cert);
            SerialNumber = FormatSerialNumber(cert);
            PublicKeyAlgorithmShort = FormatPublicKeyAlgorithmShort(cert);
            Validity = FormatValidity(cert);
            Authorities = FormatExtendedKeyUsages(cert);

            // Re-queries CommandViewCertificateCanExecute so the view button turns on or off as
            // Certificate becomes non-null or null.
            CommandViewCertificate.NotifyCanExecuteChanged();
        }

        public DisplayedCertificateTypes CertificateType
        {
            get => (DisplayedCertificateTypes)GetValue(CertificateTypeProperty);
            set => SetValue(CertificateTypeProperty, value);
        }

        private static readonly DependencyPropertyKey SubjectPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(Subject), typeof(string), typeof(CertificateInfoControl), new FrameworkPropertyMetadata(string.Empty));
        public static readonly DependencyProperty SubjectProperty = SubjectPropertyKey.DependencyProperty;
        public string Subject
        {
            get => (string)GetValue(SubjectProperty);
            private set => SetValue(SubjectPropertyKey, value);
        }
        /// <summary>
        /// Builds "CN GivenName (SerialNumber,Email)" from the first value of each field. For CN
        /// "A", given name "B", serial "7" and email "e" this gives "A B (7,e)". With only CN
        /// present it gives "A ()".
        /// </summary>
        private string FormatSubject(X509Certificate? cert)
        {
            string subject = string.Empty;
            if (cert is not null)
            {
                IList<string> subjectValues = cert.SubjectDN.GetValueList(X509Name.CN);
                if (subjectValues is not null && subjectValues.Count > 0)
                {
                    subject = subjectValues[0].ToString();
                }
                subjectValues = cert.SubjectDN.GetValueList(X509Name.GivenName);
                if (subjectValues is not null && subjectValues.Count > 0)
                {
                    subject += " " + subjectValues[0];
                }
                subject += " (";
                subjectValues = cert.SubjectDN.GetValueList(X509Name.SerialNumber);
                if (subjectValues is not null && subjectValues.Count > 0)
                {
                    subject += subjectValues[0];
                }
                subjectValues = cert.SubjectDN.GetValueList(X509Name.EmailAddress);
                if (subjectValues is not null && subjectValues.Count > 0)
                {
                    subject += "," + subjectValues[0];
                }
                subject += ")";

                if (string.IsNullOrEmpty(subject))
                {
                    subject = cert.SubjectDN.ToString();
                }
            }
            return subject;
        }

        private static readonly DependencyPropertyKey SubjectOrganizationPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(SubjectOrganization), typeof(string), typeof(CertificateInfoControl), new FrameworkPropertyMetadata(string.Empty));
        public static readonly DependencyProperty SubjectOrganizationProperty = SubjectOrganizationPropertyKey.DependencyProperty;
        public string SubjectOrganization
        {
            get => (string)GetValue(SubjectOrganizationProperty);
            private set => SetValue(SubjectOrganizationPropertyKey, value);
        }
        /// <summary>
        /// Gives "O (OU)", for example "Org (Dept)". Without O it gives " (Dept)" with a leading
        /// space; with neither it gives an empty string.
        /// </summary>
        private string FormatSubjectOrganization(X509Certificate? cert)
        {
            string value = string.Empty;
            if (cert is not null)
            {
                IList<string> organizationValues = cert.SubjectDN.GetValueList(X509Name.O);
                if (organizationValues is not null && organizationValues.Count > 0)
                {
                    value = organizationValues[0] ?? "";
                }
                organizationValues = cert.SubjectDN.GetValueList(X509Name.OU);
                if (organizationValues is not null && organizationValues.Count > 0)
                {
                    value += " (" + organizationValues[0] + ")";
                }
            }
            return value;
        }

        private static readonly DependencyPropertyKey SerialNumberPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(SerialNumber), typeof(string), typeof(CertificateInfoControl), new FrameworkPropertyMetadata(string.Empty));
        public static readonly DependencyProperty SerialNumberProperty = SerialNumberPropertyKey.DependencyProperty;
        public string SerialNumber
        {
            get => (string)GetValue(SerialNumberProperty);
            private set => SetValue(SerialNumberPropertyKey, value);
        }
        private string FormatSerialNumber(X509Certificate? cert)
        {
            string value = string.Empty;
            if (cert is not null && cert.SerialNumber is not null)
            {
                // The serial's bytes are turned into hex text and handed to
                // Utils.StringInsertSeparator with 2 and ":".
                value = Utils.StringInsertSeparator(Utils.BufferToHexString(cert.SerialNumber.ToByteArray()), 2, ":");
            }
            return value;
        }

        private static readonly DependencyPropertyKey PublicKeyAlgorithmShortPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(PublicKeyAlgorithmShort), typeof(string), typeof(CertificateInfoControl), new FrameworkPropertyMetadata(string.Empty));
        public static readonly DependencyProperty PublicKeyAlgorithmShortProperty = PublicKeyAlgorithmShortPropertyKey.DependencyProperty;
        public string PublicKeyAlgorithmShort
        {
            get => (string)GetValue(PublicKeyAlgorithmShortProperty);
            private set => SetValue(PublicKeyAlgorithmShortPropertyKey, value);
        }
        private string FormatPublicKeyAlgorithmShort(X509Certificate? cert)
        {
            string value = string.Empty;
            if (cert is not null)
            {
                if (cert?.CertificateStructure?.SubjectPublicKeyInfo?.AlgorithmID?.Algorithm is not null)
                {
                    // Compares the dotted OID text with three known constants; any other algorithm
                    // leaves the label empty.
                    switch (cert?.CertificateStructure?.SubjectPublicKeyInfo?.AlgorithmID?.Algorithm.ToString())
                    {
                        case Constants.OidRSA:
                            value = Languages.Translated("rkRSAshort");
                            break;
                        case Constants.OidGostRK:
                            value = Languages.Translated("rkGOSTshort");
                            break;
                        case Constants.OidGostRK2015:
                            value = Languages.Translated("rkGOST2015short");
                            break;
                    }
                }
            }
            return value;
        }

        private static readonly DependencyPropertyKey ValidityPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(Validity), typeof(string), typeof(CertificateInfoControl), new FrameworkPropertyMetadata(string.Empty));
        public static readonly DependencyProperty ValidityProperty = ValidityPropertyKey.DependencyProperty;
        public string Validity
        {
            get => (string)GetValue(ValidityProperty);
            private set => SetValue(ValidityPropertyKey, value);
        }
        private string FormatValidity(X509Certificate? cert)
        {
            string value = string.Empty;
            if (cert is not null)
            {
                // Uses the culture of the current language, which is why UpdateDisplayed has to
                // redo this after a language change.
                value = cert.NotBefore.ToString(Languages.Current.Culture) + " - " + cert.NotAfter.ToString(Languages.Current.Culture);
            }
            return value;
        }

        /// <summary>
        /// The default is translated once, when the type initializes, in whatever language is
        /// current then; later languages reach the property only when UpdateDisplayed or a
        /// certificate change sets it.
        /// </summary>
        private static readonly DependencyPropertyKey AuthoritiesPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(Authorities), typeof(string), typeof(CertificateInfoControl), new FrameworkPropertyMetadata(Languages.Translated("rkCertNotSet")));
        public static readonly DependencyProperty AuthoritiesProperty = AuthoritiesPropertyKey.DependencyProperty;
        public string Authorities
        {
            get => (string)GetValue(AuthoritiesProperty);
            private set => SetValue(AuthoritiesPropertyKey, value);
        }
        /// <summary>
        /// Lists translated usage names first, in certificate order, then the OIDs that had no
        /// translation. For usages X (translated "Client"), Y (no resource, id "1.2.3") and Z
        /// (translated "Sign") the result is "Client,Sign,1.2.3". A certificate without the
        /// extension, or a null one, gives the not-set text.
        /// </summary>
        private string FormatExtendedKeyUsages(X509Certificate? cert)
        {
            string value = string.Empty;
            if (cert is not null)
            {
                IList<DerObjectIdentifier>? extendedKeyUsages = cert.GetExtendedKeyUsage();
                if (extendedKeyUsages is not null)
                {
                    var notTranslatedOidList = new List<string>();
                    foreach (var extendedKeyUsage in extendedKeyUsages)
                    {
                        string translated = string.Empty;
                        try
                        {
                            // The OID's dotted id is used directly as the resource key; a missing
                            // key throws, is swallowed, and leaves the usage untranslated.
                            translated = Languages.Translated(extendedKeyUsage.Id);
                        }
                        catch (ResourceReferenceKeyNotFoundException) { };
                        // An empty translation is handled the same as a missing one, so the raw
                        // OID is shown.
                        if (!string.IsNullOrEmpty(translated))
                        {
                            if (!string.IsNullOrEmpty(value))
                            {
                                value = value + "," + translated;
                            }
                            else
                            {
                                value = translated;
                            }
                        }
                        else
                        {
                            notTranslatedOidList.Add(extendedKeyUsage.Id);
                        }
                    }
                    if (notTranslatedOidList.Count > 0)
                    {
                        string notTranslatedOids = string.Join(",", notTranslatedOidList);
                        if (!string.IsNullOrEmpty(value))
                        {
                            value = value + "," + notTranslatedOids;
                        }
                        else
                        {
                            value = notTranslatedOids;
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(value))
            {
                value = Languages.Translated("rkCertNotSet");
            }
            return value;
        }

        public IRelayCommand CommandViewCertificate { get; }
        /// <summary>
        /// Keeps the view button disabled while no certificate is set.
        /// </summary>
        private bool CommandViewCertificateCanExecute() => Certificate is not null;
        private void CommandViewCertificateExecute()
        {
            try
            {
                X509Certificate? cert = Certificate;

                // Re-checks because Execute can still be invoked directly while Certificate is
                // null; the throw only leads to the log entry below.
                if (cert is null)
                    throw new Exception("Unexpected error");

                // Re-encodes the BouncyCastle certificate to DER so X509Certificate2 can load it,
                // and uses the window handle hosting btnShow as the dialog's owner.
                X509Certificate2UI.DisplayCertificate(new X509Certificate2(cert.GetEncoded()),
                    (PresentationSource.FromVisual(btnShow) as HwndSource)!.Handle);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the user gets no dialog and no message.
                _logger.Error($"Failed to DisplayCertificate(): {ex.Message}: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Subject, organization and serial number do not depend on language, so only the three
        /// translated or culture-formatted strings are rebuilt here.
        /// </summary>
        public void UpdateDisplayed()
        {
            X509Certificate? cert = Certificate;
            PublicKeyAlgorithmShort = FormatPublicKeyAlgorithmShort(cert);
            Validity = FormatValidity(cert);
            Authorities = FormatExtendedKeyUsages(cert);
        }

        private void LanguageChanged(object? sender, LanguageChangedEventArgs e)
        {
            // The event can arrive on another thread; off the UI thread the refresh is queued with
            // BeginInvoke and runs later, not before this method returns.
            if (!(Dispatcher?.CheckAccess() ?? false))
            {
                Dispatcher?.BeginInvoke(new Action(UpdateDisplayed));
            }
            else
            {
                UpdateDisplayed();
            }
        }

        /// <summary>
        /// Unloaded removed the handler, so a control loaded again listens anew (once) and takes up
        /// a language changed meanwhile.
        /// </summary>
        private void CustomCertificateInfoControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The constructor has already subscribed, so removing first keeps the first Loaded
            // from adding a second subscription that would refresh twice per change.
            WeakEventManager<Languages, LanguageChangedEventArgs>.RemoveHandler(null, "LanguageChanged", LanguageChanged);
            WeakEventManager<Languages, LanguageChangedEventArgs>.AddHandler(null, "LanguageChanged", LanguageChanged);
            UpdateDisplayed();
        }

        private void CustomCertificateInfoControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // After this, language changes are missed until the next Loaded, which catches up with
            // UpdateDisplayed.
            WeakEventManager<Languages, LanguageChangedEventArgs>.RemoveHandler(null, "LanguageChanged", LanguageChanged);
        }
    }
}
