/*
 * Exception that carries an integer error code, 500 by default. A null or empty message is
 * replaced by a fixed default text. The code survives serialization: GetObjectData writes it under
 * "ErrorCode" and the protected constructor reads it back from that key.
 */
using System;
using System.Runtime.Serialization;

namespace TalbeRa.ServiceCore
{
    [Serializable]
    internal class ServiceCoreException : Exception
    {
        public int ErrorCode { get; private set; } = 500;

        public ServiceCoreException(string message, int errorCode = 500)
            : base(String.IsNullOrEmpty(message) ? "Intenal server error" : message)
        {
            ErrorCode = errorCode;
        }

        public ServiceCoreException(string message, Exception innerException, int errorCode = 500)
           : base(String.IsNullOrEmpty(message) ? "Intenal server error" : message, innerException)
        {
            ErrorCode = errorCode;
        }

        protected ServiceCoreException(
           SerializationInfo info,
           StreamingContext context) : base(info, context)
        {
            // This key must match the name written in GetObjectData. A missing entry makes
            // GetInt32 throw.
            ErrorCode = info.GetInt32("ErrorCode");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            info.AddValue("ErrorCode", this.ErrorCode);
            base.GetObjectData(info, context);
        }
    }
}
