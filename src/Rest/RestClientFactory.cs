/*
 * Default factory building each REST client from the matching config section of a UserInfo,
 * creating a new instance on every call.
 */
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Rest.TIC;

namespace FileAnalysisConnector.Rest
{
    public class RestClientFactory : IRestClientFactory
    {
        public IProtectionClient GetProtectionClient(UserInfo info) {
            return new CbProtectionClient(info.ProtectionConfig);
        }

        public IThreatIntelClient GetThreatIntelClient(UserInfo info) {
            return new CbThreatIntelClient(info.ThreatIntelConfig);
        }
    }
}
