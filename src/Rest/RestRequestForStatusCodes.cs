/*
 * RestSharp request that also carries a set of expected HTTP status codes, empty by default, where
 * repeats collapse in the HashSet.
 */
using RestSharp;
using System.Collections.Generic;
using System.Net;

namespace FileAnalysisConnector.Rest
{
    public class RestRequestForStatusCodes : RestRequest, IRestRequestForStatusCodes
    {
        public RestRequestForStatusCodes(string resource, Method method)
            : base(resource, method)
        {}

        public ICollection<HttpStatusCode> ExpectedStatusCodes { get; set; } = new HashSet<HttpStatusCode>();
    }
}
