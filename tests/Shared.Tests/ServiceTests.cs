/*
 * Drives the service mode through its configurator JSON-RPC interface and reads each config entry
 * back by type. Config fetches the whole list on every use and picks one entry, throwing if none
 * matches. WaitForStatus polls the status call for up to 60 seconds. The tests check three things.
 * Accepted configuration leads to sign-in. Wrong or incomplete input is refused with its reasons.
 * A certificate file lands in the current user's store without disturbing what is already there.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Shared.Tests
{
    public class ServiceTests
    {
        private static JToken Config(JsonRpcLineClient configurator, string type)
        {
            return configurator.Call("getConfig")["configs"].First(c => (string)c["type"] == type);
        }

        private static void WaitForStatus(JsonRpcLineClient configurator, string status)
        {
            SessionTests.WaitUntil(() => (string)configurator.Call("status")["status"] == status, 60);
        }

        [Fact]
        public void ConfiguredServiceSignsInWithStoredCredentialsAndForgetsItsConfig()
        {
            using var world = new EndToEnd();
            world.StartGateway();
            using var configurator = world.Start("service");

            var answer = configurator.Call("configure", new
            {
                controllerurl = world.ProfileLink("local"), username = "bob", password = "wrong"
            });
            Assert.True((bool)answer["success"]);
            // configure succeeds even with the wrong password; the failure only shows later in the
            // status errors, polled for up to 60 seconds.
            SessionTests.WaitUntil(() => configurator.Call("status")["errors"]?.ToString().Contains("The password is not valid.") == true, 60);

            // New credentials alone keep the configured profile link.
            answer = configurator.Call("configure", new { username = "bob", password = "bob-password" });
            Assert.True((bool)answer["success"]);
            WaitForStatus(configurator, "Connected");
            Assert.Equal("127.0.0.1", (string)Config(configurator, "controllerurl")["value"]);
            Assert.Equal("local", (string)Config(configurator, "identityprovider")["value"]);
            Assert.Contains("'bob'", (string)Config(configurator, "credentials")["response"]);

            Assert.True((bool)configurator.Call("logout")["success"]);
            world.Gateway.WaitForLine("logout: sites down");
            // Logout leaves the credentials configured; only removeConfig below clears them.
            Assert.True((bool)Config(configurator, "credentials")["configured"]);

            Assert.True((bool)configurator.Call("reload")["success"]);
            Assert.True((bool)configurator.Call("removeConfig")["success"]);
            Assert.False((bool)Config(configurator, "controllerurl")["configured"]);
            Assert.False((bool)Config(configurator, "credentials")["configured"]);
        }

        [Fact]
        public void WrongOrIncompleteConfigurationIsRefused()
        {
            using var world = new EndToEnd();
            using var configurator = world.Start("service");

            // A username without a password and a certificate path that does not exist: each
            // problem gets its own result, and no controller URL is set.
            var answer = configurator.Call("configure", new { username = "bob", authenticationCertificateName = "/no/such.p12" });
            Assert.False((bool)answer["success"]);
            Assert.Contains(answer["results"], r => ((string)r["response"]).Contains("Both username and password"));
            Assert.Contains(answer["results"], r => ((string)r["response"]).Contains("Could not locate certificate"));
            Assert.Equal("Controller URL is not configured", (string)Config(configurator, "controllerurl")["response"]);
        }

        [Fact]
        public void CertificateFileIsStoredAndReportedBack()
        {
            using var world = new EndToEnd();
            // An unrelated certificate put in the store first, to check that storing the new one
            // leaves it there exactly once.
            using var other = new SignInTests.StoredCertificate("CN=other-" + Guid.NewGuid().ToString("N"));
            using var configurator = world.Start("service");
            var name = "service-" + Guid.NewGuid().ToString("N");
            var certificate = new TestCertificates().Issue(name, true);
            var file = Path.Combine(world.ControllerState, "service.p12");
            // Exported as PFX under password "secret", the same password passed to configure.
            File.WriteAllBytes(file, certificate.Export(X509ContentType.Pfx, "secret"));

            try
            {
                var answer = configurator.Call("configure", new
                {
                    authenticationCertificateName = file, authenticationCertificatePassword = "secret"
                });

                Assert.True((bool)answer["success"]);
                var stored = Config(configurator, "authenticationcertificatepath");
                Assert.True((bool)stored["configured"]);
                // The stored value is the certificate's name, not the file path.
                Assert.Equal(name, (string)stored["value"]);
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, other.Certificate.Thumbprint, false));
            }
            finally
            {
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                // Takes the issued certificate out of the current user's store even when an
                // assertion failed.
                store.Remove(certificate);
            }
        }
    }
}
