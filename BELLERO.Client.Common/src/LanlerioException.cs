/*
 * Defines a serializable exception that carries a message and, optionally, the inner exception
 * that caused it.
 */
using System;
using System.Runtime.Serialization;

namespace BELLERO.Client.Common
{
    [Serializable]
    public class LanlerioException : Exception
    {
        public LanlerioException(string message) : base(message)
        {
        }
        public LanlerioException(string message, Exception inner) : base(message, inner)
        {
        }
        /// <summary>
        /// Rebuilds the exception from serialized data; protected, so only derived types can chain
        /// to it.
        /// </summary>
        protected LanlerioException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
