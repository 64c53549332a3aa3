/*
 * Internal exception for invalid configuration, with the usual constructors: none, a message, a
 * message with an inner exception, and the protected serialization constructor that [Serializable]
 * relies on.
 */
using System;
using System.Runtime.Serialization;

namespace FileAnalysisConnector.Exception
{
    [Serializable]
    internal class InvalidConfigurationException : System.Exception
    {
        public InvalidConfigurationException()
        {
        }

        public InvalidConfigurationException(string message) : base(message)
        {
        }

        public InvalidConfigurationException(string message, System.Exception innerException) : base(message, innerException)
        {
        }

        protected InvalidConfigurationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
