/*
 * Mutable shape of a notification. NotificationFactory fills the id, product, external URL,
 * verdict, severity and type, and may add to Files.
 */
using System.Collections.Generic;

namespace FileAnalysisConnector.Rest.CbEP
{
    public interface INotification
    {
        string TargetOs { get; set; }
        string Anomaly { get; set; }
        string MalwareName { get; set; }
        List<FileMetadata> Files { get; set; }
        string Product { get; set; }
        long FileAnalysisId { get; set; }
        List<RegKeyMetadata> RegKeys { get; set; }
        /// <summary>
        /// Nullable, so a notification can carry no verdict at all.
        /// </summary>
        AnalysisResultEnum? AnalysisResult { get; set; }
        string Severity { get; set; }
        string Type { get; set; }
        string ExternalUrl{ get; set; }
    }
}
