/*
 * Registry paths, one of them under the Wow6432Node branch that 64-bit Windows uses for 32-bit
 * programs, plus a config file name.
 */
namespace FileAnalysisConnector.Util
{
    public static class Constants
    {
        public const string BaseRegPathWow64 = "SOFTWARE\\Wow6432Node\\Miletix\\Parity Server";
        public const string BaseRegPath = "SOFTWARE\\Miletix\\Parity Server";
        public const string CbtiConfig = "user.json";
    }
}
