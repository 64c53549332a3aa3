/*
 * Fills an existing notification from the sandbox part of an analysis report. The AV pass sets the
 * malware name, and the TE pass then merges each sandbox run's OS names, residue paths, file
 * events and registry events into the same notification. The TE pass keeps whatever TargetOs,
 * Anomaly, Files and RegKeys the notification already held and appends to them. A report without
 * checkpoint data leaves the notification untouched.
 */
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Rest.TIC;
using FileAnalysisConnector.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace FileAnalysisConnector.ReportParser
{
    public class CheckpointResultParser : IReportParser
    {
        /// <summary>
        /// Process the TIC report and convert the Notification into a more
        /// specific report.
        /// </summary>
        /// <param name="notif"></param>
        /// <param name="reportResult"></param>
        public void ProcessReport(INotification notif, Result reportResult)
        {
            var reportData = reportResult?.Checkpoint?.Data;
            if (reportData == null) return; // no data to process

            ProcessAvBlock(notif, reportData);
            ProcessTeBlocks(notif, reportData);
        }

        private static void ProcessTeBlocks(INotification notif, IEnumerable<Block> reportData)
        {
            var fileMetadataList = new List<FileMetadata>();
            var regKeyMetadataList = new List<RegKeyMetadata>();
            // Seeded with the current values so the joined results below extend, rather than
            // replace, what the notification already held; null seeds are dropped at the join.
            var allTargetOsInfo = new List<string> { notif.TargetOs };
            var anomalies = new List<string> { notif.Anomaly };

            // Flattens every block's Te dictionary into its values; blocks without Te are skipped
            // and the dictionary keys are not used.
            foreach (var teBlock in from block in reportData where block.Te != null from te in block.Te.Values select te)
            {
                // A missing Activities or Command list is treated as empty.
                foreach (var activity in teBlock.Activities?.Command ?? new List<CommandBlock>())
                {
                    ProcessTeActivity(fileMetadataList, regKeyMetadataList, activity);
                }

                anomalies.SafeAddRange(teBlock.Residues?.ResiduesEvent?.Residue?.Select(r => r.ResiduePath));
                allTargetOsInfo.Add(teBlock.System?.OsName); 
            }

            // Blank and null entries are dropped before joining: an existing "Win7" plus run OS
            // names "Win10" and null give "Win7, Win10", and the setter then applies its length
            // limit.
            notif.TargetOs = string.Join(", ", allTargetOsInfo.Where(s => !string.IsNullOrWhiteSpace(s)));
            notif.Anomaly = string.Join(", ", anomalies.Where(s => !string.IsNullOrWhiteSpace(s)));
            // Appending must come before the ?? assignment. If Files started null and the order
            // were reversed, fileMetadataList would be assigned and then appended to itself,
            // doubling every entry.
            notif.Files?.AddRange(fileMetadataList);
            notif.Files = notif.Files ?? fileMetadataList;
            notif.RegKeys?.AddRange(regKeyMetadataList);
            notif.RegKeys = notif.RegKeys ?? regKeyMetadataList;

        }

        /// <summary>
        /// Maps one sandbox command to metadata by its CommandName; commands with no name or
        /// another name add nothing.
        /// </summary>
        private static void ProcessTeActivity(ICollection<FileMetadata> files, ICollection<RegKeyMetadata> regKeys, CommandBlock activity)
        {
            if (activity?.CommandName == null) return;

            // Null paths become empty strings so the Path calls below get a non-null argument.
            string src = activity.Src ?? "";
            string dst = activity.Dst ?? "";

            switch (activity.CommandName)
            {
                case "FileSystemEvent":
                    // Src is the acting process and Dst the touched file. On Windows, Src
                    // C:\Windows\cmd.exe gives ProcessPath C:\Windows and ProcessName cmd.exe.
                    // GetDirectoryName returns null for a root such as C:\, hence the fallback;
                    // Md5 is left null.
                    files.Add(new FileMetadata {
                        Operation = activity.Action,
                        ProcessPath = Path.GetDirectoryName(src) ?? "",
                        ProcessName = Path.GetFileName(src),
                        FilePath = Path.GetDirectoryName(dst) ?? "",
                        FileName = Path.GetFileName(dst) })
                        ;break;

                case "ProcessEvent":
                    files.Add(new FileMetadata {
                        Operation = activity.Action,
                        ProcessPath = Path.GetDirectoryName(src) ?? "",
                        ProcessName = Path.GetFileName(src),
                        FilePath = Path.GetDirectoryName(dst) ?? "",
                        FileName = Path.GetFileName(dst) })
                        ;break;

                case "RegistryEvent":
                    // Keeps the whole destination as RegKey without splitting it, turns a missing
                    // Action into an empty string, and fills the fields the command lacks with
                    // empty strings.
                    regKeys.Add(new RegKeyMetadata {
                        Operation = activity.Action ?? "", 
                        RegKey = dst, 
                        ProcessPath = Path.GetDirectoryName(src) ?? "", 
                        ProcessName = Path.GetFileName(src),
                        RegName = "", RegValue = "", ProcessMd5 = "" });
                    break;
            }
        }
        private static void ProcessAvBlock(INotification notif, IEnumerable<Block> reportData)
        {
            // SingleOrDefault returns null when no block has AV data and throws
            // InvalidOperationException when more than one does.
            var avBlock = reportData.SingleOrDefault(block => block.Av != null);
            if(avBlock == null) return; // an invalid state, but apparently not an error.
            notif.MalwareName = avBlock.Av.SignatureName;
        }
    }
}
