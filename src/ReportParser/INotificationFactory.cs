/*
 * Contract for turning one file analysis into a notification.
 */
using FileAnalysisConnector.Rest.CbEP;

namespace FileAnalysisConnector.ReportParser
{
    public interface INotificationFactory
    {
        INotification CreateNotificationFor(FileAnalysis analysis);
    }
}
