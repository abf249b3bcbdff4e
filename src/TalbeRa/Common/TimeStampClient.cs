using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Security;

namespace TalbeRa.Common
{
    /// <summary>
    /// Класс для работы со службой штампов времени
    /// Реализует отправку соответствующих запросов с
    /// поддержкой необходимых алгоритмов
    /// </summary>
    internal static class TimeStampClient
    {
        /// <summary>
        /// Таймаут ожидания ответа от службы штампов
        /// </summary>
        private static readonly TimeSpan DEFAULT_HTTP_TIMEOUT = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Http клиент для посылки запросов
        /// </summary>
        private static readonly HttpClient _httpClient;

        /// <summary>
        /// Статический конструктор
        /// </summary>
        static TimeStampClient()
        {
            // A single HttpClient is shared by every call. Its 30 s timeout applies on top of the
            // per-call Timeout, so a per-call Timeout longer than 30 s cannot take effect.
            _httpClient         = new HttpClient();
            _httpClient.Timeout = DEFAULT_HTTP_TIMEOUT;
        }

        /// <summary>
        /// Получить обычные параметры обращения к службе штампов времени
        /// </summary>
        public static TimeStampClientParameters GetDefaultParameters()
        {
            // The empty initializer leaves every value at its constructor default.
            return new TimeStampClientParameters()
            {
            };
        }        
        
        /// <summary>
        /// Отправить запрос в службу штампов времени
        /// </summary>
        /// <param name="dataToTsp"></param>
        /// <param name="operationParameters"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static async Task<TimeStampResp> GetTspResponse(
            byte[]                      dataToTsp,
            TimeStampClientParameters   operationParameters,
            CancellationToken           cancellationToken
        )
        {
            if (operationParameters == null)
                operationParameters = GetDefaultParameters();

            // Вычисляем значение хеша
            var digester = operationParameters.DigestParameters.Digester;
            // The digester may be the cached instance from the parameters object, so Reset clears
            // any state left by an earlier use.
            digester.Reset();
            // dataToTsp must not be null. An empty array is still hashed.
            digester.BlockUpdate(dataToTsp, 0, dataToTsp.Length);
            var digestValue = new byte[digester.GetDigestSize()];
            digester.DoFinal(digestValue, 0);

            cancellationToken.ThrowIfCancellationRequested();

            // https://tools.ietf.org/html/rfc3161
            var tspRequestGenerator = new TimeStampRequestGenerator();
            // With a null or empty policy, reqPolicy is left out of the request.
            if (!String.IsNullOrEmpty(operationParameters.RequestPolicyOid))
                tspRequestGenerator.SetReqPolicy(operationParameters.RequestPolicyOid);         // Какую политику используем?
            // Under RFC 3161, certReq = true asks the service to include its own certificate in
            // the response.
            tspRequestGenerator.SetCertReq(operationParameters.UseCertReq);                     // Просим добавить сертификат  TSA агента в запрос
            
            // Генерируем случайный номер запроса (рекомендуется указывать случайный номер),
            // предварительно определив его размерность в битах
            BigInteger nonce        = BigIntegers.CreateRandomBigInteger(operationParameters.NonceBitLength, new SecureRandom());
            // Получаем строку запроса
            TimeStampRequest tspRequest = tspRequestGenerator.Generate(
                operationParameters.DigestParameters.Algorithm.Algorithm, 
                digestValue, 
                nonce
            );
            byte[]     requestBytes = tspRequest.GetEncoded();

            cancellationToken.ThrowIfCancellationRequested();

            // Формируем данные запроса
            var content = new ByteArrayContent(requestBytes);
            // This is the RFC 3161 media type for a timestamp query sent over HTTP.
            content.Headers.Add("Content-Type", "application/timestamp-query");
            
            HttpResponseMessage response = null;
            
            // Отправляем запрос
            if (operationParameters.Timeout != System.Threading.Timeout.InfiniteTimeSpan)
            {
                // If the caller's token cancels, the exception is rethrown unchanged. Any other
                // cancellation, whether from the per-call timeout or from HttpClient's own
                // timeout, is turned into a TimeoutException.
                try
                {
                    // Создаем CancellationTokenSource на основе таймаута
                    using (var taskCTS = new CancellationTokenSource(operationParameters.Timeout))
                    {
                        // Связываем заранее полученный от вызывателя токен и вновь созданный
                        // В случае закрытия приложения HttpClient будет прерван раньше, чем сработает
                        // связанный таймаут
                        using (var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, taskCTS.Token))
                            response = await _httpClient.PostAsync(operationParameters.ServiceUrl, content, linkedCTS.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Проверяем сработал stopToken или таймаут
                    if (cancellationToken.IsCancellationRequested)
                        throw;
                    
                    // Сработал таймаут
                    throw new TimeoutException(String.Format(
                        "Failed to get TSP response from: {0} ({1})", 
                        operationParameters.ServiceUrl, 
                        operationParameters.Timeout)
                    );
                }
            }
            else
                response = await _httpClient.PostAsync(operationParameters.ServiceUrl, content, cancellationToken).ConfigureAwait(false);

            if (response == null)
                throw new Exception("Failed to post request: " + operationParameters.ServiceUrl);

            var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            response.Dispose();
            if (responseBytes == null)
                throw new Exception("Failed to read TSP response from: " + operationParameters.ServiceUrl);

            cancellationToken.ThrowIfCancellationRequested();

            // Декодируем ответ
            var tspResponse = new TimeStampResponse(responseBytes);
            // Status 0 means "granted". Every other status throws, including 1, "grantedWithMods".
            if (0 != tspResponse.Status)
                throw new Exception(String.Format("Bad TSP response status: {0}", tspResponse.Status));
            // The token must answer this request: its nonce, imprint and policy are checked.
            tspResponse.Validate(tspRequest);

            // The same bytes are parsed again so the caller gets the raw ASN.1 TimeStampResp
            // rather than the TimeStampResponse wrapper.
            return TimeStampResp.GetInstance(new Asn1InputStream(responseBytes).ReadObject());
        }
    }
}
