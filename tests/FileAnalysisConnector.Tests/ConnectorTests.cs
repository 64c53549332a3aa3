/*
 * Tests Connector and the protection client against a TestServer that each test builds and
 * disposes for itself. The registration tests seed connectors on the server, construct a
 * Connector, and read the server's list to see which entries it deleted, kept, updated or created.
 * The iteration tests queue analyses pointing at zip files, call RunOneIteration, write sandbox
 * reports between calls, and check uploads, notifications and stored analysis states. The last
 * test checks that a hash lookup spans connectors.
 */
using FileAnalysisConnector.Rest;
using FileAnalysisConnector.Rest.CbEP;
using System.IO;
using System.Linq;
using Xunit;

namespace FileAnalysisConnector.Tests
{
    public class ConnectorTests
    {
        /// <summary>
        /// A finished report: one sandbox with an AV signature, a file event and a registry event.
        /// </summary>
        internal static string CompleteReport(int score) =>
            "{\"status\":{\"status\":\"complete\",\"results\":{\"score\":" + score + ",\"analysisSummary\":\"done\"}}," +
            "\"reportUrl\":\"http://127.0.0.1/report\",\"results\":{\"checkpoint\":{\"data\":[{" +
            "\"av\":{\"signatureName\":\"Trojan.Generic\"},\"te\":{\"win7\":{\"system\":{\"osName\":\"Windows 7\"}," +
            "\"activities\":{\"command\":[" +
            "{\"commandName\":\"FileSystemEvent\",\"action\":\"create\",\"src\":\"C:/Windows/sample.exe\",\"dst\":\"C:/Temp/dropped.dll\"}," +
            "{\"commandName\":\"RegistryEvent\",\"action\":\"set\",\"src\":\"C:/Windows/sample.exe\",\"dst\":\"HKLM/Software/Run/dropper\"}]}}}}]}}}";

        /// <summary>
        /// Builds a connector that uses the resource name as both Name and AnalysisName, with the
        /// given version and Enabled flag.
        /// </summary>
        private static ConnectorInfo Registered(string version, bool enabled) => new ConnectorInfo
        {
            Name = Resources.ConnectorName, AnalysisName = Resources.ConnectorName, ConnectorVersion = version, Enabled = enabled
        };

        [Fact]
        public void Registration_DeletesOutdatedAndUpdatesTheExistingKeepingIdAndEnabled()
        {
            using (var server = new TestServer())
            {
                var client = new RestClientFactory().GetProtectionClient(server.Info);
                // This connector differs in name and version. After the Connector is constructed
                // only one connector is left on the server, so this one must have been deleted.
                client.CreateConnector(new ConnectorInfo { Name = "TIC", AnalysisName = "TIC", ConnectorVersion = "0.9" });
                // Holds the Id the server gave this connector, which the Connector is expected to
                // adopt.
                var existing = client.CreateConnector(Registered(Resources.ConnectorVersion, false)).Data;

                // Constructing the Connector is the only step this test takes to register it; the
                // asserts below read the server's list afterwards.
                var connector = new Connector(server.Info);

                var updated = Assert.Single(server.Server.Connectors);
                Assert.Equal(existing.Id, connector.ConnectorId);
                Assert.Equal(existing.Id, updated.Id);
                // Enabled stays false, as the server held it, while CanAnalyze is expected to come
                // back true.
                Assert.False(updated.Enabled);
                Assert.True(updated.CanAnalyze);
            }
        }

        [Fact]
        public void Registration_CreatesANewConnectorWhenNoneMatchesItsVersion()
        {
            using (var server = new TestServer())
            {
                // The same name with version 0.9 does not match the current version, so it is not
                // reused.
                var older = new RestClientFactory().GetProtectionClient(server.Info).CreateConnector(Registered("0.9", false)).Data;

                var connector = new Connector(server.Info);

                Assert.NotEqual(older.Id, connector.ConnectorId);
                var created = server.Server.Connectors.Single(c => c.Id == connector.ConnectorId);
                Assert.Equal(Resources.ConnectorVersion, created.ConnectorVersion);
                Assert.True(created.Enabled);
                // The count of two shows the 0.9 entry with this name is left in place beside the
                // new one, unlike the differently named connector in the test above.
                Assert.Equal(2, server.Server.Connectors.Count);
            }
        }

        [Fact]
        public void RunOneIteration_UploadsAnUnknownFileAndPostsTheVerdict()
        {
            using (var server = new TestServer())
            {
                var connector = new Connector(server.Info);
                var zip = FileUtilsTests.Zip(server.Folder, "sample.exe", FileUtilsTests.Executable());
                // Queue returns the id of the new analysis. The hash aa11 is also the key that
                // Uploads and Report use below.
                var id = server.Queue(connector.ConnectorId, "aa11", zip);

                // No report exists yet, so the first pass only uploads the file and posts nothing.
                connector.RunOneIteration();
                Assert.True(server.Server.Uploads.ContainsKey("aa11"));
                Assert.Empty(server.Server.Notifications);

                // With score 75, above the 41 that ReportParserTests shows as the lowest malicious
                // score, the asserts below expect critical and malicious_file.
                server.Report("aa11", CompleteReport(75));
                connector.RunOneIteration();

                var notification = Assert.Single(server.Server.Notifications);
                Assert.Equal(id, notification.FileAnalysisId);
                Assert.Equal(("critical", "malicious_file"), (notification.Severity, notification.Type));
                Assert.Equal("Trojan.Generic", notification.MalwareName);
                Assert.Equal("Windows 7", notification.TargetOs);
                Assert.Equal(new[] { "dropped.dll", "sample.exe" }, notification.Files.Select(f => f.FileName));
                Assert.Equal("HKLM/Software/Run/dropper", Assert.Single(notification.RegKeys).RegKey);
                var client = new RestClientFactory().GetProtectionClient(server.Info);
                // Once the verdict is posted, the analysis no longer appears among the connector's
                // pending ones, and the zip it pointed at has been deleted.
                Assert.Empty(client.GetPendingAnalyses(connector.ConnectorId).Data);
                Assert.False(File.Exists(zip));
            }
        }

        [Fact]
        public void RunOneIteration_CancelsDuplicatesAndSetsErrorsAndWaitsForMissingFiles()
        {
            using (var server = new TestServer())
            {
                var connector = new Connector(server.Info);
                var exe = FileUtilsTests.Zip(server.Folder, "sample.exe", FileUtilsTests.Executable());
                // FileUtilsTests expects characteristics 0x2102 to be reported as "The file is a
                // DLL."
                var dll = FileUtilsTests.Zip(server.Folder, "sample.dll", FileUtilsTests.Executable(characteristics: 0x2102));
                // bb22 is queued twice with the same zip. The first copy takes the error report
                // and the second is expected to be cancelled as a duplicate.
                var failing = server.Queue(connector.ConnectorId, "bb22", exe);
                var duplicate = server.Queue(connector.ConnectorId, "bb22", exe);
                var unsupported = server.Queue(connector.ConnectorId, "cc33", dll);
                // This path does not exist, so the analysis is expected to stay Scheduled and
                // nothing is uploaded for dd44.
                var waiting = server.Queue(connector.ConnectorId, "dd44", Path.Combine(server.Folder, "not-yet.zip"));
                // A report with status error and score -1. Its analysisSummary is expected to
                // become the analysis's AnalysisError.
                server.Report("bb22", "{\"status\":{\"status\":\"error\",\"results\":{\"score\":-1,\"analysisSummary\":\"detonation failed\"}}}");

                connector.RunOneIteration();

                // Reads the server's stored copy, since the connector's updates go to the server
                // and not to local objects.
                FileAnalysis Stored(long id) => server.Server.Analyses.Single(a => a.Id == id);
                Assert.Equal((AnalysisStatusEnum.Error, "detonation failed"),
                    (Stored(failing).AnalysisStatus.Value, Stored(failing).AnalysisError));
                Assert.Equal(AnalysisStatusEnum.Cancelled, Stored(duplicate).AnalysisStatus);
                Assert.Equal((AnalysisStatusEnum.Error, "File at sample.exe is not supported. The file is a DLL."),
                    (Stored(unsupported).AnalysisStatus.Value, Stored(unsupported).AnalysisError));
                Assert.Equal(AnalysisStatusEnum.Scheduled, Stored(waiting).AnalysisStatus);
                Assert.False(server.Server.Uploads.ContainsKey("dd44"));
            }
        }

        [Fact]
        public void FindPendingAnalysis_ReturnsThatHashsAnalyses()
        {
            using (var server = new TestServer())
            {
                // The zip paths never exist on disk; this test only looks up analyses by hash.
                var first = server.Queue(1, "ee55", "a.zip");
                server.Queue(1, "ff66", "b.zip");
                var again = server.Queue(2, "ee55", "c.zip");

                var found = new RestClientFactory().GetProtectionClient(server.Info).FindPendingAnalysis("ee55").Data;

                // Both ee55 analyses come back in queue order, though they belong to connectors 1
                // and 2, and the ff66 one is left out.
                Assert.Equal(new[] { first, again }, found.Select(a => a.Id));
            }
        }
    }
}
