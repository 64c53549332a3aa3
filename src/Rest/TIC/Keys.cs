/*
 * Key pair returned by activation and then sent as authentication headers.
 */
namespace FileAnalysisConnector.Rest.TIC
{
    public class Keys
    {
        public string AccessKey { get; set; }
        public string SecretAccessKey { get; set; }
    }
}
