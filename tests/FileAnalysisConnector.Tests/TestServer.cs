using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Rest.TIC;
using RestSharp;
using StandIn;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Every test server records its install folder in the one registry store of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileAnalysisConnector.Tests
{
    /// <summary>
    /// The stand-in started in-process on a free loopback port, with its own reports and install
    /// folders.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        public const string ServerToken = "server-token";
        public const string AccessKey = "access-key";
        public const string SecretKey = "secret-key";

        public string Folder { get; } = FileUtilsTests.TempFolder();
        public string Uri { get; }
        public StandInServer Server { get; }

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Uri = $"http://127.0.0.1:{port}";
            Directory.CreateDirectory(Path.Combine(Folder, "reports"));
            Server = new StandInServer(port, ServerToken, AccessKey, SecretKey, Path.Combine(Folder, "reports"), Folder);
            Server.Start();
        }

        public UserInfo Info => new UserInfo
        {
            ProtectionConfig = new ProtectionConfig { ServerUri = Uri, ServerToken = ServerToken },
            ThreatIntelConfig = new ThreatIntelConfig
                { CloudUri = Uri, CloudAccessKey = AccessKey, CloudSecretAccessKey = SecretKey }
        };

        /// <summary>
        /// Queues an analysis as a user does on the server, and returns its Id.
        /// </summary>
        public long Queue(int connectorId, string sha256, string uploadPath)
        {
            var request = new RestRequest("pendingAnalysis", Method.POST)
                .AddHeader("X-Auth-Token", ServerToken)
                .AddJsonBody(new FileAnalysis
                    { ConnectorId = connectorId, Sha256 = sha256, FileName = "sample.exe", PathName = "C:/Users/me", UploadPath = uploadPath });
            return new RestClient(Uri).Execute<FileAnalysis>(request).Data.Id;
        }

        public void Report(string sha256, string json) =>
            File.WriteAllText(Path.Combine(Folder, "reports", sha256 + ".json"), json);

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
