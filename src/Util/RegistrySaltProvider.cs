/*
 * Returns the salt stored as a string value under the server's Connector registry key, creating
 * and storing a new GUID there when none is present.
 */
using Microsoft.Win32;
using System;

namespace FileAnalysisConnector.Util
{
    public class RegistrySaltProvider: ISaltProvider
    {
        /// <summary>
        /// Building a RegistryPathProvider here reads the registry once, when this provider is
        /// constructed.
        /// </summary>
        private readonly string saltLocation = new RegistryPathProvider().BaseRegPath + @"\Connector";
        private const string SaltName = "Morton";

        public string GetSalt()
        {
            using (var environmentKey
                = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using(var mainLocation = environmentKey.OpenSubKey(saltLocation))
                {
                    var salt = (string)mainLocation?.GetValue(SaltName, "");
                    if (!String.IsNullOrWhiteSpace(salt))
                    {
                        return salt;
                    }
                }

                // Opens the key or creates it, and overwrites any blank value; writing under
                // LocalMachine needs write access, or this throws.
                using (var newLocation = environmentKey.CreateSubKey(saltLocation))
                {
                    var salt = Guid.NewGuid().ToString();
                    newLocation.SetValue(SaltName, salt, RegistryValueKind.String);
                    return salt;
                }
            }
        }
    }
}
