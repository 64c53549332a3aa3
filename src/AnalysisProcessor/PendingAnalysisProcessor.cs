/*
 * Moves each pending file analysis forward by one polling pass. Once the file exists at
 * UploadPath, it is checked, submitted to the threat-intel client, and its SHA-256 is recorded in
 * AnalysesInProgress; later passes only poll its status. A status of complete or error hands the
 * analysis to onComplete and drops its hash. REST and unsupported-file failures also drop the hash
 * and call onError, while any other exception leaves state unchanged so the next pass retries.
 * Submissions are only remembered while the same instance handles every pass.
 */
using Common.Logging;
using FileAnalysisConnector.Exception;
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Rest.TIC;
using FileAnalysisConnector.Util;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FileAnalysisConnector.AnalysisProcessor
{
    public class PendingAnalysisProcessor : IPendingAnalysisProcessor
    {
        private readonly IThreatIntelClient cbThreatIntelClient;
        /// <summary>
        /// Hashes already submitted and awaiting a final status, kept across passes so a file is
        /// submitted once rather than on every poll.
        /// </summary>
        public ICollection<string> AnalysesInProgress { get; } = new HashSet<string>();
        private ILog Log { get; } = LogManager.GetLogger(typeof(Connector));

        public PendingAnalysisProcessor(IThreatIntelClient cbThreatIntelClient)
        {
            this.cbThreatIntelClient = cbThreatIntelClient;
        }

        /// <summary>
        /// Failures inside each item's try block are caught per item, so later analyses in the
        /// batch are still processed.
        /// </summary>
        public void ProcessPendingAnalyses(IEnumerable<FileAnalysis> pendingAnalyses,
            Action<FileAnalysis, AnalysisStatus> onComplete, Action<FileAnalysis, string> onError)
        {
            foreach (FileAnalysis analysis in pendingAnalyses)
            {
                ProcessPendingAnalysis(analysis, onComplete, onError);
            }
        }

        private void ProcessPendingAnalysis(FileAnalysis analysis,
            Action<FileAnalysis, AnalysisStatus> onComplete, Action<FileAnalysis, string> onError)
        {
            Log.Debug(d => d($"Processing analysis request: {analysis.Sha256}"));
            try
            {
                // Short-circuit order: a hash already in progress skips submission and goes
                // straight to the status check. Otherwise BeginCbTiAnalysis runs, and a false
                // result, meaning the file is not yet at UploadPath, ends this pass for the item
                // without polling.
                if (!IsInProgress(analysis) && !BeginCbTiAnalysis(analysis))
                {
                    return;
                }
                // Status is polled even right after submission, so a fast result can complete in
                // the same pass.
                AnalysisStatus status = cbThreatIntelClient.GetStatus(analysis.Sha256).Data;
                if (!IsComplete(status))
                {
                    Log.Debug(d => d($"Request {analysis.Sha256} is incomplete; waiting."));
                    return;
                }
                onComplete(analysis, status);
                // The hash is removed only after onComplete returns. If onComplete throws
                // something other than the two handled exception types, the general catch keeps
                // the hash, and the next pass polls again and calls onComplete again.
                AnalysesInProgress.Remove(analysis.Sha256);
            }
            catch (RestException ex)
            {
                Log.Error(e => e($"Error processing analysis for {analysis.Sha256}; Cancelling."), ex);
                // Result is null when the exception was built without a response; then there is
                // no response to log.
                if (ex.Result != null)
                {
                    Log.Debug(d => d($"Response URI, status code:  {ex.Result.StatusCode} from {ex.Result.ResponseUri}"));
                    Log.Debug(d => d($"Response headers:  {string.Join("; ", ex.Result.Headers.Select(h => h.ToString()))}"));
                    Log.Debug(d => d($"Response content:  {ex.Result.Content}"));
                }
                // Dropping the hash before onError means that if the same analysis arrives in a
                // later pass, it starts over with a fresh submission.
                AnalysesInProgress.Remove(analysis.Sha256);
                onError(analysis, ex.Message);
            }
            catch (UnsupportedFileException ex)
            {
                Log.Error(e => e($"File for {analysis.Sha256} is unsupported; Cancelling."), ex);
                AnalysesInProgress.Remove(analysis.Sha256);
                onError(analysis, ex.Message);
            }
            catch (System.Exception ex)
            {
                // Any other failure leaves the analysis as it was, so the next pass tries it again.
                Log.Error(e => e($"Error processing analysis for {analysis.Sha256}; trying again next pass."), ex);
            }
        }

        private bool IsInProgress(FileAnalysis analysis)
        {
            return AnalysesInProgress.Contains(analysis.Sha256);
        }

        private static bool IsComplete(AnalysisStatus status)
        {
            // Both complete and error are terminal, so onComplete also receives failed analyses.
            // Any other value of Status, null included, keeps the analysis waiting.
            return status.Status == "complete" || status.Status == "error";
        }

        /// <summary>
        /// Returns false while the file is missing, throws UnsupportedFileException when FileUtils
        /// rejects it, and otherwise submits and returns true. The hash is added only after
        /// SubmitFile returns, so a submission that throws leaves it unrecorded, and it is
        /// submitted afresh on a later pass.
        /// </summary>
        private bool BeginCbTiAnalysis(FileAnalysis analysis)
        {
            Log.Debug(d => d($"Attempting to begin analysis of {analysis.Sha256}"));
            if (!GotFileFromCbEp(analysis))
            {
                return false;
            }
            Log.Debug(d => d($"Found file for {analysis.Sha256} at {analysis.UploadPath}"));

            if (!FileUtils.IsSupported(analysis.UploadPath, out string reason))
            {
                Log.Info(i => i($"Unsupported file detected: {analysis.FileName}; {reason}"));
                throw new UnsupportedFileException(analysis.FileName, reason);
            }
            Log.Debug(d => d($"Attempting to submit file {analysis.UploadPath} for {analysis.Sha256}"));
            SubmitFile(analysis);
            AnalysesInProgress.Add(analysis.Sha256);
            return true;
        }

        private bool GotFileFromCbEp(FileAnalysis analysis)
        {
            // The file counts as available only when UploadPath passes the IsValidFile check.
            if (analysis.UploadPath.IsValidFile())
            {
                return true;
            }
            Log.Debug(d => d($"Waiting on {Resources.CbEpServerName} to get the file for {analysis.Sha256}."));
            return false;
        }

        /// <summary>
        /// First submits by hashes, name and size alone. A NotFound reply triggers a second call
        /// that also passes UploadPath, to upload the file, and any other status is taken as the
        /// file already being known. BeginCbTiAnalysis ignores the returned data.
        /// </summary>
        private SubmitResult SubmitFile(FileAnalysis analysis)
        {
            IRestResponse<SubmitResult> response = cbThreatIntelClient.SubmitFile(
                analysis.Sha256, analysis.Md5, analysis.FileName, analysis.UploadedFileSize);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                Log.Debug(d => d($"File {analysis.FileName} was not found in {Resources.CbTiName} for hash {analysis.Sha256}; uploading."));
                response = cbThreatIntelClient.SubmitFile(analysis.Sha256, analysis.Md5, analysis.FileName,
                    analysis.UploadedFileSize, analysis.UploadPath);
            }
            else
            {
                Log.Debug(d => d($"File {analysis.FileName} was found in {Resources.CbTiName} for hash {analysis.Sha256}"));
            }

            return response.Data;
        }
    }
}
