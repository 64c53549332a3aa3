/*
 * Builds the notification for one finished analysis. It fetches the report by SHA-256, copies the
 * report URL, and maps the score to a verdict, severity and type. When a score exists, it lets
 * every report parser enrich the notification, then makes sure the analysed file appears in Files.
 * Parsers run in the order the enumerable yields them, all writing into the same notification
 * object.
 */
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Rest.TIC;
using System.Collections.Generic;
using System.Linq;

namespace FileAnalysisConnector.ReportParser
{
    public class NotificationFactory : INotificationFactory
    {
        private readonly IThreatIntelClient cbThreatIntelClient;
        private readonly IEnumerable<IReportParser> reportParsers;

        public NotificationFactory(IThreatIntelClient cbThreatIntelClient, IEnumerable<IReportParser> reportParsers)
        {
            this.cbThreatIntelClient = cbThreatIntelClient;
            this.reportParsers = reportParsers;
        }

        public INotification CreateNotificationFor(FileAnalysis analysis)
        {
            var notif = new Notification
            {
                FileAnalysisId = analysis.Id,
                Product = Resources.ConnectorName,
            };
            // A response without a deserialized report leaves report null here.
            Report report = cbThreatIntelClient.GetReport(analysis.Sha256).Data;
            notif.ExternalUrl = report?.ReportUrl;
            // A missing report, status, results or score becomes -1, which WriteScanScore maps to
            // Unknown and which skips the report parsers.
            var score = report?.Status?.Results?.Score ?? -1;
            WriteScanScore(notif, score);
            if (score > -1)
            {
                // report is non-null whenever score exceeds -1, because the score was read through
                // it. Parsers receive report.Results, a separate property from the Status.Results
                // that held the score.
                foreach (IReportParser reportParser in reportParsers)
                {
                    reportParser.ProcessReport(notif, report.Results);
                }
            }
            // This runs only when Files has already been created; if it is still null, nothing is
            // added. The analysed file is added unless an entry already matches both its name and
            // PathName, so it is not listed twice.
            if (notif.Files != null && !notif.Files.Where(f => f.FileName == analysis.FileName && f.FilePath == analysis.PathName).Any())
            {
                var fileMetadata = new FileMetadata
                {
                    Operation = "created",
                    FilePath = analysis.PathName,
                    FileName = analysis.FileName,
                    Md5 = analysis.Md5
                };
                notif.Files.Add(fileMetadata);
            }
            return notif;
        }

        /// <summary>
        /// Score bands: above 40 is malicious/critical, 1 to 40 potential threat/high, exactly 0
        /// clean/low, and negative unknown/low. For example, 41 gives Malicious, 40 gives
        /// PotentialThreat, and the -1 fallback gives Unknown.
        /// </summary>
        private static void WriteScanScore(INotification notif, int score)
        {
            if (score > 40)
            {
                notif.AnalysisResult = AnalysisResultEnum.Malicious;
                notif.Severity = "critical";
                notif.Type = "malicious_file";
            }
            else if (score > 0)
            {
                notif.AnalysisResult = AnalysisResultEnum.PotentialThreat;
                notif.Severity = "high";
                notif.Type = "potential_risk_file";
            }
            else if (score == 0)
            {
                notif.AnalysisResult = AnalysisResultEnum.Clean;
                notif.Severity = "low";
                notif.Type = "clean_file";
            }
            else
            {
                notif.AnalysisResult = AnalysisResultEnum.Unknown;
                notif.Severity = "low";
                notif.Type = "unknown_file";
            }
        }
    }
}
