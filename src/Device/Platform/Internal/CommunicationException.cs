/*
 * Exception type with no state of its own, offering the usual message, inner-exception and
 * serialization constructors.
 */
namespace Solvira.Device.Platform.Internal
{
    using System;

    [Serializable]
    internal class CommunicationException : Exception
    {
        public CommunicationException()
        {
        }

        public CommunicationException(string message) : base(message)
        {
        }

        public CommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Restores the base exception state from serialized data; this constructor is needed
        /// because the type is marked Serializable.
        /// </summary>
        protected CommunicationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
