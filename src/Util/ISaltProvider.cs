/*
 * Contract for a single method that returns a salt string.
 */
namespace FileAnalysisConnector.Util
{
    public interface ISaltProvider
    {
        string GetSalt();
    }
}
