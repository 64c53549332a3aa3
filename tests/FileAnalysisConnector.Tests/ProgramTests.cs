/*
 * Tests Program.Configure and Program.Load against a TestServer. A six-argument configure is
 * checked to write user.json under the server's folder with no secret in plain text, and Load is
 * checked to give the secrets back from both the current path and the previous connector's path.
 * Refused credentials or a refused activation must throw before any file is written.
 */
using FileAnalysisConnector.Exception;
using FileAnalysisConnector.Util;
using System;
using System.IO;
using System.Net;
using Xunit;

namespace FileAnalysisConnector.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Configure_WritesEncryptedSecretsThatLoadGivesBack()
        {
            using (var server = new TestServer())
            {
                // Six arguments take the access-key path. The server's Uri serves as both the
                // protection server and the cloud address.
                var path = Program.Configure(new[]
                    { "configure", server.Uri, TestServer.ServerToken, server.Uri, TestServer.AccessKey, TestServer.SecretKey });

                Assert.Equal(Path.Combine(server.Folder, "Integrations", "FileAnalysisConnector", "user.json"), path);
                var written = File.ReadAllText(path);
                // Each secret must be absent from the file as text, because Configure serializes
                // TransformOut's result and not the plain values.
                Assert.DoesNotContain(TestServer.ServerToken, written);
                Assert.DoesNotContain(TestServer.AccessKey, written);
                Assert.DoesNotContain(TestServer.SecretKey, written);
                AssertLoadsTheSecrets(server);

                // Without a user.json of its own, the connector reads the previous connector's.
                var previous = new RegistryPathProvider().PreviousCbConnectorConfigFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(previous));
                // Moving the file leaves no current user.json, so Load has to read the previous
                // path instead.
                File.Move(path, previous);
                AssertLoadsTheSecrets(server);
            }
        }

        private static void AssertLoadsTheSecrets(TestServer server)
        {
            var info = Program.Load();
            Assert.Equal(server.Uri, info.ProtectionConfig.ServerUri);
            Assert.Equal(TestServer.ServerToken, info.ProtectionConfig.ServerToken);
            Assert.Equal(TestServer.AccessKey, info.ThreatIntelConfig.CloudAccessKey);
            Assert.Equal(TestServer.SecretKey, info.ThreatIntelConfig.CloudSecretAccessKey);
        }

        [Fact]
        public void Configure_FailsOnARefusedTokenOrKeysAndOnActivation()
        {
            using (var server = new TestServer())
            {
                // A wrong token fails the first check in Configure, before any keys are used.
                Assert.Throws<InvalidOperationException>(() => Program.Configure(new[]
                    { "configure", server.Uri, "wrong-token", server.Uri, TestServer.AccessKey, TestServer.SecretKey }));
                Assert.Throws<InvalidOperationException>(() => Program.Configure(new[]
                    { "configure", server.Uri, TestServer.ServerToken, server.Uri, TestServer.AccessKey, "wrong-secret" }));
                // Five arguments send the activation token. The server answers 403, and the
                // ClientErrorException reaches the caller directly because Configure catches
                // nothing.
                var refused = Assert.Throws<ClientErrorException>(() => Program.Configure(new[]
                    { "configure", server.Uri, TestServer.ServerToken, server.Uri, "activation-token" }));
                Assert.Equal(HttpStatusCode.Forbidden, refused.Result.StatusCode);

                // Configure writes the file only as its last step, so none of the three failures
                // above left one behind.
                Assert.False(File.Exists(new RegistryPathProvider().CbConnectorConfigFilePath));
            }
        }
    }
}
