/*
 * Creates the two REST clients, one per service, from the same user info.
 */
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Rest.TIC;

namespace FileAnalysisConnector.Rest
{
    public interface IRestClientFactory
    {
        IProtectionClient GetProtectionClient(UserInfo info);
        IThreatIntelClient GetThreatIntelClient(UserInfo info);
    }
}
