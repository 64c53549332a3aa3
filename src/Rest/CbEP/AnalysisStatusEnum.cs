/*
 * Named states for an analysis, from scheduled through analyzed to error, cancelled or submit
 * error.
 */
namespace FileAnalysisConnector.Rest.CbEP
{
    public enum AnalysisStatusEnum
    {
        Scheduled,
        Submitted,
        Processed,
        Analyzed,
        Error,
        Cancelled,
        SubmitError
    }
}
