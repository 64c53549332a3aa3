/*
 * REST contract for the threat-intel service, keyed by SHA-256. PendingAnalysisProcessor omits
 * fileLocation on its first submission and passes it only after a NotFound reply.
 */
using RestSharp;

namespace FileAnalysisConnector.Rest.TIC
{
    public interface IThreatIntelClient
    {
        IRestResponse<Report> GetReport(string sha256);
        IRestResponse<AnalysisStatus> GetStatus(string sha256);
        IRestResponse<SubmitResult> SubmitFile(string sha256, string md5, string fileName, long? fileSize, string fileLocation = null);
        bool AreCredentialsValid();
        Keys ActivateForKeys(string token);
    }
}
