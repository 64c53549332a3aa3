/*
 * Supplies the base directory and the current and previous connector directories, each with its
 * config file path.
 */
namespace FileAnalysisConnector.Util
{
    public interface IPathProvider
    {
        string CbBasePath { get; }
        string CbConnectorPath { get; }
        string CbConnectorConfigFilePath { get; }
        string PreviousCbConnectorPath { get; }
        string PreviousCbConnectorConfigFilePath { get; }
    }
}
