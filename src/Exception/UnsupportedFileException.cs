/*
 * Signals a file that cannot be analysed, with path and reason in the message.
 * PendingAnalysisProcessor passes the file name as the path and cancels the analysis when it
 * catches this exception.
 */
using System;
using System.Runtime.Serialization;

namespace FileAnalysisConnector.Exception
{
    [Serializable]
    public class UnsupportedFileException : System.Exception
    {
        public UnsupportedFileException(string path, string reason) : base($"File at {path} is not supported. {reason}")
        {

        }

        public UnsupportedFileException(string message, System.Exception innerException) : base(message, innerException)
        {
        }

        protected UnsupportedFileException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
