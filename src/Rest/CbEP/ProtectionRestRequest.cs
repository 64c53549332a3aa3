/*
 * Builds protection-server routes. The doubled braces leave literal {apiVersion}, {path} and {id}
 * placeholders, filled by the client's default segment and the segments added here: ("connector",
 * "5") becomes a route ending v1/connector/5.
 */
using RestSharp;

namespace FileAnalysisConnector.Rest.CbEP
{
    public class ProtectionRestRequest : RestRequestForStatusCodes
    {
        public ProtectionRestRequest(string path, Method method)
            : base($"api/bit9platform/{{apiVersion}}/{{path}}", method)
        {
            AddUrlSegment("path", path);
        }

        public ProtectionRestRequest(string path, string id, Method method)
            : base($"api/bit9platform/{{apiVersion}}/{{path}}/{{id}}", method)
        {
            AddUrlSegment("path", path);
            AddUrlSegment("id", id);
        }
    }
}
