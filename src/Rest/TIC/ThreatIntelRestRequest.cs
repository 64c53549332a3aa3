/*
 * Builds threat-intel routes under api/{apiVersion}, which the client fills with v1, and adds
 * optional file headers.
 */
using RestSharp;

namespace FileAnalysisConnector.Rest.TIC
{
    public class ThreatIntelRestRequest : RestRequestForStatusCodes
    {
        /// <summary>
        /// The path is interpolated straight into the route, so slashes in it stay route
        /// separators, unlike the hash, which is a URL segment.
        /// </summary>
        public ThreatIntelRestRequest(string path, Method method)
            : base($"api/{{apiVersion}}/{path}", method)
        {
        }

        /// <summary>
        /// ("status", h) gives api/v1/detonation/status/h.
        /// </summary>
        public ThreatIntelRestRequest(string path, string sha256, Method method)
            : base($"api/{{apiVersion}}/detonation/{path}/{{hash}}", method)
        {
            AddUrlSegment("hash", sha256);
        }

        internal ThreatIntelRestRequest AddHeaders(string sha256 = null, string md5 = null
            , string fileName = null, long? fileSize = null)
        {
            this.AddHeaderIfNotNull("sha256", sha256);
            this.AddHeaderIfNotNull("md5", md5);
            this.AddHeaderIfNotNull("file-name", fileName);
            // Size has no null-skipping helper, so it is checked here and sent as text.
            if (fileSize != null)
                AddHeader("file-size", fileSize.ToString());

            return this;
        }
    }
}
