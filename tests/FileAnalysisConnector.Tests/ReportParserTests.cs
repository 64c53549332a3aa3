/*
 * Tests how NotificationFactory turns a sandbox report into a notification and how
 * CheckpointResultParser maps checkpoint data onto notification fields. The factory tests serve a
 * report through a TestServer and check the score band and whether the parsers ran. The parser
 * tests build Result objects directly and check which events, residues and systems reach which
 * fields, and that existing values are appended to, not replaced.
 */
using FileAnalysisConnector.ReportParser;
using FileAnalysisConnector.Rest;
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Rest.TIC;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace FileAnalysisConnector.Tests
{
    public class ReportParserTests
    {
        /// <summary>
        /// The rows sit on the band edges. 41 is the lowest malicious score and 40 the highest
        /// potential threat, 0 is clean, and -1 gives unknown.
        /// </summary>
        [Theory]
        [InlineData(41, AnalysisResultEnum.Malicious, "critical", "malicious_file")]
        [InlineData(40, AnalysisResultEnum.PotentialThreat, "high", "potential_risk_file")]
        [InlineData(0, AnalysisResultEnum.Clean, "low", "clean_file")]
        [InlineData(-1, AnalysisResultEnum.Unknown, "low", "unknown_file")]
        public void CreateNotificationFor_SetsTheScoreBand(int score, AnalysisResultEnum result, string severity, string type)
        {
            using (var server = new TestServer())
            {
                server.Report("aa11", ConnectorTests.CompleteReport(score));
                // The factory gets only the checkpoint parser, so MalwareName can come only from
                // it.
                var factory = new NotificationFactory(new RestClientFactory().GetThreatIntelClient(server.Info),
                    new List<IReportParser> { new CheckpointResultParser() });

                // Only Id and Sha256 are set; the hash selects which report the server returns.
                var notification = factory.CreateNotificationFor(new FileAnalysis { Id = 7, Sha256 = "aa11" });

                Assert.Equal((result, severity, type), (notification.AnalysisResult.Value, notification.Severity, notification.Type));
                // Only a real score runs the report parsers.
                Assert.Equal(score < 0 ? null : "Trojan.Generic", notification.MalwareName);
            }
        }

        [Fact]
        public void CreateNotificationFor_GivesUnknownForAReportThatDoesNotDeserialize()
        {
            using (var server = new TestServer())
            {
                // Here "results" is a string where an object is expected. The notification must
                // still come back as Unknown, with no ExternalUrl even though reportUrl is
                // present.
                server.Report("aa11", "{\"reportUrl\":\"http://127.0.0.1/report\",\"results\":\"unavailable\"}");
                var factory = new NotificationFactory(new RestClientFactory().GetThreatIntelClient(server.Info),
                    new List<IReportParser> { new CheckpointResultParser() });

                var notification = factory.CreateNotificationFor(new FileAnalysis { Id = 7, Sha256 = "aa11" });

                Assert.Equal((AnalysisResultEnum.Unknown, "unknown_file"), (notification.AnalysisResult.Value, notification.Type));
                Assert.Null(notification.ExternalUrl);
            }
        }

        private static CommandBlock Command(string name, string action, string src, string dst) =>
            new CommandBlock { CommandName = name, Action = action, Src = src, Dst = dst };

        [Fact]
        public void ProcessReport_TurnsEventsResiduesAndSystemsIntoNotificationFields()
        {
            // Anomaly starts as "earlier" to show that residue paths are appended after it with ",
            // ".
            var notification = new Notification { Anomaly = "earlier" };
            // win7 has every block, win10 none, and xp only a system. The expected TargetOs shows
            // that an entry without a System adds no name.
            var te = new Dictionary<string, TeBlock>
            {
                ["win7"] = new TeBlock
                {
                    System = new SystemBlock { OsName = "Windows 7" },
                    Activities = new ActivityBlock { Command = new List<CommandBlock>
                    {
                        Command("FileSystemEvent", "create", "C:/Windows/sample.exe", "C:/Temp/dropped.dll"),
                        Command("ProcessEvent", "start", "C:/Windows/sample.exe", "C:/Windows/cmd.exe"),
                        Command("RegistryEvent", "set", "C:/Windows/sample.exe", "HKLM/Software/Run/dropper"),
                        Command("NetworkEvent", "connect", "C:/Windows/sample.exe", "server.test")
                    } },
                    Residues = new ResidueBlock { ResiduesEvent = new ResiduesEventBlock { Residue = new List<ResidueEvent>
                    {
                        new ResidueEvent { ResiduePath = "C:/Temp/dropped.dll" }, new ResidueEvent { ResiduePath = "C:/Temp/log.txt" }
                    } } }
                },
                ["win10"] = new TeBlock(),
                ["xp"] = new TeBlock { System = new SystemBlock { OsName = "Windows XP" } }
            };
            var result = new Result { Checkpoint = new Checkpoint { Data = new List<Block>
            {
                new Block { Av = new AvBlock { SignatureName = "Trojan.Generic" }, Te = te }
            } } };

            new CheckpointResultParser().ProcessReport(notification, result);

            Assert.Equal("Trojan.Generic", notification.MalwareName);
            // The names are joined with ", " in the dictionary's order, and win10 is skipped.
            Assert.Equal("Windows 7, Windows XP", notification.TargetOs);
            Assert.Equal("earlier, C:/Temp/dropped.dll, C:/Temp/log.txt", notification.Anomaly);
            // Only the FileSystemEvent and ProcessEvent commands become Files, each splitting src
            // and dst at the last '/' into path and name. The NetworkEvent yields neither a file
            // nor a registry key.
            Assert.Equal(new[]
            {
                ("create", "C:/Windows", "sample.exe", "C:/Temp", "dropped.dll"),
                ("start", "C:/Windows", "sample.exe", "C:/Windows", "cmd.exe")
            }, notification.Files.Select(f => (f.Operation, f.ProcessPath, f.ProcessName, f.FilePath, f.FileName)));
            var regKey = Assert.Single(notification.RegKeys);
            // For a RegistryEvent the whole dst becomes RegKey, while src is split into
            // ProcessPath and ProcessName.
            Assert.Equal(("set", "HKLM/Software/Run/dropper", "C:/Windows", "sample.exe"),
                (regKey.Operation, regKey.RegKey, regKey.ProcessPath, regKey.ProcessName));
        }

        [Fact]
        public void ProcessReport_LeavesTheNotificationAsItWasWithoutCheckpointData()
        {
            var notification = new Notification { TargetOs = "Windows 7", Anomaly = "earlier" };

            // A Checkpoint without Data changes nothing. Files and RegKeys stay null, not empty.
            new CheckpointResultParser().ProcessReport(notification, new Result { Checkpoint = new Checkpoint() });

            Assert.Equal(("Windows 7", "earlier"), (notification.TargetOs, notification.Anomaly));
            Assert.Null(notification.MalwareName);
            Assert.Null(notification.Files);
            Assert.Null(notification.RegKeys);
        }
    }
}
