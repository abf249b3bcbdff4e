using Newtonsoft.Json;

namespace TalbeRa.ServiceCore.CS
{
    /// <summary>
    /// Параметры запроса к ядру CS
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class RequestParam
    {
        /// <summary>
        /// Идентификатор запроса
        /// </summary>
        [JsonProperty("id", Required = Required.Default)]
        public string id { get; set; }

        public RequestParam() 
        {
            // Starts as empty rather than null, so ToString prints "null" for an id that was never
            // set, and the serializer writes "" unless the JSON supplies a value.
            id = string.Empty;
        }

        public override string ToString()
        {
            // Any empty or null field is printed as the word "null", so the log cannot tell an
            // empty string from a missing value.
            return "CS.RequestParam: {\r\n" +
                "id: " + (string.IsNullOrEmpty(id) ? "null" : id) + "\r\n" +
                "}";
        }
    }

    /// <summary>
    /// Параметры метода GetAllKeys
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class RequestParamGetAllKeys : RequestParam
    {
        /// <summary>
        /// Url ядра Api Client сервиса TalbeRa
        /// </summary>
        [JsonProperty("url", Required = Required.Default)]
        public string url { get; set; }

        public RequestParamGetAllKeys() : base() 
        {
            // Defaults to empty; the url is optional in JSON because Required.Default lets it be
            // absent.
            url = string.Empty;
        }

        public override string ToString()
        {
            return "CS.RequestParamGetAllKeys: {\r\n" +
                "id: " + (string.IsNullOrEmpty(id) ? "null" : id) + "\r\n" +
                "url: " + (string.IsNullOrEmpty(url) ? "null" : url) + "\r\n" +
                "}";
        }
    }

    /// <summary>
    /// Параметры метода LoadProfileAll
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class RequestParamProfileAndPass : RequestParam
    {
        /// <summary>
        /// Название ключевого контейнера
        /// </summary>
        [JsonProperty("profile", Required = Required.Always)]
        public string profile { get; set; }

        /// <summary>
        /// Пароль доступа к закрытому ключу в ключевом контейнере полостью (без префиксов); если null - запрашивается пароль для ключа доступа к смарт-карте; если empty - пароль не задан
        /// </summary>
        [JsonProperty("pass", Required = Required.Default)]
        public string pass { get; set; }

        public RequestParamProfileAndPass() : base()
        {
            // profile is Required.Always, so deserialization fails when the JSON omits it; this
            // default only holds for objects built in code.
            profile = string.Empty;
            // The field doc gives null and empty different meanings (prompt for the smart-card
            // password versus no password), so the default here is empty, which means no password
            // is set, not a prompt.
            pass = string.Empty;
        }

        public override string ToString()
        {
            // The password is never written out: a set value prints as "***", and an unset one
            // prints as "null".
            return "CS.RequestParamProfileAndPass: {\r\n" +
                "id: " + (string.IsNullOrEmpty(id) ? "null" : id) + "\r\n" +
                "profile: " + (string.IsNullOrEmpty(profile) ? "null" : profile) + "\r\n" +
                "pass: " + (string.IsNullOrEmpty(pass) ? "null" : "***") + "\r\n" +
                "}";
        }
    }

    /// <summary>
    /// Параметры метода LoadProfileFromTokens
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class RequestParamLoadProfileFromTokens : RequestParam
    {
        /// <summary>
        /// Module of the loaded crypto plugin
        /// </summary>
        [JsonProperty("plugin_name", Required = Required.Default)]
        public string plugin_name { get; set; }

        /// <summary>
        /// This constructor has no explicit base() call, but the parameterless base constructor
        /// still runs first, so id is also initialized to empty.
        /// </summary>
        public RequestParamLoadProfileFromTokens()
        {
            plugin_name = string.Empty;
        }

        public override string ToString()
        {
            return "CS.RequestParamLoadProfileFromTokens: {\r\n" +
                "id: " + (string.IsNullOrEmpty(id) ? "null" : id) + "\r\n" +
                "plugin_name: " + (string.IsNullOrEmpty(plugin_name) ? "null" : plugin_name) + "\r\n" +
                "}";
        }
    }

    /// <summary>
    /// Параметры метода LoadKeyFromTokens
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class RequestParamLoadKeyFromTokens : RequestParamLoadProfileFromTokens
    {
        /// <summary>
        /// Пароль доступа к закрытому ключу в ключевом контейнере полностью (без префиксов); если null - запрашивается пароль для ключа доступа к смарт-карте; если empty - пароль не задан
        /// </summary>
        [JsonProperty("pass", Required = Required.Default)]
        public string pass { get; set; }

        public RequestParamLoadKeyFromTokens() : base()
        {
            // Same null-versus-empty rule as in RequestParamProfileAndPass: empty means no
            // password, null means prompt; the default is empty.
            pass = string.Empty;
        }

        public override string ToString()
        {
            // pass is masked as "***" so the secret never reaches the log.
            return "CS.RequestParamLoadKeyFromTokens: {\r\n" +
                "id: " + (string.IsNullOrEmpty(id) ? "null" : id) + "\r\n" +
                "plugin_name: " + (string.IsNullOrEmpty(plugin_name) ? "null" : plugin_name) + "\r\n" +
                "pass: " + (string.IsNullOrEmpty(pass) ? "null" : "***") + "\r\n" +
                "}";
        }
    }

    /// <summary>
    /// Параметры метода NativeSign
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class RequestParamNativeSign : RequestParamProfileAndPass
    {
        /// <summary>
        /// Номер сертфиката ЭЦП
        /// </summary>
        [JsonProperty("sn", Required = Required.Default)]
        public string sn { get; set; }

        /// <summary>
        /// Данные, нативные для ключа, в Base64.
        /// Должно быть задано одно из свойств data и hash.
        /// </summary>
        [JsonProperty("data", Required = Required.Default)]
        public string data { get; set; }

        /// <summary>
        /// Хэшированные данные в Base64.
        /// Должно быть задано одно из свойств data и hash.
        /// Для MAC RSA ключей должно быть задано одно из свойств hash и isCert.
        /// </summary>
        [JsonProperty("hash", Required = Required.Default)]
        public string hash { get; set; }

        /// <summary>
        /// Конвертировать двоичное представление подписи из OpenKey в Big Endian
        /// </summary>
        [JsonProperty("isConvert", Required = Required.Always)]
        public bool isConvert { get; set; }

        /// <summary>
        /// Тип хеша
        /// ONLY FOR CRYPTO95
        /// </summary>
        [JsonProperty("hashType", Required = Required.Default)]
        public int hashType { get; set; }

        public RequestParamNativeSign() : base()
        {
            sn = string.Empty;
            // data and hash start as null, not empty, because exactly one of them must be
            // supplied; null marks the one left unset.
            data = null;
            hash = null;
            isConvert = false;
            // The default hash type is 1, which RequestParamSign lists as Sha1; the field doc says
            // it applies only to one crypto provider.
            hashType = 1;
        }

        public override string ToString()
        {
            // The doubled braces "{{" and "}}" escape literal braces for string.Format. data and
            // hash are printed in full, so large payloads can make log lines long.
            return string.Format(
                "CS.RequestParamNativeSign: {{\r\n" +
                    "id: {0}\r\n" +
                    "profile: {1}\r\n" +
                    "pass: {2}\r\n" +
                    "sn: {3}\r\n" +
                    "data: {4}\r\n" +
                    "hash: {5}\r\n" +
                    "isConvert: {6}\r\n" +
                    "hashType: {7}\r\n" +
                    "}}",
                    string.IsNullOrEmpty(id) ? "null" : id,
                    string.IsNullOrEmpty(profile) ? "null" : profile,
                    string.IsNullOrEmpty(pass) ? "null" : "***",
                    string.IsNullOrEmpty(sn) ? "null" : sn,
                    string.IsNullOrEmpty(data) ? "null" : data,
                    string.IsNullOrEmpty(hash) ? "null" : hash,
                    isConvert,
                    hashType);
        }
    }

    /// <summary>
    /// Параметры метода SignXml
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class RequestParamSignXml : RequestParamProfileAndPass
    {
        /// <summary>
        /// Номер сертфиката ЭЦП
        /// </summary>
        [JsonProperty("sn", Required = Required.Default)]
        public string sn { get; set; }

        /// <summary>
        /// OID press-key
        /// </summary>
        [JsonProperty("keyOid", Required = Required.Default)]
        public string keyOid { get; set; }

        /// <summary>
        /// Namespace prefix
        /// </summary>
        [JsonProperty("nsPref", Required = Required.Default)]
        public string nsPref { get; set; }

        /// <summary>
        /// XML
        /// </summary>
        [JsonProperty("xml", Required = Required.Always)]
        public string xml { get; set; }

        public RequestParamSignXml() : base()
        {
            sn = string.Empty;
            keyOid = string.Empty;
            nsPref = string.Empty;
            // xml is Required.Always, so any JSON without it is rejected. The null default only
            // affects objects built in code.
            xml = null;
        }

        public override string ToString()
        {
            // The whole XML document goes into the log text; only pass is masked.
            return "CS.RequestParamSignXml: {\r\n" +
                "id: " + (string.IsNullOrEmpty(id) ? "null" : id) + "\r\n" +
                "profile: " + (string.IsNullOrEmpty(profile) ? "null" : profile) + "\r\n" +
                "pass: " + (string.IsNullOrEmpty(pass) ? "null" : "***") + "\r\n" +
                "sn: " + (string.IsNullOrEmpty(sn) ? "null" : sn) + "\r\n" +
                "keyOid: " + (string.IsNullOrEmpty(keyOid) ? "null" : keyOid) + "\r\n" +
                "nsPref: " + (string.IsNullOrEmpty(nsPref) ? "null" : nsPref) + "\r\n" +
                "xml: " + (string.IsNullOrEmpty(xml) ? "null" : xml) + "\r\n" +
                "}";
        }
    }

    /// <summary>
    /// Параметры метода Sign
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class RequestParamSign : RequestParamProfileAndPass
    {
        /// <summary>
        /// Номер сертфиката ЭЦП
        /// </summary>
        [JsonProperty("sn", Required = Required.Default)]
        public string sn { get; set; }

        /// <summary>
        /// Отсоединенная подпись
        /// </summary>
        [JsonProperty("detach", Required = Required.Always)]
        public bool detach { get; set; }

        /// <summary>
        /// Конвертировать двоичное представление подписи из OpenKey в Big Endian
        /// </summary>
        [JsonProperty("isConvert", Required = Required.Always)]
        public bool isConvert { get; set; }

        /// <summary>
        /// Включать сертификат подпись
        /// </summary>
        [JsonProperty("isCert", Required = Required.Always)]
        public bool isCert { get; set; }

        /// <summary>
        /// Данные, кодированные в Base64. 
        /// Должно быть задано одно из следующих свойств: data и hash.
        /// </summary>
        [JsonProperty("data", Required = Required.Default)]
        public string data { get; set; }
        
        /// <summary>
        /// Тип хэш-функции:
        /// Sha1 = 1,
        /// GOST = 2,
        /// MD5 = 3,
        /// Sha256 = 4,
        /// Sha384 = 5,
        /// Sha512 = 6,
        /// Sha224 = 7,
        /// R3411_2012_256 = 8,
        /// R3411_2012_512 = 9
        /// </summary>
        [JsonProperty("hashType", Required = Required.Always)]
        public int hashType { get; set; }

        /// <summary>
        /// Хэшированные данные в Base64.
        /// Должно быть задано одно из следующих свойств: data и hash.
        /// </summary>
        [JsonProperty("hash", Required = Required.Default)]
        public string hash { get; set; }

        /// <summary>
        /// Отображать номер ЭЦП в свойстве Subject ECP как U7
        /// </summary>
        [JsonProperty("showSN", Required = Required.Default)]
        public bool showSN { get; set; }

        /// <summary>
        /// Транзакция подписи, по которой назначается подпись в БД на Сервере как поле client_id
        /// </summary>
        [JsonProperty("transID", Required = Required.Default)]
        public string transID { get; set; }

        /// <summary>
        /// Модификация в сертификат PEM для включения В таблице подписи
        /// Предназначен для конвертации сертификатов из формата DER в формат PEM без модификации их состава и структуры 
        /// (модификация в PEM - перекодирование в base64 с добавлением ---BEGIN CERTIFICATE--- и ---END CERTIFICATE---)
        /// Формат: "[р1;р2;р3;р4;...рј], 
        /// где р1...рј - произвольные символы, заданные UTF-8
        /// Пример:{[-----BEGIN CERTIFICATE-----;-----END CERTIFICATE-----]}
        /// </summary>
        [JsonProperty("cert", Required = Required.Default)]
        public string cert { get; set; }

        /// <summary>
        /// Подпись ОCSP-ответа OCSP-сервера в формате Base64 c добавлением в неподписанные атрибуты В таблице подписи
        /// </summary>
        [JsonProperty("ocsp", Required = Required.Default)]
        public string ocsp { get; set; }

        /// <summary>
        /// Подпись TSP-ответа TSA-сервера в формате Base64 c добавлением в неподписанные атрибуты В таблице подписи
        /// </summary>
        [JsonProperty("tsp", Required = Required.Default)]
        public string tsp { get; set; }

        /// <summary>
        /// Подписанные атрибуты В таблице подписи
        /// </summary>
        [JsonProperty("signattr", Required = Required.Default)]
        public System.Collections.Generic.List<SignAttribute> signattr { get; set; }

        /// <summary>
        /// Неподписанные атрибуты В таблице подписи
        /// </summary>
        [JsonProperty("unsignattr", Required = Required.Default)]
        public System.Collections.Generic.List<SignAttribute> unsignattr { get; set; }

        /// <summary>
        /// pkcs7 is an optional string that starts as null.
        /// </summary>
        [JsonProperty("pkcs7", Required = Required.Default)]
        public string pkcs7 { get; set; }

        public RequestParamSign() : base()
        {
            // detach, isConvert, isCert and hashType are Required.Always, so the JSON values
            // replace these defaults; the defaults matter only for objects built in code.
            sn = string.Empty;
            detach = false;
            isConvert = false;
            isCert = false;
            data = null;
            // hashType 1 is Sha1, according to the list in the field doc above.
            hashType = 1;
            hash = null;
            showSN = false;
            transID = null;
            cert = null;
            ocsp = null;
            tsp = null;
            // A null attribute list means no extra attributes. EncodeSupported returns an empty
            // list for null, and PrintCollection prints "null".
            signattr = null;
            unsignattr = null;
            pkcs7 = null;
        }

        public override string ToString()
        {
            // The placeholders {0} through {17} must stay in the same order as the arguments
            // below; adding a field means renumbering both.
            return string.Format(
                "CS.RequestParamSign: {{\r\n" +
                    "id: {0}\r\n" +
                    "profile: {1}\r\n" +
                    "pass: {2}\r\n" +
                    "sn: {3}\r\n" +
                    "detach: {4}\r\n" +
                    "isConvert: {5}\r\n" +
                    "isCert: {6}\r\n" +
                    "data: {7}\r\n" +
                    "hashType: {8}\r\n" +
                    "hash: {9}\r\n" +
                    "showSN: {10}\r\n" +
                    "transID: {11}\r\n" +
                    "cert: {12}\r\n" +
                    "ocsp: {13}\r\n" +
                    "tsp: {14}\r\n" +
                    "signattr: {15}\r\n" +
                    "unsignattr:  {16}\r\n" +
                    "pkcs7: {17}\r\n" +
                    "}}",
                string.IsNullOrEmpty(id) ? "null" : id,
                string.IsNullOrEmpty (profile) ? "null" : profile,
                string.IsNullOrEmpty(pass) ? "null" : "***",
                string.IsNullOrEmpty(sn) ? "null" : sn,
                detach,
                isConvert,
                isCert,
                string.IsNullOrEmpty(data) ? "null" : data,
                hashType,
                string.IsNullOrEmpty(hash) ? "null" : hash,
                showSN,
                string.IsNullOrEmpty(transID) ? "null" : transID,
                string.IsNullOrEmpty(cert) ? "null" : cert,
                string.IsNullOrEmpty(ocsp) ? "null" : ocsp,
                string.IsNullOrEmpty(tsp) ? "null" : tsp,
                SignAttribute.PrintCollection(signattr),
                SignAttribute.PrintCollection(unsignattr),
                string.IsNullOrEmpty(pkcs7) ? "null" : pkcs7
            );
        }
    }
}
