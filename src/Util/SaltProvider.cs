/*
 * Process-wide salt source, registry-backed by default and replaceable via setter.
 */
namespace FileAnalysisConnector.Util
{
    public static class SaltProvider
    {
        public static ISaltProvider Instance { get; set; } = new RegistrySaltProvider();
    }
}
