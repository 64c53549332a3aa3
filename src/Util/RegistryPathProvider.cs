/*
 * Finds the server install folder from the registry and builds connector and config paths under
 * it. CbBasePath tries four keys through the 64-bit registry view and records in isWowRedirect
 * whether a Wow6432Node key answered, which BaseRegPath then reports. Every path property re-reads
 * the registry through CbBasePath.
 */
using FileAnalysisConnector.Exception;
using FileAnalysisConnector.Util;
using Microsoft.Win32;
using System.IO;

namespace FileAnalysisConnector.Util
{
    public class RegistryPathProvider : IPathProvider
    {
        private bool isWowRedirect;

        /// <summary>
        /// Reads CbBasePath only to set isWowRedirect, so BaseRegPath is right on a fresh instance,
        /// as RegistrySaltProvider uses it.
        /// </summary>
        public RegistryPathProvider()
        {
            var basePath = CbBasePath;
        }

        /// <summary>
        /// Order: versioned then unversioned Wow6432Node key, then versioned then unversioned
        /// regular key. The parent of InstallPath is returned, so "D:\App\Server" gives "D:\App".
        /// </summary>
        public string CbBasePath
        {
            get
            {
                string installPath;
                using (var environmentKey
                    = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var wow64Key = environmentKey.OpenSubKey(@"SOFTWARE\Wow6432Node\Bit9\Parity Server\7.0"))
                    {
                        using (var regularKey = environmentKey.OpenSubKey(@"SOFTWARE\Bit9\Parity Server\7.0"))
                        {
                            using (var deprecatedWow64Key =
                                environmentKey.OpenSubKey(@"SOFTWARE\Wow6432Node\Bit9\Parity Server"))
                            {
                                using (var deprecatedRegularKey =
                                    environmentKey.OpenSubKey(@"SOFTWARE\Bit9\Parity Server"))
                                {
                                    isWowRedirect = true;
                                    installPath = wow64Key?.GetValue("InstallPath", null)?.ToString();
                                    if (installPath != null)
                                    {
                                        return Path.GetDirectoryName(installPath);
                                    }

                                    installPath = deprecatedWow64Key?.GetValue("InstallPath", null)?.ToString();
                                    if (installPath != null)
                                    {
                                        return Path.GetDirectoryName(installPath);
                                    }

                                    // Reset before the regular keys, so the flag also ends false
                                    // when no key has InstallPath.
                                    isWowRedirect = false;
                                    installPath = regularKey?.GetValue("InstallPath", null)?.ToString();
                                    if (installPath != null)
                                    {
                                        return Path.GetDirectoryName(installPath);
                                    }

                                    installPath = deprecatedRegularKey?.GetValue("InstallPath", null)?.ToString();
                                    // With no value found, GetDirectoryName(null) returns null,
                                    // and the Path.Combine calls below then throw
                                    // ArgumentNullException.
                                    return Path.GetDirectoryName(installPath);
                                }
                            }
                        }
                    }
                }
            }
        }

        public string CbConnectorPath => Path.Combine(CbBasePath, "Integrations", Resources.ConnectorFolderName);

        public string CbConnectorConfigFilePath => Path.Combine(CbConnectorPath, Constants.CbtiConfig);

        /// <summary>
        /// Correct only after CbBasePath has run on this instance, which the constructor ensures.
        /// </summary>
        public string BaseRegPath =>
            isWowRedirect ? @"SOFTWARE\Wow6432Node\Bit9\Parity Server" : @"SOFTWARE\Bit9\Parity Server";

        public string PreviousCbConnectorPath => Path.Combine(CbBasePath, "Integrations",
            Resources.PreviousConnectorFolderName);

        public string PreviousCbConnectorConfigFilePath => Path.Combine(PreviousCbConnectorPath,
            Constants.CbtiConfig);
    }
}
