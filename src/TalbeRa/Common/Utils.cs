using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography.Xml;


namespace TalbeRa.Common
{
    internal static class Utils
    {
        /// <summary>
        /// Формирует уникальный идентификатор для SignID
        /// </summary>
        /// <returns></returns>
        public static string GenerateUniqueIdentifier()
        {
            // Ticks of local time; a call within the same clock tick as the last one takes the
            // next number, so every string is new.
            lock (_identifierLock)
            {
                _lastIdentifier = Math.Max(DateTime.Now.Ticks, _lastIdentifier + 1);
                return _lastIdentifier.ToString();
            }
        }

        private static readonly object _identifierLock = new object();
        private static long _lastIdentifier;

        /// <summary>
        /// Переводит массив байт в Hex-строку в верхнем регистре
        /// </summary>
        /// <param name="toConvert"></param>
        /// <returns></returns>
        public static string BufferToHexString(byte[] toConvert)
        {
            // Both null and empty input give an empty string.
            if (toConvert == null || toConvert.Length < 1)
                return String.Empty;

            // For example, {0x0A, 0xFF} becomes "0A-FF" and then "0AFF".
            return BitConverter.ToString(toConvert).Replace("-", "");
        }
        /// <summary>
        /// Переводит Hex-строку в Байтовый массив
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] HexStringToBuffer(string input)
        {
            // With an odd length the last character is ignored, so "ABC" gives the single byte
            // 0xAB. Null input throws.
            int len = input.Length >> 1;
            byte[] rv = new byte[len];

            using (StringReader stringReader = new StringReader(input))
                for (int i = 0; i < len; ++i)
                    rv[i] = Convert.ToByte(new string(new char[2] { (char)stringReader.Read(), (char)stringReader.Read() }), 16);

            return rv;
        }

        /// <summary>
        /// Определяет класс алгоритма по переданному OID
        /// </summary>
        /// <param name="oid"></param>
        /// <returns></returns>
        public static string GetNcaAlgorithmName(string oid)
        {
            // An OID not listed here is returned unchanged, so callers receive the OID string
            // itself as the name.
            if (oid.Equals(Constants.OidRSA))
                return Constants.NcaAlgNameRSA;
            if (oid.Equals(Constants.OidGostRK))
                return Constants.NcaAlgNameGostRK;
            if (oid.Equals(Constants.OidGostRK2015))
                return Constants.NcaAlgNameGostRK2015;
            return oid;
        }

        /// <summary>
        /// Добавляет разделитель через каждое заданное количество знаков в строку
        /// </summary>
        /// <param name="src"></param>
        /// <param name="len"></param>
        /// <param name="sep"></param>
        /// <returns></returns>
        public static string StringInsertSeparator(string src, int len, string sep)
        {
            // len must be positive: if len is 0 and src is non-empty, the modulo below divides by
            // zero.
            if (string.IsNullOrEmpty(src) || src.Length <= len || string.IsNullOrEmpty(sep))
                return src;

            string rv = string.Empty;
            src.ToCharArray()
                .Select((ch, ind) => new { ind = ind, ch = ch })
                .ToList()
                .ForEach(
                    (ch) =>
                    {
                        // A separator goes before every len-th character except the first. For
                        // example, "ABCDEF", 2, ":" gives "AB:CD:EF", with no separator at either
                        // end.
                        rv += ch.ind > 0 && (ch.ind % len) == 0 ? (sep + ch.ch) : ch.ch.ToString();
                    }
                );

            return rv;
        }

        /// <summary>
        /// Освобождает ресурсы используемые объектами класса
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        public static void DisposeEnumerable<T>(this IEnumerable<T> source)
        {
            // Count() walks the sequence once before the disposal pass. Elements that are not
            // IDisposable are skipped.
            if ((source != null) && (source.Count() > 0))
                foreach (IDisposable obj in source.OfType<IDisposable>())
                    obj?.Dispose();
        }
    }
}
