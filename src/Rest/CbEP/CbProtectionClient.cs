/*
 * Typed client for the protection server's REST API: connector registration, posting
 * notifications, reading and updating pending analyses, and a credential probe. The constructor
 * validates the config and sets the auth token, JSON content type and apiVersion segment once on a
 * shared RestClient. Each method therefore only builds a ProtectionRestRequest and runs it through
 * the Execute extension. With the default retry type each call is tried once, and a 4xx, 5xx or
 * 1xx status becomes an exception instead of a returned response.
 */
using RestSharp;
using System.Net;
using System;
using System.Collections.Generic;

namespace FileAnalysisConnector.Rest.CbEP
{
    public class CbProtectionClient : IProtectionClient
    {
        protected readonly ProtectionConfig Config;
        protected readonly IRestClient Client;

        public CbProtectionClient(ProtectionConfig config)
        {
            Config = config;
            // Validation runs before the RestClient is built, so a bad URI or missing token throws
            // from the constructor.
            config.Validate();
            Client = new RestClient(config.ServerUri);
            AddDefaultParameters(Client);
        }

        /// <summary>
        /// Add default parameters to the Protection Rest Client
        /// </summary>
        /// <param name="restClient">The Protection Rest Client</param>
        private void AddDefaultParameters(IRestClient restClient)
        {
            restClient.AddDefaultHeader("X-Auth-Token", Config.ServerToken);
            restClient.AddDefaultHeader("Content-Type", "application/json");
            // Fills the {apiVersion} placeholder in every ProtectionRestRequest route, giving
            // paths ending in v1/connector and the like.
            restClient.AddDefaultUrlSegment("apiVersion", "v1");
            restClient.UserAgent = " CbTIFileAnalysisConnector/1.0";
        }

        #region Connector Management
        public IRestResponse<ConnectorInfo> CreateConnector(ConnectorInfo info)
        {
            var request = new ProtectionRestRequest("connector", Method.POST)
                .AddJsonBody(info);
            return request.Execute<ConnectorInfo>(Client);
        }

        public IRestResponse<List<ConnectorInfo>> GetConnectors()
        {
            var request = new ProtectionRestRequest("connector", Method.GET);

            return request.Execute<List<ConnectorInfo>>(Client);
        }

        public IRestResponse DeleteConnector(ConnectorInfo info)
        {
            // The id becomes a URL segment, so Id 5 targets connector/5.
            var request = new ProtectionRestRequest("connector", info.Id.ToString(), Method.DELETE);
            return request.Execute<ConnectorInfo>(Client);
        }
        #endregion // Connector Management

        #region Integration
        public IRestResponse CreateNotification(INotification notification)
        {
            var request = new ProtectionRestRequest("notification", Method.POST)
                .AddJsonBody(notification);
            return request.Execute(Client);
        }
        #endregion

        #region Pending Analysis
        public IRestResponse<FileAnalysis> UpdatePendingAnalysis(FileAnalysis pa)
        {
            var request = new ProtectionRestRequest("pendingAnalysis", pa.Id.ToString(), Method.PUT)
                .AddJsonBody(pa);
            return request.Execute<FileAnalysis>(Client);
        }

        public IRestResponse<List<FileAnalysis>> GetPendingAnalyses(int connectorId)
        {
            var request = new ProtectionRestRequest("pendingAnalysis", Method.GET)
                .AddQueryParameter("connectorId", connectorId.ToString());
            return request.Execute<List<FileAnalysis>>(Client);
        }

        public IRestResponse<List<FileAnalysis>> FindPendingAnalysis(string sha256)
        {
            // Sends the hash as a search query, q=sha256:<hash>, and returns the list of matching
            // analyses.
            var request = new ProtectionRestRequest("pendingAnalysis", Method.GET)
                .AddQueryParameter("q", "sha256:" + sha256);
            return request.Execute<List<FileAnalysis>>(Client);
        }
        #endregion

        public bool AreCredentialsValid()
        {
            // Marking 401 as expected makes a bad token return false instead of throwing
            // ClientErrorException; other 4xx and 5xx statuses still throw. A true result needs
            // both a 200 status and a JSON content type.
            var req = new RestRequestForStatusCodes("api/bit9platform/internal/log", Method.GET)
            {
                ExpectedStatusCodes = new HashSet<HttpStatusCode> { HttpStatusCode.Unauthorized }
            };

            var response = req.Execute(Client);
            return response.StatusCode == HttpStatusCode.OK && response.ContentType.Contains("application/json");
        }
    }
}
