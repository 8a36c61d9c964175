/*
 * Thrown by the port lookup helpers when no port in the searched range is free. The parameterless
 * constructor always uses a fixed message, and the other one supports serialization.
 */
using System;
using System.Runtime.Serialization;


namespace Velrano.CommonUtilities.Net
{
    /// <summary>
    /// Available port not found exception.
    /// </summary>
    public class AvailablePortNotFoundException : Exception
    {
        private const string ErrorMessage = "Available port not found.";

        public AvailablePortNotFoundException()
            : base(ErrorMessage)
        {
            // do nothing.
        }

        public AvailablePortNotFoundException(SerializationInfo serializationInfo, StreamingContext context)
            : base(serializationInfo, context)
        {
            // do nothing.
        }
    }
}
