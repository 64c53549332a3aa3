/*
 * Connection settings for the protection server, checked by Validate before a client is built.
 */
using System;

namespace FileAnalysisConnector.Rest.CbEP
{
    public class ProtectionConfig
    {
        public string ServerUri { get; set; }
        public string ServerToken { get; set; }

        public void Validate()
        {
            // StartsWith("http") accepts both http and https URIs; only a null token is rejected.
            if (!ServerUri.StartsWith("http"))
                throw new Exception.InvalidConfigurationException("Server URI must be of the form http[s]://your.cbep.server[:port]");
            if (ServerToken == null)
                throw new Exception.InvalidConfigurationException("Authentication token is required but missing");
        }
    }
}
