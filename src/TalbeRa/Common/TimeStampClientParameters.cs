using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using System;

namespace TalbeRa.Common
{
    /// <summary>
    /// Параметры для отправки запроса в службу штампов времени и интерпретации ответа
    /// </summary>
    internal class TimeStampClientParameters
    {
        #region Константы
        /// <summary>
        /// Константы НОК ГО РК для параметра TsaPolicy
        /// </summary>
        /// <remarks>
        /// Полный текст политик можно получить по адресу http://pki.gov.kz/tsp/?lang=rus
        /// В случае использования своего ПО при выборе TsaPolicy следует исходить из возможностей
        /// службы штампов, которая выдает отметки, а также из системных требований обработки
        /// временных отметок. 
        /// </remarks>
        public const string NCATsaPolicyGost34310       = "1.2.398.3.3.2.6.1";
        /// <summary>
        /// TsaPolicyDefault points at this policy, so every request carries it unless a caller sets
        /// RequestPolicyOid to something else.
        /// </summary>
        public const string NCATsaPolicyRsaSha256       = "1.2.398.3.3.2.6.2";
        public const string NCATsaPolicyGost34310One    = "1.2.398.3.3.2.6.3";

        /// <summary>
        /// Параметры по умолчанию
        /// </summary>
        public const string TsaPolicyDefault                = NCATsaPolicyRsaSha256;
        /// <summary>
        /// The constructor writes this into the backing field directly, so the ServiceUrl setter's
        /// checks never run for the default value.
        /// </summary>
        public const string ServiceUrlDefault               = "http://tsp.pki.gov.kz";
        /// <summary>
        /// When set, this environment variable replaces ServiceUrlDefault.
        /// </summary>
        public const string ServiceUrlEnvironmentVariable   = "GALTAVO_TSP_URL";
        /// <summary>
        /// Passed straight to the random generator, so 64 gives a nonce in the range 0 to 2^64 - 1.
        /// </summary>
        public const int    NonceBitLengthDefault           = 64;
        public const bool   UseCertReqDefault               = true;

        /// <summary>
        /// Время ожидания ответа от службы штампов
        /// </summary>
        private static readonly TimeSpan DEFAULT_CLIENT_TIMEOUT = TimeSpan.FromSeconds(15);
        #endregion

        /// <summary>
        /// This field is public, so writing to it directly skips the null, format and scheme checks
        /// in ServiceUrl.
        /// </summary>
        public string               _serviceUrl;
        private DigestParameters    _digestParameters;

        /// <summary>
        /// URL службы штампов времени
        /// </summary>
        public string ServiceUrl        { 
            get => _serviceUrl;
            set
            {
                // An empty string is rejected here as well as null, although the exception type is
                // ArgumentNullException.
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentNullException("ServiceUrl");

                // RelativeOrAbsolute lets a relative string pass this check. It then fails in the
                // Uri constructor below, which needs an absolute URI and throws
                // UriFormatException.
                if (!Uri.IsWellFormedUriString(value, UriKind.RelativeOrAbsolute))
                    throw new ArgumentException("Invalid ServiceUrl format: " + value);
                
                Uri uri = new Uri(value);
                // Only plain http is accepted; an https address throws.
                if (uri.Scheme != Uri.UriSchemeHttp)
                    throw new ArgumentException("Invalid ServiceUrl scheme: " + value + ": " + uri.Scheme);

                _serviceUrl = value;
            }
        }
        /// <summary>
        /// Таймаут операции
        /// </summary>
        public TimeSpan Timeout         { get; set; }
        /// <summary>
        /// OID запрашиваемой политики TSP агента
        /// </summary>
        public string RequestPolicyOid  { get; set; }
        /// <summary>
        /// Определяет разрядность числа, используемого для генерации уникального идентификатора запроса 
        /// </summary>
        public int    NonceBitLength    { get; set; }
        /// <summary>
        /// Определяет необходимость добавления сертификата TSP агента в запрос на выдачу временой метки 
        /// </summary>
        public bool   UseCertReq        { get; set; }
        /// <summary>
        /// Параметры алгоритма хэширования данных для временной метки
        /// </summary>
        public DigestParameters DigestParameters
        {
            get
            {
                // SHA-256 with an explicit DER NULL parameter is built on first read and then
                // kept. Every later read returns the same digester instance.
                if (_digestParameters == null)
                {
                    _digestParameters = new DigestParameters(
                        new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, Org.BouncyCastle.Asn1.DerNull.Instance),
                        new Org.BouncyCastle.Crypto.Digests.Sha256Digest()
                    );
                }
                return _digestParameters;
            }
            set => _digestParameters = value;
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public TimeStampClientParameters()
        {
            // Устанавливаем позначения по умолчанию
            _serviceUrl         = Environment.GetEnvironmentVariable(ServiceUrlEnvironmentVariable) ?? ServiceUrlDefault;
            RequestPolicyOid    = TsaPolicyDefault;
            NonceBitLength      = NonceBitLengthDefault;
            UseCertReq          = UseCertReqDefault;
            Timeout             = DEFAULT_CLIENT_TIMEOUT; 
            // Null defers creation to the first read of DigestParameters.
            _digestParameters   = null;
        }
    }
}
