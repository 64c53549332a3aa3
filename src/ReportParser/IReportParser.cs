/*
 * Contract for copying details from a report result onto a notification.
 */
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Rest.TIC;

namespace FileAnalysisConnector.ReportParser
{
    public interface IReportParser
    {
        void ProcessReport(INotification notif, Result reportResult);
    }
}
