namespace FileAnalysisConnector.Rest.TIC
{
    /// <summary>
    /// Analysis progress for one hash as returned by the status endpoint.
    /// </summary>
    public class AnalysisStatus
    {
        public int EtaToAnalysis { get; set; }
        public int EtaToComplete { get; set; }
        public bool AnalysisComplete { get; set; }
        public string Md5 { get; set; }
        public AnalysisResult Results { get; set; }
        public string Sha1 { get; set; }
        public string Sha256 { get; set; }
        public string Status { get; set; }
    }


    /// <summary>
    /// Score is 0 to 10, or -1 when no scoring engine ran, so 0 is a real score, not a missing one.
    /// </summary>
    public class AnalysisResult
    {
        public bool AnalysisSuccessful { get; set; }
        // This unfortunate parameter can be either a bool or a string.
        public string AnalysisSummary { get; set; }
        // Since this server is distributed outside the lab, not all systems will run
        //   a scoring engine.  So analysis score can be 0 through 10 or -1 meaning not present.
        public int Score { get; set; }
    }
}
