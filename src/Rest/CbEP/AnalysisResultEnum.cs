/*
 * Verdicts a notification can carry; NotificationFactory picks one from the report score.
 */
namespace FileAnalysisConnector.Rest.CbEP
{
    public enum AnalysisResultEnum
    {
        Unknown,
        Clean,
        PotentialThreat,
        Malicious
    }
}
