/*
 * Registers this program as an analysis connector on the protection server, then on each polling
 * pass fetches the pending file analyses, cancels repeats of the same SHA-256 and hands the rest
 * to each analysis processor. The constructor builds both REST clients from one UserInfo, fills in
 * a default processor and notification factory when none are given, and registers the connector
 * before returning, so constructing it already talks to the server. Processors report back through
 * two callbacks: ReportResultToCbEp, which turns a result into a notification or an error status,
 * and CancelPendingAnalysisWithError.
 */
using FileAnalysisConnector.AnalysisProcessor;
using FileAnalysisConnector.Rest;
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.ReportParser;
using FileAnalysisConnector.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Logging;
using FileAnalysisConnector.Rest.TIC;

namespace FileAnalysisConnector
{
    public class Connector
    {
        private readonly IRestClientFactory defaultRestClientFactory = new RestClientFactory();
        private readonly IProtectionClient cbProtectionClient;

        private readonly UserInfo info;
        /// <summary>
        /// Appears only in the error message below; nothing in this class waits on it.
        /// </summary>
        internal const int PollingIntervalSeconds = 30;

        private readonly ICollection<IPendingAnalysisProcessor> analysisProcessors;
        private readonly INotificationFactory notificationFactory;

        private ILog Log { get; }

        public int ConnectorId { get; private set; }

        /// <summary>
        /// Null arguments fall back to defaults, and one threat-intel client is shared by the
        /// default processor and notification factory. GetConnector must run last because it reads
        /// info and cbProtectionClient; a REST failure there escapes the constructor.
        /// </summary>
        public Connector(UserInfo info, IRestClientFactory clientFactory = null,
            ICollection<IPendingAnalysisProcessor> analysisProcessors = null,
            INotificationFactory notificationFactory = null)
        {
            Log = LogManager.GetLogger(typeof(Connector));
            clientFactory = clientFactory ?? defaultRestClientFactory;
            cbProtectionClient = clientFactory.GetProtectionClient(info);

            var cbThreatIntelClient = clientFactory.GetThreatIntelClient(info);

            this.info = info;

            this.analysisProcessors = analysisProcessors ?? new List<IPendingAnalysisProcessor>
            {
                new PendingAnalysisProcessor(cbThreatIntelClient)
            };

            this.notificationFactory = notificationFactory ?? new NotificationFactory(cbThreatIntelClient,
                new List<IReportParser>
            {
                new CheckpointResultParser()
            });

            ConnectorId = GetConnector();
        }

        /// <summary>
        /// Shared template: GetConnector sends it unchanged when nothing matches, and copies it
        /// before setting Id or Enabled so the template itself is never altered.
        /// </summary>
        public static readonly ConnectorInfo DefaultConnectorInfo = new ConnectorInfo
        {
            Name = Resources.ConnectorName,
            AnalysisName = Resources.ConnectorName,
            ConnectorVersion = Resources.ConnectorVersion,
            CanAnalyze = true,
            AnalysisEnabled = true,
            Enabled = true
        };

        /// <summary>
        /// Deletes connectors with an older name, then creates or updates the current one and
        /// returns its server Id. The match on AnalysisName, Name and ConnectorVersion is exact and
        /// case-sensitive, so a connector with another version does not count as existing.
        /// </summary>
        private int GetConnector()
        {
            Log.Info(i => i(
                $"Starting {Resources.ConnectorName} connector against {info.ThreatIntelConfig.CloudUri}"));

            var connInfo = DefaultConnectorInfo;
            var oldConnectorNames = new HashSet<string>
            {
                "Carbon Black Threat Intel",
                "TIC"
            };

            // Both filters below use this one listing, taken before any deletion.
            var currConnectors = cbProtectionClient.GetConnectors();
            var existingConnectors =
                currConnectors.Data.Where(c => c.AnalysisName == connInfo.AnalysisName
                                               && c.Name == connInfo.Name && c.ConnectorVersion == connInfo.ConnectorVersion)
                    .ToList();

            var outdatedConnectors =
                currConnectors.Data.Where(c => oldConnectorNames.Contains(c.Name)).ToList();

            if (outdatedConnectors.Any())
            {
                Log.Info(i => i(
                    $"Found one or more outdated {Resources.ConnectorName} Connectors. Removing those connectors."));
                foreach (var connector in outdatedConnectors)
                {
                    Log.Info(i => i($"Deleting the following connector: {connector.Name}."));
                    cbProtectionClient.DeleteConnector(connector);
                }
            }

            // An existing connector is overwritten with the default info except for Id and Enabled
            if (existingConnectors.Any())
            {
                Log.Info(i => i(
                    $"Found existing {Resources.ConnectorName} Connector.  Updating its configuration."));
                // Example: a matching entry with Id 12 and Enabled false is resent with every
                // default field except Id 12 and Enabled false, so a connector switched off on the
                // server stays off.
                connInfo = DefaultConnectorInfo.Copy();
                connInfo.Enabled = existingConnectors.FirstOrDefault()?.Enabled ?? false;
                connInfo.Id = existingConnectors.FirstOrDefault()?.Id ?? 0;
            }

            Log.Info(i => i($"Connector Version found to be {connInfo.ConnectorVersion}"));
            var connResult = cbProtectionClient.CreateConnector(connInfo);
            ConnectorId = connResult.Data.Id;
            Log.Info(i => i(
                $"Connected to {Resources.CbEpServerName} API at {info.ProtectionConfig.ServerUri}"));
            return ConnectorId;
        }

        /// <summary>
        /// The ignored object argument gives this overload the System.Threading.TimerCallback
        /// shape.
        /// </summary>
        public void RunOneIteration(object o)
        {
            RunOneIteration();
        }

        /// <summary>
        /// Any exception, from fetching, cancelling or a processor, ends the pass and is only
        /// logged, so processors later in the list are skipped until the next call.
        /// </summary>
        public void RunOneIteration()
        {
            try
            {
                var pendingAnalyses = GetPendingAnalyses();
                // Runs first so each SHA-256 reaches the processors once.
                CancelDuplicateAnalyses(pendingAnalyses);
                foreach (var processor in analysisProcessors)
                {
                    processor.ProcessPendingAnalyses(pendingAnalyses, ReportResultToCbEp, CancelPendingAnalysisWithError);
                }
            }
            catch (System.Exception e)
            {
                Log.Error(err => err($"Exception processing request; trying again in {PollingIntervalSeconds} seconds"), e);
            }
        }

        private List<FileAnalysis> GetPendingAnalyses()
        {
            var pendingAnalyses = cbProtectionClient.GetPendingAnalyses(ConnectorId).Data;

            if (pendingAnalyses.Any())
            {
                Log.Info(i => i($"Found {pendingAnalyses.Count} pending analyses"));
            }

            return pendingAnalyses;
        }

        /// <summary>
        /// Keeps the first analysis of each SHA-256 in list order and cancels the rest; hashes [A,
        /// B, A, A] cancel the last two and leave [A, B]. Analyses with a null Sha256 form one
        /// group too.
        /// </summary>
        private void CancelDuplicateAnalyses(ICollection<FileAnalysis> pendingAnalyses)
        {
            var duplicateAnalysisGroups = pendingAnalyses
                .GroupBy(analysis => analysis.Sha256)
                .SelectMany(x => x.Skip(1));

            // Removing from the list inside this loop is fine because GroupBy buffers the whole
            // source into groups on the first enumeration step.
            foreach (var duplicateAnalysis in duplicateAnalysisGroups)
            {
                Log.Info(i => i($"Removing duplicate analysis: {duplicateAnalysis.Sha256}"));

                CancelPendingAnalysis(duplicateAnalysis);
                pendingAnalyses.Remove(duplicateAnalysis);
            }
        }

        private void CancelPendingAnalysis(FileAnalysis analysis)
        {
            analysis.AnalysisStatus = AnalysisStatusEnum.Cancelled;
            cbProtectionClient.UpdatePendingAnalysis(analysis);
        }

        /// <summary>
        /// Handed to processors as their failure callback, and also used for the error status
        /// below.
        /// </summary>
        private void CancelPendingAnalysisWithError(FileAnalysis analysis, string error)
        {
            analysis.AnalysisStatus = AnalysisStatusEnum.Error;
            analysis.AnalysisError = error;
            cbProtectionClient.UpdatePendingAnalysis(analysis);
        }

        /// <summary>
        /// A null Results ends the call with no server update and no deletion. Status strings match
        /// exactly, so "Complete" hits neither case.
        /// </summary>
        private void ReportResultToCbEp(FileAnalysis analysis, AnalysisStatus status)
        {
            if (status.Results == null) return;

            switch (status.Status)
            {
                case "complete":
                {
                    // The notification is built from the analysis alone; the status results are
                    // not passed in.
                    var notification = notificationFactory.CreateNotificationFor(analysis);
                    cbProtectionClient.CreateNotification(notification);
                    Log.Info(i => i($"File analysis completed for {analysis.Sha256}"));
                    break;
                }
                case "error":
                    CancelPendingAnalysisWithError(analysis, status.Results.AnalysisSummary);
                    Log.Info(i => i($"File analysis for {analysis.Sha256} resulted in an error."));
                    break;
            }

            // Reached for any status once Results is present, including one matching neither case;
            // IsValidFile keeps Delete off missing paths and directories.
            if (info.ThreatIntelConfig.ShouldDeleteFileAfterAnalysis && analysis.UploadPath.IsValidFile())
            {
                File.Delete(analysis.UploadPath);
            }
        }
    }
}
