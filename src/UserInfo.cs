/*
 * Holds both service configs, each starting as a new empty instance rather than null.
 */
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Rest.TIC;

namespace FileAnalysisConnector
{
    public class UserInfo
    {
        public ThreatIntelConfig ThreatIntelConfig { get; set; } = new ThreatIntelConfig();

        public ProtectionConfig ProtectionConfig { get; set; } = new ProtectionConfig();
    }
}
