/*
 * Defines an exception type that carries a message and, optionally, the inner exception behind it.
 */
using System;
using System.Runtime.Serialization;

namespace BELLERO.Client.Common
{
    public class RejectedCallException : Exception
    {
        public RejectedCallException(string message) : base(message)
        {
        }
        public RejectedCallException(string message, Exception inner) : base(message, inner)
        {
        }
        /// <summary>
        /// Takes serialized state for the base class; protected, so only derived types call it.
        /// </summary>
        protected RejectedCallException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
