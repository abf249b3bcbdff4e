/*
 * Delegate type that creates a DataSelectResult from no arguments.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;

namespace TalbeRa.Common
{
    delegate DataSelectResult DataSelectResultFactory();
}
