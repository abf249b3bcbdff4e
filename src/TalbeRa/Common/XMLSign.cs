/*
 * Produces an enveloped XML signature where the device context does the hashing and signing
 * instead of SignedXml. Document hashes the canonicalized document, builds a SignedInfo holding
 * that digest, reformats it through BuildCustomFormattedXmlDocument, canonicalizes and hashes it,
 * and has the device sign that hash with the PIN. It then wraps everything in a Signature element.
 * The algorithm URIs come from the certificate's signature OID through the two Get methods, which
 * must stay in step. DocumentsArray calls Document once per string with the same device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Org.BouncyCastle.Asn1.X509;

namespace TalbeRa.Common
{
    /// <summary>
    /// Класс помошник для XML подписания
    /// </summary>
    static class XMLSign
    {
        /// <summary>
        /// Подписывает XML документ с помощью указанных ключей
        /// Включение комментариев в контент не поддерживается
        /// </summary>
        /// <param name="deviceInfo"></param>
        /// <param name="content"></param>
        /// <param name="prefix"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static async Task<string> Document(DataSelectResult deviceInfo, string content, string prefix, CancellationToken cancellationToken)
        {
            // All inputs are checked before any device work. The device, a certificate and a
            // non-empty PIN are each required because later steps hash, sign and embed the
            // certificate.
            if (deviceInfo == null)
                throw new ArgumentNullException("deviceInfo");
            if (deviceInfo.DeviceContext?.Value == null)
                throw new ArgumentException("deviceInfo.Device");
            if (deviceInfo.Entry == null || deviceInfo.Entry.Certificate == null)
                throw new ArgumentException("deviceInfo.Entry");
            if (string.IsNullOrEmpty(deviceInfo.PINCode))
                throw new ArgumentException("deviceInfo.PINCode");
            if (string.IsNullOrEmpty(content))
                throw new ArgumentNullException("content");

            /* Выбираем параметры алгоритма вычисления хэша */
            AlgorithmIdentifier signatureAlgorithm = deviceInfo.Entry.Certificate.CertificateStructure.SignatureAlgorithm;
            // The certificate's own signature algorithm drives both the digester chosen here and
            // the XML method URIs below, so one certificate yields one consistent set of
            // algorithms.
            DigestParameters digestParameters = deviceInfo.DeviceContext.Value.GetDigester(signatureAlgorithm);

            /* Загружаем контент в виде XmlDocument */
            XmlDocument xmlDoc = new XmlDocument() { PreserveWhitespace = true };
            // PreserveWhitespace keeps the original whitespace nodes, which the canonical form
            // hashed below includes. Without it the hash would cover different bytes than a
            // verifier reading the original text.
            xmlDoc.LoadXml(content);

            cancellationToken.ThrowIfCancellationRequested();

            /* Подпись относится только к тому, что находится внутри корневого узла */
            if (xmlDoc.DocumentElement == null)
                throw new Exception("XML DocumentElement not found (null)");

            bool xmlDeclarationInserted = false;
            // A declaration is added when the first node is anything else. Canonicalization drops
            // declarations, so the digest is unaffected. The flag lets the output prepend it
            // later, because the spliced result is built from the original text, which lacks it.
            if ((xmlDoc.FirstChild != null) && (xmlDoc.FirstChild.NodeType != XmlNodeType.XmlDeclaration))
            {
                /* Вставляем xml метку <?xml version="1.0"  encoding="utf-8"  standalone="no"?> */
                XmlDeclaration newNode = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", "no");
                xmlDoc.InsertBefore(newNode, xmlDoc.FirstChild);
                xmlDeclarationInserted = true;
            }

            /* Вычисляем дайджест всего документа */
            XmlDsigEnvelopedSignatureTransform envFileFilter = new XmlDsigEnvelopedSignatureTransform(true);
            // The enveloped transform followed by comment-preserving canonicalization mirrors the
            // two transforms added to the Reference below, so a verifier applying that Reference
            // reproduces exactly these bytes.
            envFileFilter.LoadInput(xmlDoc);
            XmlDsigC14NWithCommentsTransform c14n = new XmlDsigC14NWithCommentsTransform();
            c14n.LoadInput(envFileFilter.GetOutput());
            /* Получаем поток для расчета */
            byte[] file = ((MemoryStream)c14n.GetOutput()).ToArray();
            /* Подсчитываем дайджест всего документа */
            byte[] documentDigest = await deviceInfo.DeviceContext.Value.DigestData(file, digestParameters, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            /* Выбираем метод дайджеста документа в зависимости от алгоритма */
            string digestMethod = GetXmlReferenceDigestMethod(signatureAlgorithm);
            /* Создаем ссылку на подписываемый документ */
            Reference reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform(true));
            reference.AddTransform(new XmlDsigC14NWithCommentsTransform());
            // DigestMethod and DigestValue are filled in directly, so the reference digest is the
            // one the device produced and SignedXml never recomputes it.
            reference.DigestMethod = digestMethod;
            reference.DigestValue = documentDigest;

            cancellationToken.ThrowIfCancellationRequested();

            /* Выбираем метод подписания в зависимости от алгоритма */
            string signatureMethod = GetXmlReferenceSignatureMethod(signatureAlgorithm);
            SignedInfo signedInfo = new SignedInfo()
            {
                CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl,
                SignatureMethod = signatureMethod
            };
            signedInfo.AddReference(reference);
            XmlElement signatureInfoXmlElement = signedInfo.GetXml();

            // The prefix is applied before reformatting and canonicalization, so the signed
            // SignedInfo bytes already carry it. The same prefixing is repeated on the full
            // Signature below so the two agree.
            if (!string.IsNullOrEmpty(prefix))
                SetPrefixRecursively(signatureInfoXmlElement, prefix);

            cancellationToken.ThrowIfCancellationRequested();

            /* Подписываемся */
            string baseUri = xmlDoc.BaseURI;
            XmlSecureResolver resolver = new XmlSecureResolver(new XmlUrlResolver(), baseUri);
            // SignedInfo goes through the same formatter as the final Signature, so the line
            // breaks it gains here are the ones that appear in the output. This keeps the signed
            // bytes and the emitted text identical.
            XmlDocument customFormattedXmlDocument = BuildCustomFormattedXmlDocument(signatureInfoXmlElement, resolver, baseUri);
            /* Переносим неймспейсы корневого узла документа в SignedInfo */
            XmlSign.Console.CanonicalXmlNodeList rootNamespaces = XmlSign.Console.Utils.GetPropagatedAttributes(xmlDoc.DocumentElement);
            // Once inserted under the root, SignedInfo inherits the root's in-scope namespaces,
            // and canonicalization includes them. Copying them in now makes the signed bytes match
            // what a verifier canonicalizes in place.
            XmlSign.Console.Utils.AddNamespaces(customFormattedXmlDocument.DocumentElement, rootNamespaces);

            cancellationToken.ThrowIfCancellationRequested();

            // The canonicalization transform named in SignedInfo is the one used here, so the
            // method written into the XML is the one that produced the hashed bytes.
            Transform canonicalizationMethodObject = signedInfo.CanonicalizationMethodObject;
            canonicalizationMethodObject.Resolver = resolver;
            canonicalizationMethodObject.LoadInput(customFormattedXmlDocument);
            /* Считываем SignedInfo */
            byte[] byteSignedInfo = ((MemoryStream)canonicalizationMethodObject.GetOutput()).ToArray();

            cancellationToken.ThrowIfCancellationRequested();

            /* Вычисляем дайджест SignedInfo */
            byte[] digestSignedInfo = await deviceInfo.DeviceContext.Value.DigestData(byteSignedInfo, digestParameters, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            /* Подписываем SignedInfo */
            byte[] signature = await deviceInfo.DeviceContext.Value.SignDigest(deviceInfo.PINCode, deviceInfo.Entry, digestSignedInfo, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            /* Добавляем информацию о серте */
            KeyInfoX509Data signCert = new KeyInfoX509Data(deviceInfo.Entry.CertificateDerEncoded);
            // The certificate is embedded in its DER form, so a verifier can take the public key
            // from the signature itself.
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(signCert);

            /* Собираем полученное в кучу */
            Signature signatureObject = new Signature() { SignedInfo = signedInfo, SignatureValue = signature, KeyInfo = keyInfo };

            cancellationToken.ThrowIfCancellationRequested();

            // GetXml builds a fresh SignedInfo element without the prefix, which is why the prefix
            // pass is repeated below.
            XmlElement xml = signatureObject.GetXml();

            /* Проставляем теги xmlns:ds=... */
            if (!string.IsNullOrEmpty(prefix))
                SetPrefixRecursively(xml, prefix);

            XmlDocument signatureDocument = BuildCustomFormattedXmlDocument(xml, resolver, baseUri);

            /* Импортируем полученную подпись в документ xmlDoc */
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(signatureDocument.DocumentElement, true));

            cancellationToken.ThrowIfCancellationRequested();

            /* Ищем закрывающий тег корневого элемента */
            int index = content.LastIndexOf("</" + xmlDoc.DocumentElement.Name + ">", StringComparison.OrdinalIgnoreCase);
            string rv;
            // The root's closing tag is searched from the end, ignoring case. When it is found,
            // the result is the original text up to that tag, then the formatted signature, then
            // the tag again, so everything before the signature stays exactly as given. For
            // example, for content "<a>x</a>" the index is 4 and the result is the inserted
            // declaration, "<a>x", the signature and "</a>". Otherwise the whole document is
            // reserialized. If both the result and content match the certrequest pattern, the
            // matched text in the result is swapped for the matched text from content. That
            // pattern is greedy and single-line, so it spans from the first opening tag to the
            // last closing tag.
            if (index > 0)
            {
                rv = String.Empty;
                // The declaration is prepended only when it was inserted here, since an existing
                // one is already inside content.
                if (xmlDeclarationInserted && xmlDoc.FirstChild != null && xmlDoc.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
                    rv += xmlDoc.FirstChild.OuterXml;

                // получаем начало документа без корневешки 
                rv += content.Substring(0, index);
                // добавляем подпись
                rv += signatureDocument.DocumentElement.OuterXml;
                // дописываем закрывающий тег корневешки
                rv = rv + "</" + xmlDoc.DocumentElement.Name + ">";
            }
            else
            {
                /* Если подписываем запрос на сертификат */

                rv = xmlDoc.OuterXml;

                // разбираем content, формируем проверочный регексп 
                Regex certRequestRegex = new Regex("\\<certrequest\\>(.*)\\<\\/certrequest\\>", RegexOptions.Singleline);
                // получаем проверочный запрос без добавления о сертификате 
                string originalCertRequest = certRequestRegex.Match(content).Value;
                // получаем проверочный запрос с добавлением сертификата 
                string signedCertRequest = certRequestRegex.Match(rv).Value;

                // если оба не пустые 
                if (!string.IsNullOrEmpty(originalCertRequest) && !string.IsNullOrEmpty(signedCertRequest))
                {
                    // заменяем в измененном запросе закриптованную часть на первоначальную 
                    rv = rv.Replace(signedCertRequest, originalCertRequest);
                }
            }

            // Both branches build a non-empty string on success, which the check in DocumentsArray
            // relies on.
            return rv;
        }

        /// <summary>
        /// Подписывает массив XML документов с помощью указанных ключей
        /// Включение комментариев в контент не поддерживается
        /// </summary>
        /// <param name="deviceInfo"></param>
        /// <param name="contentArray"></param>
        /// <param name="prefix"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static async Task<IList<string>> DocumentsArray(DataSelectResult deviceInfo, IEnumerable<string> contentArray, string prefix, CancellationToken cancellationToken)
        {
            // Items are signed one after another with the same device and PIN, and the results
            // keep the input order. An empty sequence gives an empty list.
            List<string> rv = new List<string>();
            if (contentArray == null)
                throw new ArgumentNullException("contentArray");

            foreach (string content in contentArray)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // An exception from any item stops the loop, so no partial list is returned.
                string signedContent = await Document(deviceInfo, content, prefix, cancellationToken);
                if (string.IsNullOrEmpty(signedContent))
                    throw new Exception("XMLSign.Document failed");

                rv.Add(signedContent);
            }

            return rv;
        }

        /// <summary>
        /// Maps the certificate's signature OID to the digest URI written into the Reference. Only
        /// three OIDs are accepted and any other throws, after the document digest but before
        /// anything is signed.
        /// </summary>
        private static string GetXmlReferenceDigestMethod(AlgorithmIdentifier signatureAlgorithm)
        {
            switch (signatureAlgorithm.Algorithm.Id)
            {
                case "1.2.398.3.10.1.1.1.2": return "http://www.w3.org/2001/04/xmldsig-more#gost34311";
                case "1.2.398.3.10.1.1.2.3.2": return "urn:ietf:params:xml:ns:pkigovkz:xmlsec:algorithms:gostr34112015-512";
                case "1.2.840.113549.1.1.11": return "http://www.w3.org/2001/04/xmlenc#sha256";
                default: throw new ArgumentException("Not supported certificate signature OID: " + signatureAlgorithm.Algorithm.Id);
            }
        }

        /// <summary>
        /// Counterpart of the digest mapping, giving the SignedInfo signature URI. Each OID here
        /// must pair with the same OID there, or the two URIs would name different hash algorithms.
        /// </summary>
        private static string GetXmlReferenceSignatureMethod(AlgorithmIdentifier signatureAlgorithm)
        {
            switch (signatureAlgorithm.Algorithm.Id)
            {
                case "1.2.398.3.10.1.1.1.2": return "http://www.w3.org/2001/04/xmldsig-more#gost34310-gost34311";
                case "1.2.398.3.10.1.1.2.3.2": return "urn:ietf:params:xml:ns:pkigovkz:xmlsec:algorithms:gostr34102015-gostr34112015-512";
                case "1.2.840.113549.1.1.11": return "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                default: throw new ArgumentException("Not supported certificate signature OID: " + signatureAlgorithm.Algorithm.Id);
            }
        }

        /// <summary>
        /// Устанавливает szPrefix for всем узлам XmlElement
        /// </summary>
        /// <param name="xmlElement"></param>
        /// <param name="prefix"></param>
        private static void SetPrefixRecursively(XmlElement xmlElement, string prefix)
        {
            // Only element prefixes change, not namespace URIs, so the writer emits a matching
            // xmlns declaration. The element check skips text and other non-element nodes.
            xmlElement.Prefix = prefix;
            XmlNodeList childNodes = xmlElement.ChildNodes;
            if (childNodes != null)
            {
                foreach (XmlNode childNode in childNodes)
                {
                    if (childNode is XmlElement childElement)
                    {
                        childElement.Prefix = prefix;
                        SetPrefixRecursively(childElement, prefix);
                    }
                }
            }
        }

        /// <summary>
        /// Функция для конструирования XmlDocument upon XmlElement
        /// </summary>
        /// <param name="xmlElement"></param>
        /// <param name="xmlResolver"></param>
        /// <param name="baseUri"></param>
        /// <returns></returns>
        private static XmlDocument BuildCustomFormattedXmlDocument(XmlElement xmlElement, XmlResolver xmlResolver, string baseUri)
        {
            if (xmlElement == null)
                throw new ArgumentNullException("xmlElement");

            // PreserveWhitespace keeps the line breaks the writer inserts. Without it they would
            // vanish on load and the signed bytes would differ from the output.
            XmlDocument xmlDocument = new XmlDocument() { PreserveWhitespace = true };
            // Indenting with an empty indent string puts each element on its own line with no
            // leading spaces.
            XmlWriterSettings settings = new XmlWriterSettings() { Indent = true, IndentChars = "" };
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
                {
                    xmlElement.WriteTo(writer);
                    writer.Close();
                    // The writer is closed first so all buffered output reaches the stream, then
                    // the stream is rewound for reading.
                    memoryStream.Seek(0L, SeekOrigin.Begin);
                    // DTDs are refused, and a MaxCharactersInDocument of zero means no size limit.
                    XmlReaderSettings xmlReaderSettings = new XmlReaderSettings()
                    {
                        XmlResolver = xmlResolver,
                        DtdProcessing = DtdProcessing.Prohibit,
                        MaxCharactersFromEntities = 10000000L,
                        MaxCharactersInDocument = 0L,
                        IgnoreWhitespace = false
                    };
                    XmlReader reader = XmlReader.Create(memoryStream, xmlReaderSettings, baseUri);
                    xmlDocument.Load(reader);
                    // Load reads the whole stream before returning, so disposing the stream
                    // afterwards leaves the document intact.
                    return xmlDocument;
                }
            }
        }
    }
}
