/*
 * Exception raised when a pre-selected choice cannot be used; it records which part failed, and
 * FailureType defaults to Core and survives binary serialization.
 */
using System;
using System.Runtime.Serialization;

namespace TalbeRa.Common
{
    [Serializable]
    internal class InvalidDataPreSelectedInfo : Exception
    {
        public enum FailureTypeEnum
        {
            /// <summary>
            /// Core is 0, so a default value of the enum reads as Core.
            /// </summary>
            Core = 0,
            Device,
            DeviceEntry,
            PINCode
        }

        public FailureTypeEnum FailureType { get; private set; }

        /// <summary>
        /// A null or empty message becomes "Invalid selector".
        /// </summary>
        public InvalidDataPreSelectedInfo(string message, FailureTypeEnum failureType = FailureTypeEnum.Core)
            : base(string.IsNullOrEmpty(message) ? "Invalid selector" : message)
        {
            FailureType = failureType;
        }

        public InvalidDataPreSelectedInfo(FailureTypeEnum failureType = FailureTypeEnum.Core)
            : this(null, failureType)
        {
        }

        protected InvalidDataPreSelectedInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Read under the same "FailureType" key that GetObjectData writes; renaming one
            // without the other breaks deserialization.
            FailureType = (FailureTypeEnum)info.GetInt32("FailureType");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValue("FailureType", FailureType);
            base.GetObjectData(info, context);
        }
    }

}
