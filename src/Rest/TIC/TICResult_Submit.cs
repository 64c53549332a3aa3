/*
 * Response of a file submission, listing the detonations it started.
 */
using System;
using System.Collections.Generic;
namespace FileAnalysisConnector.Rest.TIC
{
    public class SubmitResult
    {
        public string Status { get; set; }
        public List<DetonationMetadata> Detonations { get; set; }
    }

    public class DetonationMetadata
    {
        public string Id { get; set; }
        public long TimestampStart
        {
            // Write-only: deserializing the Unix timestamp stores only its FromUnixTime conversion
            // in TimestampStartDateTime.
            set => TimestampStartDateTime = Util.Extensions.FromUnixTime(value);
        }
        public DateTime TimestampStartDateTime { get; set; }
    }
}
