/*
 * Wraps a REST response for a client-error status, naming its status code and URI in the message.
 */
using RestSharp;
using System;

namespace FileAnalysisConnector.Exception
{
    [Serializable]
    public class ClientErrorException : RestException
    {
        public ClientErrorException(IRestResponse result) : base($"Encountered a client error, status code {result.StatusCode} for URI {result.ResponseUri}", result)
        {
        }
    }
}
