/*
 * Contract for working through a batch of pending file analyses, reporting each finished one with
 * its status to onComplete and each cancelled one with a message to onError.
 */
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Rest.TIC;
using System;
using System.Collections.Generic;

namespace FileAnalysisConnector.AnalysisProcessor
{
    public interface IPendingAnalysisProcessor
    {
        void ProcessPendingAnalyses(IEnumerable<FileAnalysis> pendingAnalyses,
            Action<FileAnalysis, AnalysisStatus> onComplete, Action<FileAnalysis, string> onError);
    }
}
