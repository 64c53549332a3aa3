// Stand-in for the two servers the connector talks to. The endpoint protection server commands
// agent machines and the cloud sandbox detonates files; neither is rebuilt. This serves, from
// memory, only the REST paths that CbProtectionClient and CbThreatIntelClient call, and answers
// the sandbox's status and report from report files the user puts in the reports folder.
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Util;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIn
{
    public class StandInServer : IDisposable
    {
        private static readonly AnalysisStatusEnum?[] PendingStatuses =
            { AnalysisStatusEnum.Scheduled, AnalysisStatusEnum.Submitted, AnalysisStatusEnum.Processed };

        private readonly HttpListener listener = new HttpListener();
        private readonly string serverToken;
        private readonly string accessKey;
        private readonly string secretKey;
        private readonly string reportsFolder;
        private readonly string installFolder;
        private int nextId = 1;

        public List<ConnectorInfo> Connectors { get; } = new List<ConnectorInfo>();
        public List<FileAnalysis> Analyses { get; } = new List<FileAnalysis>();
        public List<Notification> Notifications { get; } = new List<Notification>();
        public Dictionary<string, byte[]> Uploads { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public StandInServer(int port, string serverToken, string accessKey, string secretKey,
            string reportsFolder, string installFolder)
        {
            this.serverToken = serverToken;
            this.accessKey = accessKey;
            this.secretKey = secretKey;
            this.reportsFolder = reportsFolder;
            this.installFolder = installFolder;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        /// <summary>
        /// Records the install folder in the registry as the protection server's installer does,
        /// then serves requests one at a time on a background thread.
        /// </summary>
        public void Start()
        {
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = machine.CreateSubKey(new RegistryPathProvider().BaseRegPath))
            {
                var folder = Path.GetFullPath(installFolder).TrimEnd(Path.DirectorySeparatorChar);
                key.SetValue("InstallPath", folder + Path.DirectorySeparatorChar);
            }

            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }

                try
                {
                    using (var response = context.Response)
                    {
                        Handle(context.Request, response);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Request not answered: {e.Message}");
                }
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }

            var shownBody = body.Length == 0 ? ""
                : request.ContentType == "application/octet-stream" ? $"({body.Length} bytes of binary data)"
                : Encoding.UTF8.GetString(body);
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {shownBody}");

            int status;
            string answer;
            try
            {
                (status, answer) = Answer(request, body);
            }
            catch (Exception e)
            {
                (status, answer) = (500, JsonConvert.SerializeObject(new { error = e.Message }));
            }

            var bytes = Encoding.UTF8.GetBytes(answer);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private (int, string) Answer(HttpListenerRequest request, byte[] body)
        {
            // The protection server's paths run api/<platform>/v1/..., the sandbox's api/v1/...;
            // both prefixes are dropped, so short paths such as /pendingAnalysis work too.
            var segments = request.Url.AbsolutePath.Trim('/').Split('/').ToList();
            if (segments[0] == "api")
            {
                segments.RemoveAt(0);
                if (segments.Count > 1 && segments[0] != "v1") segments.RemoveAt(0);
            }
            if (segments.Count > 1 && segments[0] == "v1") segments.RemoveAt(0);

            switch (segments[0])
            {
                case "connector":
                case "pendingAnalysis":
                case "notification":
                case "internal":
                    if (request.Headers["X-Auth-Token"] != serverToken)
                        return (401, "{\"error\":\"invalid X-Auth-Token\"}");
                    return Protection(request.HttpMethod, segments, request.QueryString["connectorId"],
                        request.QueryString["q"], Encoding.UTF8.GetString(body));
                case "whoami":
                    return request.QueryString["user-key"] == accessKey && request.QueryString["user-secret"] == secretKey
                        ? (200, "{\"user\":\"stand-in\"}")
                        : (401, "{\"error\":\"invalid keys\"}");
                case "customer":
                    // The activation path is a licence check; the stand-in always refuses it.
                    return (403, "{\"error\":\"activation refused\"}");
                case "detonation":
                    if (request.Headers["X-Tic-User-Key"] != accessKey || request.Headers["X-Tic-User-Secret"] != secretKey)
                        return (401, "{\"error\":\"invalid keys\"}");
                    return Sandbox(segments[1], segments.Last(), body);
                default:
                    return (404, "{\"error\":\"no such path\"}");
            }
        }

        private (int, string) Protection(string method, List<string> segments, string connectorId, string query,
            string body)
        {
            var id = segments.Count > 1 ? segments[1] : null;
            switch (method + " " + segments[0])
            {
                case "GET connector":
                    return Json(Connectors);
                case "POST connector":
                    var connector = JsonConvert.DeserializeObject<ConnectorInfo>(body);
                    if (connector.Id == 0) connector.Id = nextId++;
                    Connectors.RemoveAll(c => c.Id == connector.Id);
                    Connectors.Add(connector);
                    return Json(connector);
                case "DELETE connector":
                    var deleted = Connectors.FirstOrDefault(c => c.Id.ToString() == id);
                    if (deleted == null) return (404, "{\"error\":\"no such connector\"}");
                    Connectors.Remove(deleted);
                    return Json(deleted);
                case "POST pendingAnalysis":
                    var queued = JsonConvert.DeserializeObject<FileAnalysis>(body);
                    queued.Id = nextId++;
                    queued.AnalysisStatus = AnalysisStatusEnum.Scheduled;
                    Analyses.Add(queued);
                    return Json(queued);
                case "GET pendingAnalysis":
                    if (connectorId != null)
                        return Json(Analyses.Where(a => a.ConnectorId.ToString() == connectorId
                                                        && PendingStatuses.Contains(a.AnalysisStatus)));
                    if (query != null && query.StartsWith("sha256:"))
                        return Json(Analyses.Where(a => string.Equals(a.Sha256, query.Substring(7),
                            StringComparison.OrdinalIgnoreCase)));
                    return Json(Analyses);
                case "PUT pendingAnalysis":
                    var index = Analyses.FindIndex(a => a.Id.ToString() == id);
                    if (index < 0) return (404, "{\"error\":\"no such analysis\"}");
                    Analyses[index] = JsonConvert.DeserializeObject<FileAnalysis>(body);
                    return Json(Analyses[index]);
                case "POST notification":
                    var notification = JsonConvert.DeserializeObject<Notification>(body);
                    Notifications.Add(notification);
                    var analysis = Analyses.FirstOrDefault(a => a.Id == notification.FileAnalysisId);
                    if (analysis != null)
                    {
                        analysis.AnalysisStatus = AnalysisStatusEnum.Analyzed;
                        analysis.AnalysisResult = notification.AnalysisResult;
                    }
                    return Json(notification);
                case "GET notification":
                    return Json(Notifications);
                case "GET internal":
                    return (200, "[]");
                default:
                    return (404, "{\"error\":\"no such path\"}");
            }
        }

        /// <summary>
        /// Submit, status and report for one hash; status and report come from the report file
        /// &lt;reports folder&gt;/&lt;sha256&gt;.json that the user writes.
        /// </summary>
        private (int, string) Sandbox(string operation, string sha256, byte[] body)
        {
            var reportFile = Path.Combine(reportsFolder, sha256 + ".json");
            switch (operation)
            {
                case "submit":
                    if (body.Length > 0) Uploads[sha256] = body;
                    return Uploads.ContainsKey(sha256)
                        ? (200, "{\"status\":\"submitted\"}")
                        : (404, "{\"error\":\"unknown hash; upload the file\"}");
                case "status":
                    return File.Exists(reportFile)
                        ? (200, JObject.Parse(File.ReadAllText(reportFile))["status"].ToString(Formatting.None))
                        : (200, "{\"status\":\"pending\"}");
                case "report":
                    return File.Exists(reportFile)
                        ? (200, File.ReadAllText(reportFile))
                        : (404, "{\"error\":\"no report\"}");
                default:
                    return (404, "{\"error\":\"no such path\"}");
            }
        }

        private static (int, string) Json(object value)
        {
            return (200, JsonConvert.SerializeObject(value));
        }
    }
}
