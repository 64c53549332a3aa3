/*
 * Extends a RestSharp request with the set of HTTP status codes the caller expects.
 */
using RestSharp;
using System.Collections.Generic;
using System.Net;

namespace FileAnalysisConnector.Rest
{
    public interface IRestRequestForStatusCodes : IRestRequest
    {
        ICollection<HttpStatusCode> ExpectedStatusCodes { get; set; }
    }
}
