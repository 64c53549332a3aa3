/*
 * Exception carrying the failing REST response in Result. Only the response-taking constructor
 * sets Result, so the other constructors leave it null.
 */
using RestSharp;
using System;
using System.Runtime.Serialization;

namespace FileAnalysisConnector.Exception
{
    [Serializable]
    public class RestException : System.Exception
    {
        public IRestResponse Result { get; private set; }

        /// <summary>
        /// Appends the response body to the message and uses the response's ErrorException as the
        /// inner exception, so transport errors stay reachable.
        /// </summary>
        public RestException(string message, IRestResponse result) : base(message + " Response body: " + result.Content, result.ErrorException)
        {
            Result = result;
        }

        public RestException(string message) : base(message)
        {
        }

        public RestException(string message, System.Exception innerException) : base(message, innerException)
        {
        }

        protected RestException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
