using Common.Logging;
using Common.Logging.Simple;
using FileAnalysisConnector.Rest;
using FileAnalysisConnector.Rest.CbEP;
using FileAnalysisConnector.Rest.TIC;
using FileAnalysisConnector.Util;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;

namespace FileAnalysisConnector
{
    /// <summary>
    /// The start. "configure" checks the credentials and writes user.json with its secrets
    /// encrypted; with no arguments the connector is loaded from user.json, registered and then
    /// polled on a timer until the process is killed.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "Usage: FileAnalysisConnector.exe configure <serverUri> <serverToken> <cloudUri> (<activationToken> | <accessKey> <secretKey>)";

        public static int Main(string[] args)
        {
            LogManager.Adapter = new ConsoleOutLoggerFactoryAdapter();
            try
            {
                if (args.Length > 0 && args[0] == "configure")
                {
                    Console.WriteLine($"Configuration written to {Configure(args)}");
                    return 0;
                }

                var connector = new Connector(Load());
                using (new Timer(connector.RunOneIteration, null, TimeSpan.Zero,
                    TimeSpan.FromSeconds(Connector.PollingIntervalSeconds)))
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            catch (System.Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Checks both sets of credentials, then writes them encrypted to the connector's
        /// user.json and returns its path. Five arguments carry an activation token, six the keys.
        /// </summary>
        public static string Configure(string[] args)
        {
            if (args.Length != 5 && args.Length != 6)
                throw new ArgumentException(Usage);

            var info = new UserInfo
            {
                ProtectionConfig = new ProtectionConfig { ServerUri = args[1], ServerToken = args[2] },
                ThreatIntelConfig = new ThreatIntelConfig { CloudUri = args[3] }
            };
            var clientFactory = new RestClientFactory();
            if (!clientFactory.GetProtectionClient(info).AreCredentialsValid())
                throw new InvalidOperationException($"The {Resources.CbEpServerName} refused the server token.");

            var threatIntelClient = clientFactory.GetThreatIntelClient(info);
            var keys = args.Length == 5
                ? threatIntelClient.ActivateForKeys(args[4])
                : new Keys { AccessKey = args[4], SecretAccessKey = args[5] };
            info.ThreatIntelConfig.CloudAccessKey = keys.AccessKey;
            info.ThreatIntelConfig.CloudSecretAccessKey = keys.SecretAccessKey;
            if (!threatIntelClient.AreCredentialsValid())
                throw new InvalidOperationException($"The {Resources.CbTiName} refused the access keys.");

            var path = new RegistryPathProvider().CbConnectorConfigFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(info.TransformOut(), Formatting.Indented));
            return path;
        }

        /// <summary>
        /// Reads user.json, from the previous connector folder when the current one has none, and
        /// decrypts its secrets.
        /// </summary>
        public static UserInfo Load()
        {
            var paths = new RegistryPathProvider();
            var path = File.Exists(paths.CbConnectorConfigFilePath)
                ? paths.CbConnectorConfigFilePath
                : paths.PreviousCbConnectorConfigFilePath;
            return JsonConvert.DeserializeObject<UserInfo>(File.ReadAllText(path)).TransformIn();
        }
    }
}
