/*
 * Converts JSON-described CMS attributes into BouncyCastle ASN.1 Attribute objects and formats
 * them for logs. EncodeSupported accepts only a fixed set of OID strings and gives each its own
 * value type. EncodeToDer takes any parseable OID and picks the DER type from the JSON token type
 * and the IsBinary flag. Both wrap each value in a one-element DER SET under a
 * DerObjectIdentifier, and both throw rather than skip an attribute that cannot be encoded.
 * ToString and PrintCollection describe attributes by token type only, never printing values.
 */
using Newtonsoft.Json;
using TalbeRa.Common;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Tsp;

namespace TalbeRa.ServiceCore.CS
{
    /// <summary>
    /// Атрибут подписанных или неподписанных данных
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class SignAttribute
    {
        /// <summary>
        /// Used only by EncodeToDer, to log the attribute and stack trace when its OID string
        /// cannot be parsed.
        /// </summary>
        readonly static Logger _logger = LogManager.GetLog("C:\\develop\\projects\\git\\talbera\\ServiceCore\\CS\\SignAttribute.cs");

        /// <summary>
        /// Закодировать список атрибутов, используя поддерживаемые алгоритмы кодирования
        /// </summary>
        /// <param name="sourceList">Список атрибутов</param>
        /// <returns>Список атрибутов</returns>
        public static System.Collections.Generic.List<Org.BouncyCastle.Asn1.Cms.Attribute> EncodeSupported(System.Collections.Generic.IEnumerable<SignAttribute> sourceList)
        {
            // A null sourceList yields this empty list. Otherwise every attribute must encode or
            // the whole call throws, so a caller never receives a partial list.
            System.Collections.Generic.List<Org.BouncyCastle.Asn1.Cms.Attribute> destList = new System.Collections.Generic.List<Org.BouncyCastle.Asn1.Cms.Attribute>();

            if (sourceList != null)
            {
                foreach (SignAttribute signAttribute in sourceList)
                {
                    Asn1Encodable asn1Encodable = null;

                    // Dispatch is by exact OID string. An attribute still holding the
                    // constructor's empty ObjectId falls to the default branch and is rejected.
                    switch (signAttribute.ObjectId)
                    {
                        case "1.2.840.113549.1.9.13":
                            {
                                // Null or non-string values are rejected before any Base64
                                // decoding is attempted.
                                if (signAttribute.Value == null || signAttribute.Value.Type != Newtonsoft.Json.Linq.JTokenType.String)
                                {
                                    throw new System.Exception("CMS attribute value must be a string: " + signAttribute.ObjectId);
                                }

                                // With IsBinary the string is Base64, and its decoded bytes build
                                // the PrintableString. Otherwise the text is used as is.
                                if (signAttribute.IsBinary)
                                {
                                    asn1Encodable = new DerPrintableString(System.Convert.FromBase64String(signAttribute.Value.ToObject<string>()));
                                }
                                else
                                {
                                    asn1Encodable = new DerPrintableString(signAttribute.Value.ToObject<string>());
                                }
                                break;
                            }
                        case "1.2.840.113549.1.9.77":
                            {
                                // Same string and Base64 rules as the branch above, but the result
                                // is a UTF8String.
                                if (signAttribute.Value == null || signAttribute.Value.Type != Newtonsoft.Json.Linq.JTokenType.String)
                                {
                                    throw new System.Exception("CMS attribute value must be a string: " + signAttribute.ObjectId);
                                }

                                if (signAttribute.IsBinary)
                                {
                                    asn1Encodable = new DerUtf8String(System.Convert.FromBase64String(signAttribute.Value.ToObject<string>()));
                                }
                                else
                                {
                                    asn1Encodable = new DerUtf8String(signAttribute.Value.ToObject<string>());
                                }
                                break;
                            }
                        case "1.3.6.1.5.5.7.48.1.1":
                            {
                                if (signAttribute.Value == null || signAttribute.Value.Type != Newtonsoft.Json.Linq.JTokenType.String)
                                {
                                    throw new System.Exception("CMS attribute value must be a string: " + signAttribute.ObjectId);
                                }

                                // This OID accepts only Base64 text marked IsBinary. The decoded
                                // bytes are wrapped unparsed in an OCTET STRING, and invalid
                                // Base64 makes Convert.FromBase64String throw a FormatException.
                                if (!signAttribute.IsBinary)
                                {
                                    throw new System.Exception("CMS attribute value must be binary: " + signAttribute.ObjectId);
                                }

                                asn1Encodable = new DerOctetString(System.Convert.FromBase64String(signAttribute.Value.ToObject<string>()));
                                break;
                            }
                        case "1.2.840.113549.1.9.16.2.14":
                            {
                                if (signAttribute.Value == null || signAttribute.Value.Type != Newtonsoft.Json.Linq.JTokenType.String)
                                {
                                    throw new System.Exception("CMS attribute value must be a string: " + signAttribute.ObjectId);
                                }

                                // The timestamp response is accepted only as Base64, so a value
                                // not flagged as binary is refused instead of being read as text.
                                if (!signAttribute.IsBinary)
                                {
                                    throw new System.Exception("CMS attribute value must be binary: " + signAttribute.ObjectId);
                                }

                                // The bytes must parse as a full TimeStampResp, whose token is the
                                // value. If the DER is malformed, the parser throws here; a
                                // response without a token fails the null check below.
                                asn1Encodable = TimeStampResp.GetInstance(new Asn1InputStream(System.Convert.FromBase64String(signAttribute.Value.ToObject<string>())).ReadObject()).TimeStampToken;
                                break;
                            }
                        default:
                            throw new System.Exception("CMS attribute not supported: " + signAttribute.ObjectId);
                    }

                    // This check guards against a case that leaves asn1Encodable unset, such as a
                    // timestamp response that carries no token.
                    if (asn1Encodable == null)
                    {
                        throw new System.Exception("Failed to decode CMS attribute value: " + signAttribute.ObjectId);
                    }

                    // Each attribute becomes one CMS Attribute whose SET holds exactly one value,
                    // in sourceList order. A malformed OID here throws from the
                    // DerObjectIdentifier constructor without the logging EncodeToDer does.
                    destList.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                        new DerObjectIdentifier(signAttribute.ObjectId),
                        new DerSet(asn1Encodable)));
                }
            }

            return destList;
        }

        /// <summary>
        /// Encodes one attribute under any valid OID, choosing the DER type from the JSON token:
        /// null gives NULL, integer gives INTEGER, boolean gives BOOLEAN, and a string gives an
        /// OCTET STRING (Base64-decoded when IsBinary) or a UTF8String. For example,
        /// {"oid":"1.2.3","value":5} becomes Attribute(1.2.3, SET{INTEGER 5}).
        /// </summary>
        public static Org.BouncyCastle.Asn1.Cms.Attribute EncodeToDer(SignAttribute attr)
        {
            if (attr == null)
            {
                throw new System.ArgumentNullException("attr");
            }

            // Null or empty OIDs are rejected here, so the logged parse failure below covers only
            // malformed non-empty strings.
            if (string.IsNullOrEmpty(attr.ObjectId))
            {
                throw new System.Exception("Invalid attribute object identifier");
            }

            DerObjectIdentifier objectIdentifier;

            try
            {
                objectIdentifier = new DerObjectIdentifier(attr.ObjectId);
            }
            catch (System.Exception e)
            {
                // attr.ToString prints only the value's token type, so this log line never
                // contains the attribute value.
                _logger.Error("Failed to encode attribute oid: {0}: {1}: {2}", attr.ToString(), e.Message, e.StackTrace);
                throw new System.Exception("Failed to encode attribute object identifier", e);
            }

            Asn1Encodable attrvalue = DerNull.Instance;

            // If Value is C# null (the property was absent), attrvalue stays DER NULL, as a JSON
            // null token does.
            if (attr.Value != null)
            {
                switch (attr.Value.Type)
                {
                    case Newtonsoft.Json.Linq.JTokenType.Null:
                        attrvalue = DerNull.Instance;
                        break;
                    case Newtonsoft.Json.Linq.JTokenType.Integer:
                        // The integer is read as a 32-bit int, so the DER INTEGER can only carry
                        // values in that range.
                        attrvalue = new DerInteger(attr.Value.ToObject<int>());
                        break;
                    case Newtonsoft.Json.Linq.JTokenType.Boolean:
                        attrvalue = DerBoolean.GetInstance(attr.Value.ToObject<bool>());
                        break;
                    case Newtonsoft.Json.Linq.JTokenType.String:
                        if (attr.IsBinary)
                        {
                            attrvalue = new DerOctetString(System.Convert.FromBase64String(attr.Value.ToObject<string>()));
                        }
                        else
                        {
                            attrvalue = new DerUtf8String(attr.Value.ToObject<string>());
                        }
                        break;
                    // Floats, arrays, objects and every other token type are refused.
                    default:
                        throw new System.Exception(string.Format("Not supported attribute value type: {0}", attr.Value.Type));
                }
            }

            return new Org.BouncyCastle.Asn1.Cms.Attribute(
                objectIdentifier,
                new DerSet(attrvalue));
        }

        /// <summary>
        /// Required.Always makes Newtonsoft deserialization fail when oid is missing or null.
        /// </summary>
        [JsonProperty("oid", Required = Required.Always)]
        public string ObjectId { get; set; }

        /// <summary>
        /// Required.AllowNull makes the JSON property mandatory, but its value may be null, which
        /// both encoders treat differently: EncodeToDer emits DER NULL, EncodeSupported throws.
        /// </summary>
        [JsonProperty("value", Required = Required.AllowNull)]
        public Newtonsoft.Json.Linq.JToken Value { get; set; }
        
        /// <summary>
        /// Признак того, что атрибут закодирован как binary; при кодировании в DER выделяется пямять для соответствующего типа DERObject
        /// По умолчанию = false
        /// </summary>
        [JsonProperty("isBin", Required = Required.Default)]
        public bool IsBinary { get; set; }

        /// <summary>
        /// These defaults leave the attribute unencodable until ObjectId is set, since both
        /// encoders reject the empty OID.
        /// </summary>
        public SignAttribute()
        {
            ObjectId = string.Empty;
            Value = null;
            IsBinary = false;
        }

        public override string ToString()
        {
            // Value is shown only as its token type, for example "type:String", so Base64 payloads
            // and text never reach the output.
            return string.Format(
                    "CS.SignAttribute: {{\r\n" +
                        "ObjectId: {0}\r\n" +
                        "Value: {1}\r\n" +
                        "IsBinary: {2}\r\n" +
                        "}}",
                        string.IsNullOrEmpty(ObjectId) ? "null" : ObjectId,
                        Value == null ? "null" : "type:" + Value.Type.ToString(),
                        IsBinary
                    );
        }

        /// <summary>
        /// Returns "null" for a null list and "empty" for a list with no items. Otherwise it joins
        /// each item's ToString with '|' inside brackets, so two items A and B give "[A|B]".
        /// </summary>
        public static string PrintCollection(System.Collections.Generic.IEnumerable<SignAttribute> list)
        {
            string str = "null";

            if (list != null)
            {
                str = string.Empty;

                foreach (SignAttribute item in list)
                {
                    // An empty str marks the first item, which opens the bracket instead of adding
                    // a separator. Later items find str non-empty because ToString never returns
                    // an empty string.
                    if (!string.IsNullOrEmpty(str))
                    {
                        str += "|";
                    }
                    else 
                    {
                        str = "[";
                    }

                    str += item.ToString();
                }

                // str can still be empty only when the loop never ran.
                if(string.IsNullOrEmpty(str))
                {
                    str = "empty";
                }
                else
                {
                    str += "]";
                }
            }

            return str;
        }
    }
}
