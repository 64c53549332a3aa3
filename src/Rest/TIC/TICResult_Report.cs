using System;
using System.Collections.Generic;

namespace FileAnalysisConnector.Rest.TIC
{
    /// <summary>
    /// Full analysis report for one hash. Any part may be null when the server omits it, and the
    /// parser below checks for that.
    /// </summary>
    public class Report
    {
        /// <summary>
        /// The analysis status, on the same level as the Result information.
        /// </summary>
        public AnalysisStatus Status { get; set; }
        public string ReportUrl { get; set; }
        public Result Results { get; set; }
        /// <summary>
        /// Null until the analysis has completed.
        /// </summary>
        public DateTime? Completed { get; set; }
        public DateTime Requested { get; set; }
    }

    /// <summary>
    /// One section for each kind of analysis: detonation (Checkpoint), file metadata and strings.
    /// </summary>
    public class Result
    {
        public Checkpoint Checkpoint { get; set; }
        public Metadata Metadata { get; set; }
        public StringsAnalysis StringsAnalysis { get; set; }
    }

    public class StringsAnalysis
    {
        public DateTime? Completed { get; set; }
        public List<StringsAnalysisData> Data { get; set; }
        public DateTime Requested { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>
    /// Container for the strings analysis data, keyed as "Generic".
    /// </summary>
    public class StringsAnalysisData
    {
        public GenericStringsAnalysisData Generic { get; set; }
    }

    /// <summary>
    /// The strings found in the file together with the IOCs (Indicators of Compromise)
    /// extracted from them.
    /// </summary>
    public class GenericStringsAnalysisData
    {
        /// <summary>
        /// Strings are kept as found; the extracted indicators are in Iocs.
        /// </summary>
        public List<string> AsciiStrings { get; set; }
        public IndicatorsOfCompromise Iocs { get; set; }
        public List<string> UnicodeStrings { get; set; }
    }

    /// <summary>
    /// Each list is null when the server sends none of that kind.
    /// </summary>
    public class IndicatorsOfCompromise
    {
        public List<string> Domains { get; set; }
        public List<string> Hostnames { get; set; }
        public List<string> IpV4 { get; set; }
        public List<string> Md5 { get; set; }
    }

    /// <summary>
    /// This stores all the file metadata associated with
    /// this TIC analysis report.
    /// </summary> 
    public class Metadata
    {
        public string Magic { get; set; }
        public string Md5 { get; set; }
        public string Mime { get; set; }
        public string Name { get; set; }
        public string Sha1 { get; set; }
        public string Sha256 { get; set; }
        /// <summary>
        /// Size in bytes.
        /// </summary>
        public long Size { get; set; }
    }

    /// <summary>
    /// The "Detonation Report" if you will. Includes all the AV and TE data 
    /// for the detonation phase.
    /// </summary>
    public class Checkpoint
    {
        /// <summary>
        /// Null while detonation is still running.
        /// </summary>
        public DateTime? Completed { get; set; }
        /// <summary>
        /// Individually analyzed SandBox. This list will contain a single entry
        /// for each sandbox configuration that was available to detonate the file.
        /// In almost all cases Sandbox and OS Pairs are directly related.
        /// </summary>
        public List<Block> Data { get; set; }
        /// <summary>
        /// Requested has no null value, unlike Completed, so it is expected on every report.
        /// </summary>
        public DateTime Requested { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>
    /// A single sandbox report and configurations. In almost all cases this
    /// would be considered a "sandbox". This will typically contain a single
    /// OS host, a single anti-virus solution, and a single TIC detonation engine.
    /// 
    /// These are in dictionaries as they need to be passed around in different
    /// formats depending on the caller. In some instances they need to be keyed
    /// to the sandbox name, in other they only need the value.
    /// </summary>
    public class Block
    {
        public AvBlock Av { get; set; }
        /// <summary>
        /// Keyed by the engine name. The parser reads only the values, so keys are informational
        /// there.
        /// </summary>
        public Dictionary<string, TeBlock> Te { get; set; }
    }


    /// <summary>
    /// The different components making
    /// up a single sandbox/TIC run.
    /// </summary>
    public class TeBlock
    {
        /// <summary>
        /// Null when no activity was recorded; the parser treats it as an empty command list.
        /// </summary>
        public ActivityBlock Activities { get; set; }
        public bool CpuLevelDetection { get; set; }
        public DateTime ReportDate { get; set; }
        public ResidueBlock Residues { get; set; }
        public ScreenShotNameBlock ScreenShotsNames { get; set; }
        public SystemBlock System { get; set; }
    }

    public class ScreenShotNameBlock
    {
        public string Screenshot { get; set; }
    }

    public class SystemBlock
    {
        public string OsInfo { get; set; }
        public string OsName { get; set; }
    }

    public class ResidueBlock
    {
        /// <summary>
        /// Leftover artifacts of the run; the parser turns their paths into anomaly text.
        /// </summary>
        public ResiduesEventBlock ResiduesEvent { get; set; }
    }

    public class ResiduesEventBlock
    {
        public List<ResidueEvent> Residue { get; set; }
        public string ResidueType { get; set; }
    }

    /// <summary>
    /// A given residue event with it's full path.
    /// </summary>
    public class ResidueEvent
    {
        /// <summary>
        /// Full path of the artifact, joined into Notification.Anomaly by the parser.
        /// </summary>
        public string ResiduePath { get; set; }
    }

    /// <summary>
    /// Container header class.
    /// </summary>
    public class ActivityBlock
    {
        public List<CommandBlock> Command { get; set; }
    }

    /// <summary>
    /// The class which explains what activity was taken as it relates to OS.
    /// Of use is the "Src" and "Dst" values for extrapolating file or registry
    /// data and contextual placement.
    /// </summary>
    public class CommandBlock
    {
        public string Action { get; set; }
        public string CommandName { get; set; }
        public string Dst { get; set; }
        public long Id { get; set; }
        public string Src { get; set; }
        /// <summary>
        /// Offset of the event within the run, not a wall-clock time.
        /// </summary>
        public TimeSpan Time { get; set; }
    }

    /// <summary>
    /// The class which describes how the AV running on the TIC sandbox
    /// described the results of the file.
    /// </summary>
    public class AvBlock
    {
        /// <summary>
        /// Null or empty signature names are copied through unchanged to MalwareName.
        /// </summary>
        public string SignatureName { get; set; }
    }
}
