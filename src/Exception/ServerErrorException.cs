/*
 * Wraps a REST response for a server-error status, naming its status code and URI; the base class
 * appends the body.
 */
using RestSharp;
using System;

namespace FileAnalysisConnector.Exception
{
    [Serializable]
    public class ServerErrorException : RestException
    {
        public ServerErrorException(IRestResponse result) : base($"Encountered a server error, status code {result.StatusCode} for URI {result.ResponseUri}", result)
        {
        }
    }
}
