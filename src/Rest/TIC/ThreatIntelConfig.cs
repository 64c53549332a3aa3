/*
 * Threat-intel settings: CloudUri has a default, deletion after analysis defaults to true, and
 * both keys stay null until set.
 */
using Common.Logging;
using Microsoft.Win32;

namespace FileAnalysisConnector.Rest.TIC
{
    public class ThreatIntelConfig
    {
        public bool ShouldDeleteFileAfterAnalysis { get; set; } = true;
        public string CloudUri { get; set; } = "https://threatintel.example";
        public string CloudAccessKey { get; set; }
        public string CloudSecretAccessKey { get; set; }
    }
}
