/*
 * Data shapes exchanged as JSON with the protection server. They cover pending analyses read and
 * updated through the client, and the notification that the report parser fills and
 * CreateNotification posts. They also cover the file and registry entries inside that
 * notification, and connector registrations.
 */
using System;
using System.Collections.Generic;

namespace FileAnalysisConnector.Rest.CbEP
{
    public class FileAnalysis
    {
        public string AnalysisError { get; set; }
        public AnalysisResultEnum? AnalysisResult { get; set; }
        public AnalysisStatusEnum? AnalysisStatus { get; set; }
        public string AnalysisTarget { get; set; }
        public int ConnectorId { get; set; }
        public string CreatedBy { get; set; }
        public int? CreatedByUserId { get; set; }
        public DateTime? DateCreated { get; set; }
        public DateTime? DateModified { get; set; }
        public int? FileCatalogId { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }

        /// <summary>
        /// Used as the URL id when the analysis is updated, so it must match the server's record.
        /// </summary>
        public long Id { get; set; }
        public string Md5 { get; set; }
        public string PathName { get; set; }
        public long? Priority { get; set; }
        public string Sha1 { get; set; }
        public string Sha256 { get; set; }
        public bool Uploaded { get; set; }
        public long? UploadedFileSize { get; set; }
        public string UploadPath { get; set; }
    }

    public class Notification : INotification
    {
        /// <summary>
        /// Backing fields let the setters below limit length on every assignment, including the
        /// joined strings the report parser writes.
        /// </summary>
        private string targetOs;
        private string anomaly;
        private string malwareName;

        public string TargetOs {
            get => targetOs;
            // Passed to the Truncate helper with a limit of 255; Anomaly and MalwareName use 2047.
            set => targetOs = FileAnalysisConnector.Util.Extensions.Truncate(value, 255);
        }
        public string Anomaly {
            get => anomaly;
            set => anomaly = FileAnalysisConnector.Util.Extensions.Truncate(value, 2047);
        } 
        public string MalwareName {
            get => malwareName;
            set => malwareName = FileAnalysisConnector.Util.Extensions.Truncate(value, 2047);
        }
        /// <summary>
        /// The report parser appends to this list when it is set and assigns a new one when it is
        /// null; RegKeys works the same way.
        /// </summary>
        public List<FileMetadata> Files { get; set; }
        public string Product { get; set; }
        public long FileAnalysisId { get; set; }
        public List<RegKeyMetadata> RegKeys { get; set; }
        public AnalysisResultEnum? AnalysisResult { get; set; }
        public string Severity { get; set; }
        public string Type { get; set; }
        public string ExternalUrl { get; set; }
    }

    public class FileMetadata
    {
        public string Operation { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string Md5 { get; set; }
        public string ProcessPath { get; set; }
        public string ProcessName { get; set; }
    }

    public class RegKeyMetadata
    {
        public string Operation { get; set; }
        public string ProcessMd5 { get; set; }
        public string ProcessPath { get; set; }
        public string ProcessName { get; set; }
        public string RegKey { get; set; }
        public string RegName { get; set; }
        public string RegValue { get; set; }
    }

    public class ConnectorInfo
    {
        /// <summary>
        /// Return a copy of the object, which does a basic field-wise copy.
        /// </summary>
        public ConnectorInfo Copy()
        {
            // MemberwiseClone copies fields shallowly, so the copy shares the original's
            // AnalysisTargets list; changing that list through either object changes both.
            return (ConnectorInfo)this.MemberwiseClone();
        }

        public string Name { get; set; }
        public string AnalysisName { get; set; }
        public string ConnectorVersion { get; set; }
        public bool CanAnalyze { get; set; }
        public bool AnalysisEnabled { get; set; }
        /// <summary>
        /// Becomes the connector/{id} segment in DeleteConnector.
        /// </summary>
        public int Id { get; set; }
        public List<string> AnalysisTargets { get; set; }
        public bool Enabled { get; set; }
        public bool IsInternal { get; set; }
    }
}
