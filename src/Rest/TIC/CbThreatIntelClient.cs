/*
 * Client for the threat-intel cloud API, used to fetch a file's report or status by SHA-256,
 * submit a file, probe credentials and activate for keys. Key headers are set only when the config
 * has them. A client can therefore be built unactivated, call ActivateForKeys, and from then on
 * send the returned keys on every request. All calls share the Execute extension's status checks.
 */
using RestSharp;
using System.Net;
using System.IO;
using System.Collections.Generic;

namespace FileAnalysisConnector.Rest.TIC
{

    public class CbThreatIntelClient : IThreatIntelClient
    {
        protected readonly ThreatIntelConfig Config;
        protected readonly IRestClient Client;

        public CbThreatIntelClient(ThreatIntelConfig config)
        {
            Config = config;
            Client = new RestClient(config.CloudUri);
            AddDefaultParameters(Client);
        }

        /// <summary>
        /// Add default parameters to TIC Rest Client
        /// </summary>
        /// <param name="restClient">The TIC Rest Client</param>
        private void AddDefaultParameters(IRestClient restClient)
        {
            // AddDefaultHeaderIfNotNull skips a null key, leaving the header off until activation
            // supplies one.
            restClient.AddDefaultHeaderIfNotNull("X-Tic-User-Key", Config?.CloudAccessKey);
            restClient.AddDefaultHeaderIfNotNull("X-Tic-User-Secret", Config?.CloudSecretAccessKey);

            restClient.AddDefaultHeader("User-Agent", Resources.ConnectorName);
            restClient.AddDefaultHeader("Agent-Version", Resources.ConnectorVersion);

            restClient.AddDefaultUrlSegment("apiVersion", "v1");
        }

        #region API Endpoints
        public IRestResponse<Report> GetReport(string sha256)
        {
            IRestRequest request = new ThreatIntelRestRequest("report", sha256, Method.GET);
            return request.Execute<Report>(Client);
        }

        public IRestResponse<AnalysisStatus> GetStatus(string sha256)
        {
            IRestRequest request = new ThreatIntelRestRequest("status", sha256, Method.GET);
            return request.Execute<AnalysisStatus>(Client);
        }

        public IRestResponse<SubmitResult> SubmitFile(string sha256, string md5
            , string fileName, long? fileSize, string fileLocation = null)
        {
            // The file's hash, md5, name and size travel as headers, and only the file bytes form
            // the body.
            var request = new ThreatIntelRestRequest("submit", sha256, Method.POST)
                .AddHeaders(sha256, md5, fileName, fileSize);

            request.ExpectedStatusCodes.Add(HttpStatusCode.OK);

            // With a local file, its bytes are read wholly into memory as the body; without one, a
            // 404 is accepted as a normal response instead of throwing ClientErrorException.
            if (fileLocation != null)
            {
                var fileBytes = File.ReadAllBytes(fileLocation);
                request.AddParameter("application/octet-stream", fileBytes, ParameterType.RequestBody);
            }
            else
            {
                request.ExpectedStatusCodes.Add(HttpStatusCode.NotFound);
            }

            return request.Execute<SubmitResult>(Client);
        }
        #endregion // API Endpoints

        #region Activation
        public bool AreCredentialsValid()
        {
            // The keys go as request parameters rather than through the default headers. A 401 is
            // expected, so wrong keys return false, and only a 200 counts as valid.
            var req = new RestRequestForStatusCodes("whoami", Method.GET)
            {
                ExpectedStatusCodes = new HashSet<HttpStatusCode> { HttpStatusCode.Unauthorized }
            }
            .AddParameter("user-key", Config.CloudAccessKey)
            .AddParameter("user-secret", Config.CloudSecretAccessKey);

            var response = req.Execute(Client);
            return response.StatusCode == HttpStatusCode.OK;
        }

        public Keys ActivateForKeys(string token)
        {
            IRestRequest request = new ThreatIntelRestRequest("customer/activation/B9-WIN-TIFA-STD", Method.POST)
                .AddHeader("X-Tic-Activation-Token", token);
            // A failed activation with a 4xx or 5xx status throws here before response.Data is
            // read. On success the keys become default headers for all later requests on this
            // client.
            var response = request.Execute<Keys>(Client);
            Client.AddDefaultHeader("X-Tic-User-Key", response.Data.AccessKey);
            Client.AddDefaultHeader("X-Tic-User-Secret", response.Data.SecretAccessKey);
            return response.Data;
        }
        #endregion // Activation
    }
}
