/*
 * REST contract for the CbEP side: registering, listing and deleting connectors, posting
 * notifications, reading and updating pending analyses, and checking credentials.
 */
using RestSharp;
using System.Collections.Generic;

namespace FileAnalysisConnector.Rest.CbEP
{
    public interface IProtectionClient
    {
        IRestResponse<ConnectorInfo> CreateConnector(ConnectorInfo info);
        IRestResponse<List<ConnectorInfo>> GetConnectors();
        IRestResponse DeleteConnector(ConnectorInfo info);
        IRestResponse CreateNotification(INotification notification);
        IRestResponse<FileAnalysis> UpdatePendingAnalysis(FileAnalysis pa);
        /// <summary>
        /// Pending analyses are fetched per connector id, while FindPendingAnalysis looks them up
        /// by SHA-256.
        /// </summary>
        IRestResponse<List<FileAnalysis>> GetPendingAnalyses(int connectorId);
        IRestResponse<List<FileAnalysis>> FindPendingAnalysis(string sha256);
        bool AreCredentialsValid();
    }
}
