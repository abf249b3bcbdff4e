/*
 * Extension methods that read fields from a BouncyCastle X509Certificate and return them as plain
 * values. These values are key-usage flags, validity bounds as Unix milliseconds, the first values
 * of issuer and subject name attributes, key identifiers and the serial number as hex text, and
 * the public key algorithm. Each method stands alone and throws ArgumentNullException on a null
 * certificate. The string readers return an empty string rather than null when a value is absent.
 */
namespace TalbeRa.Common
{
    using System;
    using System.Collections.Generic;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.X509.Extension;

    internal static class CertificateExtensions
    {
        /// <summary>
        /// True only when the key usage extension exists and both bit 0 (digitalSignature) and bit
        /// 1 (nonRepudiation) are set; a certificate without the extension gives false.
        /// </summary>
        public static bool IsSignatureCertificate(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            var keyUsage = certificate.GetKeyUsage();
            return (keyUsage != null && keyUsage[0] && keyUsage[1]);
        }

        public static long GetNotBeforeUnixMilliseconds(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            // The DateTimeOffset constructor takes offset zero for a DateTime of Utc kind and the
            // local offset for any other kind, so the milliseconds depend on the Kind of
            // NotBefore.
            return new DateTimeOffset(certificate.NotBefore).ToUnixTimeMilliseconds();
        }

        public static long GetNotAfterUnixMilliseconds(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            // Same conversion as for NotBefore, applied to the end of the validity period.
            return new DateTimeOffset(certificate.NotAfter).ToUnixTimeMilliseconds();
        }

        public static string GetIssuerCommonName(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            // When the issuer name holds several CN values only the first is returned; with none
            // the result is an empty string.
            var values = certificate.IssuerDN.GetValueList(X509Name.CN);
            if (values != null && values.Count > 0)
                return values[0].ToString();

            return string.Empty;
        }

        public static string GetSubjectCommonName(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            var values = certificate.SubjectDN.GetValueList(X509Name.CN);
            if (values != null && values.Count > 0)
                return values[0].ToString();

            return string.Empty;
        }

        public static string GetSubjectIIN(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));
                
            // Reads the SerialNumber attribute of the subject name, not the certificate's own
            // serial number, which GetSerialNumberHex returns.
            var values = certificate.SubjectDN.GetValueList(X509Name.SerialNumber);
            if (values != null && values.Count > 0)
                return values[0].ToString();

            return string.Empty;
        }

        public static string GetSubjectBIN(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));
                
            // Takes the first OU value of the subject name; a name without OU gives an empty
            // string.
            var values = certificate.SubjectDN.GetValueList(X509Name.OU);
            if (values != null && values.Count > 0)
                return values[0].ToString();

            return string.Empty;
        }
        
        public static string GetSubjectOrganization(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));
                
            // Takes the first O value of the subject name, or an empty string when there is none.
            var values = certificate.SubjectDN.GetValueList(X509Name.O);
            if (values != null && values.Count > 0)
                return values[0].ToString();

            return string.Empty;
        }
        
        public static string GetSubjectEmail(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));
                
            var values = certificate.SubjectDN.GetValueList(X509Name.EmailAddress);
            // The email attribute of the subject name wins; subject alternative names are searched
            // only when it is missing.
            if (values != null && values.Count > 0)
                return values[0].ToString();

            var altNames = certificate.GetSubjectAlternativeNames();
            if (altNames != null)
            {
                IList<object> altNameEnumerator = null;
                foreach (var current in altNames)
                {
                    altNameEnumerator = current;
                    if (altNameEnumerator != null && altNameEnumerator.Count > 1)
                    {
                        // Each alternative name comes as a list holding the GeneralName tag and
                        // then the value. Tag 1 is rfc822Name, so the first e-mail entry ends the
                        // search and entries with other tags are skipped.
                        if (altNameEnumerator[0].Equals(1))
                        {
                            return altNameEnumerator[1]?.ToString() ?? string.Empty;
                        }
                    }
                }   
            }

            return string.Empty;
        }

        public static string GetAuthorityKeyIdentifierHex(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            // Extensions exist only in version 3 certificates, so older versions go straight to
            // the empty result.
            if (certificate.Version >= 3)
            {
                var extensionValue = certificate.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier);
                if (extensionValue != null)
                {
                    // Only the keyIdentifier field is used. Any issuer name and serial fields in
                    // the extension are ignored, and an extension without keyIdentifier yields an
                    // empty string.
                    var structure = new AuthorityKeyIdentifierStructure(extensionValue);
                    if (structure != null)
                    {
                        var keyIdentifier = structure.GetKeyIdentifier();
                        if (keyIdentifier != null)
                        {
                            return Utils.BufferToHexString(keyIdentifier);
                        }
                    }
                }
            }
            return string.Empty;
        }

        public static string GetSubjectKeyIdentifierHex(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            if (certificate.Version >= 3)
            {
                // Same path as the authority identifier, reading the subject key identifier
                // extension instead.
                var extensionValue = certificate.GetExtensionValue(X509Extensions.SubjectKeyIdentifier);
                if (extensionValue != null)
                {
                    var structure = new SubjectKeyIdentifierStructure(extensionValue);
                    if (structure != null)
                    {
                        var keyIdentifier = structure.GetKeyIdentifier();
                        if (keyIdentifier != null)
                        {
                            return Utils.BufferToHexString(keyIdentifier);
                        }
                    }
                }
            }

            return string.Empty;
        }

        public static string GetSerialNumberHex(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            // BigInteger.ToByteArray gives signed big-endian bytes, so a serial whose top bit is
            // set gains a leading zero byte: serial 128 becomes 00 80 before hex formatting.
            return Utils.BufferToHexString(certificate.SerialNumber.ToByteArray());
        }

        public static string GetPublicKeyAlgorithmOID(this X509Certificate certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            // Returns the public key algorithm identifier of SubjectPublicKeyInfo as
            // dotted-decimal OID text.
            return certificate.CertificateStructure.SubjectPublicKeyInfo.AlgorithmID.Algorithm.ToString();
        }

        public static string GetPublicKeyAlgorithmName(this X509Certificate certificate)
        {
            // The null check happens inside GetPublicKeyAlgorithmOID; Utils.GetNcaAlgorithmName
            // then maps the OID text to a name.
            return Utils.GetNcaAlgorithmName(GetPublicKeyAlgorithmOID(certificate));
        }
    }
}
