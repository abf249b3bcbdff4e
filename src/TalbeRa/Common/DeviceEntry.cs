using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalbeRa.Common
{
    /// <summary>
    /// DeviceEntry object
    /// </summary>
    internal class DeviceEntry
    {
		/// <summary>
		/// Certificate PEM encoded
		/// </summary>
        private string _certificatePemEncoded = null;
		
		/// <summary>
		/// Key Usage
		/// </summary>
		private bool[] _keyUsage = null;
		
		/// <summary>
		/// Extended Key Usage's list
		/// </summary>
		private IList<DerObjectIdentifier> _extendedKeyUsages = null;
		
		/// <summary>
		/// Date of certificate start
		/// </summary>
		private string _certNotBefore = null;
		
		/// <summary>
		/// Date of certificate end
		/// </summary>
		private string _certNotAfter = null;
		
		/// <summary>
		/// Key's issuer DN
		/// </summary>
		private string _issuerDn = null;
		
		/// <summary>
		/// Key's issuer CN
		/// </summary>
		private string _issuerCn = null;
		
		/// <summary>
		/// Key's owner DN
		/// </summary>
		private string _subjectDn = null;
		
		/// <summary>
		/// Key's owner CN
		/// </summary>
		private string _subjectCn = null;
		
		/// <summary>
		/// Subject's IIN
		/// </summary>
		private string _subjectIIN = null;
		
		/// <summary>
		/// Subject's Email
		/// </summary>
		private string _subjectEmail = null;
		
		/// <summary>
		/// Subject's Organization
		/// </summary>
		private string _subjectOrganization = null;
		
		/// <summary>
		/// Subject's BIN
		/// </summary>
		private string _subjectBIN = null;
		
		/// <summary>
		/// Authority Key Identifier
		/// </summary>
		private string _authorityKeyIdentifier = null;
		
		/// <summary>
		/// Subject Key Identifier
		/// </summary>
		private string _keyId = null;
		
		/// <summary>
		/// Serial Number
		/// </summary>
		private string _serialNumber = null;
		
		/// <summary>
		/// Public Key OID
		/// </summary>
		private string _keyAlgorithmOID = null;
		
		/// <summary>
		/// Signature Algorithm OID
		/// </summary>
		private string _signAlgorithmOID = null;
		
		/// <summary>
		/// Compare DeviceEntry IDs
		/// </summary>
		public static bool IdEquals(string idFirst, string idSecond)
		{
			// Two ids match when equal ignoring case, or when equal after trailing NUL and newline
			// characters are cut from both. For example "ab\0\0" matches "AB". A null idFirst or
			// idSecond that fails the first test throws NullReferenceException at TrimEnd.
			return string.Equals(idFirst, idSecond, StringComparison.OrdinalIgnoreCase) || string.Equals(idFirst.TrimEnd(_idEndTrimmedChars), idSecond.TrimEnd(_idEndTrimmedChars), StringComparison.OrdinalIgnoreCase);
		}
		
		/// <summary>
		/// Keys Label
		/// </summary>
        public string Id { get; }
		
		/// <summary>
		/// X509 v3 Key's certificate
		/// </summary>
		public X509Certificate Certificate { get; }
		
		/// <summary>
		/// Raw certificate if device can export it
		/// </summary>
        public byte[] CertificateDeviceEncoded { get; }
		
		/// <summary>
		/// Raw public key if device can't export device encoded key
		/// </summary>
        public byte[] PublicKeyBytes { get; }
		
		/// <summary>
		/// DER encoded certificated get
		/// </summary>
        public byte[] CertificateDerEncoded => Certificate?.GetEncoded();
		
		/// <summary>
		/// PEM encoded certificated get
		/// </summary>
        public string CertificatePemEncoded
        {
            get
            {
                if (Certificate == null)
                    throw new InvalidOperationException("Certificate not set");

                // The PEM text is built once and kept. Every later read returns the same string
                // while it stays non-empty.
                if (string.IsNullOrEmpty(_certificatePemEncoded))
                {
                    using (var textWriter = new StringWriter())
                    {
                        // The writer is flushed before ToString so the buffered PEM text reaches
                        // the StringWriter.
                        var pemWriter = new PemWriter(textWriter);
                        pemWriter.WriteObject(Certificate);
                        pemWriter.Writer.Flush();
                        _certificatePemEncoded = textWriter.ToString();
                    }
                }

                return _certificatePemEncoded;
            }
        }
		
		/// <summary>
		/// DeviceEntry constructor
		/// </summary>
        public DeviceEntry(string id, X509Certificate certificate)
        {
            // This constructor needs a certificate. A null id is stored as an empty string so
            // IdEquals and later comparisons get a string.
            Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
            Id = id ?? string.Empty;
            CertificateDeviceEncoded = null;
        }
		
		/// <summary>
		/// DeviceEntry constructor
		/// </summary>
		public DeviceEntry(string id, X509Certificate certificate, byte[] certificateDeviceEncoded)
            : this(id, certificate)
        {
            // An empty array is rejected the same way as null, with ArgumentNullException.
            if (certificateDeviceEncoded == null || certificateDeviceEncoded.Length < 1)
                throw new ArgumentNullException(nameof(certificateDeviceEncoded));
            // A copy is stored, so later changes to the caller's array do not reach this entry.
            CertificateDeviceEncoded = certificateDeviceEncoded.ToArray();
        }
		
		/// <summary>
		/// DeviceEntry constructor
		/// </summary>
		public DeviceEntry(string id, byte[] publicKeyBytes)
        {
            // This constructor leaves Certificate null. Every certificate-based getter on such an
            // entry either throws InvalidOperationException or dereferences null, and that
            // includes ToJson.
            Id = id ?? string.Empty;
            CertificateDeviceEncoded = null;
            if (publicKeyBytes == null || publicKeyBytes.Length < 1)
                throw new ArgumentNullException(nameof(publicKeyBytes));
            // A copy is stored, so the caller's buffer can be reused after the call.
            PublicKeyBytes = publicKeyBytes.ToArray();
        }
		
		/// <summary>
		/// Convert self to json string
		/// </summary>
        public virtual string ToJson()
        {
            // Each value is computed from Certificate when read. An entry built from public key
            // bytes alone cannot be serialized.
            JObject rv = new JObject
            {
                ["certNotBefore"] = CertNotBefore,
                ["issuerCn"] = IssuerCn,
                ["authorityKeyIdentifier"] = AuthorityKeyIdentifier,
                ["serialNumber"] = SerialNumber,
                ["certNotAfter"] = CertNotAfter,
                ["issuerDn"] = IssuerDn,
                ["keyId"] = KeyId,
                ["alias"] = Alias,
                ["pem"] = CertificatePemEncoded,
                ["subjectCn"] = SubjectCn,
                ["algorithm"] = Algorithm,
                ["subjectDn"] = SubjectDn,
            };
            // The JSON comes out on one line with no indentation, the form ToString also returns.
            return rv.ToString(Formatting.None);
        }
		
		/// <summary>
		/// Convert self to json string
		/// </summary>
        public override string ToString()
        {
            return ToJson();
        }
		
		/// <summary>
		/// Determine whether DeviceEntry certificate is a signing one
		/// </summary>
		public virtual bool IsSignatureCertificate()
        {
            return Certificate.IsSignatureCertificate();
        }
		
		/// <summary>
		/// Key Usage
		/// </summary>
        public bool[] KeyUsageBits
        {
            get
            {
                if (Certificate == null)
                    throw new InvalidOperationException("Certificate not set");
                
                // The result is cached only while it is non-null. If the certificate has no key
                // usage, it is asked again on every read.
                if (_keyUsage == null)
                    _keyUsage = Certificate.GetKeyUsage();

                return _keyUsage;
            }
        }
		
		/// <summary>
		/// Extended Key Usage's list
		/// </summary>
        public IList<DerObjectIdentifier> ExtendedKeyUsages
        {
            get
            {
                if (Certificate == null)
                    throw new InvalidOperationException("Certificate not set");

                // The same caching rule applies here: a null result is not kept and is fetched
                // again next time.
                if (_extendedKeyUsages == null)
                    _extendedKeyUsages = Certificate.GetExtendedKeyUsage();

                return _extendedKeyUsages;
            }
        }
		
		/// <summary>
		/// Date of certificate start
		/// </summary>
        public string CertNotBefore
        {
            get
            {
                if (string.IsNullOrEmpty(_certNotBefore))
                {
                    // The value is the validity start in Unix milliseconds as decimal text, for
                    // example "1700000000000", not a formatted date.
                    _certNotBefore = Certificate.GetNotBeforeUnixMilliseconds().ToString();
                }

                return _certNotBefore;
            }
        }
		
		/// <summary>
		/// Date of certificate end
		/// </summary>
		public string CertNotAfter
        {
            get
            {
                if (string.IsNullOrEmpty(_certNotAfter))
                {
                    // This is the validity end in the same Unix-milliseconds text form as
                    // CertNotBefore.
                    _certNotAfter = Certificate.GetNotAfterUnixMilliseconds().ToString();
                }

                return _certNotAfter;
            }
        }
		
		/// <summary>
		/// Key's issuer DN
		/// </summary>
        public string IssuerDn
        {
            get
            {
                if (Certificate == null)
                    throw new InvalidOperationException("Certificate not set");
                
                if (string.IsNullOrEmpty(_issuerDn))
                {
                    _issuerDn = Certificate.IssuerDN.ToString();
                }

                return _issuerDn;
            }
        }
		
		/// <summary>
		/// Key's issuer CN
		/// </summary>
        public string IssuerCn
        {
            get
            {
                // An empty or null common name is never cached, so it is looked up again on each
                // read.
                if (string.IsNullOrEmpty(_issuerCn))
                {
                    _issuerCn = Certificate.GetIssuerCommonName();
                }

                return _issuerCn;
            }
        }
		
		/// <summary>
		/// Key's owner DN
		/// </summary>
        public string SubjectDn
        {
            get
            {
                if (Certificate == null)
                    throw new InvalidOperationException("Certificate not set");
                
                if (string.IsNullOrEmpty(_subjectDn))
                {
                    _subjectDn = Certificate.SubjectDN.ToString();
                }

                return _subjectDn;
            }
        }
		
		/// <summary>
		/// Key's owner CN
		/// </summary>
        public string SubjectCn
        {
            get
            {
                if (string.IsNullOrEmpty(_subjectCn))
                {
                    _subjectCn = Certificate.GetSubjectCommonName();
                }

                return _subjectCn;
            }
        }
		
		/// <summary>
		/// Subject's IIN
		/// </summary>
        public string SubjectIIN
        {
            get
            {
                if (string.IsNullOrEmpty(_subjectIIN))
                {
                    _subjectIIN = Certificate.GetSubjectIIN();
                }

                return _subjectIIN;
            }
        }
		
		/// <summary>
		/// Subject's Email
		/// </summary>
        public string SubjectEmail
        {
            get
            {
                // Unlike the other getters, an empty string is cached here. Only null triggers a
                // new lookup.
                if (_subjectEmail == null)
                {
                    _subjectEmail = Certificate.GetSubjectEmail();
                }

                return _subjectEmail;
            }
        }
		
		/// <summary>
		/// Subject's Organization
		/// </summary>
        public string SubjectOrganization
        {
            get
            {
                if (string.IsNullOrEmpty(_subjectOrganization))
                {
                    _subjectOrganization = Certificate.GetSubjectOrganization();
                }

                return _subjectOrganization;
            }
        }
		
		/// <summary>
		/// Subject's BIN
		/// </summary>
        public string SubjectBIN
        {
            get
            {
                if (string.IsNullOrEmpty(_subjectBIN))
                {
                    _subjectBIN = Certificate.GetSubjectBIN();
                }

                return _subjectBIN;
            }
        }
		
		/// <summary>
		/// Authority Key Identifier
		/// </summary>
        public string AuthorityKeyIdentifier
        {
            get
            {
                if (string.IsNullOrEmpty(_authorityKeyIdentifier))
                {
                    _authorityKeyIdentifier = Certificate.GetAuthorityKeyIdentifierHex();
                }

                return _authorityKeyIdentifier;
            }
        }
		
		/// <summary>
		/// Subject Key Identifier
		/// </summary>
		public string KeyId
        {
            get
            {
                if (string.IsNullOrEmpty(_keyId))
                {
                    _keyId = Certificate.GetSubjectKeyIdentifierHex();
                }

                return _keyId;
            }
        }
		
		/// <summary>
		/// Related key's label
		/// </summary>
        public string Alias => KeyId;
		
		/// <summary>
		/// Serial Number
		/// </summary>
        public string SerialNumber
        {
            get
            {
                if (string.IsNullOrEmpty(_serialNumber))
                {
                    _serialNumber = Certificate.GetSerialNumberHex();
                }

                return _serialNumber;
            }
        }
		
		/// <summary>
		/// Public Key OID
		/// </summary>
        public string KeyAlgorithmOID
        {
            get
            {
                if (string.IsNullOrEmpty(_keyAlgorithmOID))
                {
                    _keyAlgorithmOID = Certificate.GetPublicKeyAlgorithmOID();
                }

                return _keyAlgorithmOID;
            }
        }
		
		/// <summary>
		/// Signature Algorithm OID
		/// </summary>
		public string SignAlgorithmOID
        {
            get
            {
                // A value set through the setter takes precedence over the certificate's own
                // signature algorithm, even when Certificate is null.
                if (!string.IsNullOrEmpty(_signAlgorithmOID))
                    return _signAlgorithmOID;
                if (Certificate == null)
                    throw new InvalidOperationException("Certificate not set");
                if (string.IsNullOrEmpty(_signAlgorithmOID))
                {
                    _signAlgorithmOID = Certificate.SigAlgOid;
                }

                return _signAlgorithmOID;
            }
			// Setting null or empty makes the next read fall back to Certificate.SigAlgOid.
			set { _signAlgorithmOID = value; }
		}
		
		/// <summary>
		/// Public Key Encryption Algorithm
		/// </summary>
        public string Algorithm
        {
            get
            {
                // This is computed on every read and never cached.
                return Certificate.GetPublicKeyAlgorithmName();
            }
        }
		
		/// <summary>
		/// These are the characters cut from the end of ids before the second comparison in
		/// IdEquals.
		/// </summary>
		private static readonly char[] _idEndTrimmedChars = new char[] { '\x00', '\n' };
    }
}
