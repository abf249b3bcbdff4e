using System;
using System.Linq;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using System.Security.Cryptography.X509Certificates;


namespace TalbeRa.ServiceCore
{
    /// <summary>
    /// PKCS12 либо ESAP18 контейнер с ключевой парой.
    /// </summary>
    internal class Pkcs12KeyPair
    {
        /// <summary>
        /// Пароль для извлечения закрытого ключа из контейнера.
        /// Не пустая строка.
        /// </summary>
        public string Password { get; }

        /// <summary>
        /// Байтовое содержимое контейнера. На данный момент поддерживается единственный контейнер с одним сертификатом.
        /// </summary>
        public byte[] Body { get; }

        /// <summary>
        /// Возвращает сертификат из контейнера. 
        /// Идентично X509Certificate2.CreateFromPkcs12()
        /// </summary>
        public X509Certificate2 Certificate
        {
            get
            {
                
                // Parsed on first access and then cached, so a wrong password or a bad body fails
                // here, not in the constructor.
                if (_serverCertificate == null)
                {
                    // throws CryptographicException
                    _serverCertificate = new X509Certificate2(this.Body, this.Password);
                }
                return _serverCertificate;
            }
        }
        protected X509Certificate2? _serverCertificate;

        public Pkcs12KeyPair(byte[] body, string password)
        {
            // An empty body is rejected like a null one, both as ArgumentNullException.
            if (body == null || body.Length < 1)
            {
                throw new ArgumentNullException("body");
            }

            if (String.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }

            this._serverCertificate = null;
            // The copy keeps later edits to the caller's array from changing what the certificate
            // is parsed from.
            this.Body = body.ToArray();
            this.Password = password;
        }
    }
}
