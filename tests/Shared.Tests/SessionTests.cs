/*
 * Checks the full client's sign-in, profiles, stored settings and shutdown through its JSON-RPC UI
 * interface against a controller stub. Each test builds an EndToEnd world and starts the client.
 * Many seed or read files in its data folder. Each waits on setModel notifications for views such
 * as login, connecting and connected. WaitUntil is the shared polling helper that the other test
 * classes also use for gateway output and files.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Shared.Tests
{
    public class SessionTests
    {
        private static JObject SignIn(JsonRpcLineClient ui, string username, string password)
        {
            ui.CallWhenPending("loginCredentials", new { username, password, rememberMe = true });
            // Returns at connecting or connected, whichever model comes first, so callers need not
            // wait for the tunnels.
            return ui.WaitFor("setModel", m => (string)m["view"] == "connecting" || (string)m["view"] == "connected");
        }

        [Fact]
        public void WrongPasswordShowsTheErrorAndTheLoginIsAskedAgain()
        {
            using var world = new EndToEnd();
            using var ui = world.Start("client");
            var login = world.CreateProfile(ui);
            Assert.Equal("credentials", (string)login["login"]["loginView"]["type"]);
            Assert.Equal("Local users", (string)login["login"]["setup"]["profiles"][0]["identityProvider"]);

            ui.CallWhenPending("loginCredentials", new { username = "alice", password = "wrong", rememberMe = false });
            // The first model carrying an external error message; its view must still be login.
            var failed = ui.WaitFor("setModel", m => m["login"]?["loginView"]?["externalErrorMessage"] != null);
            Assert.Equal("login", (string)failed["view"]);
            Assert.Equal("The password is not valid.", (string)failed["login"]["loginView"]["externalErrorMessage"]);

            var connecting = SignIn(ui, "alice", "alice-password");
            Assert.Equal(new[] { "Site A", "Site B" }, connecting["connected"]["sites"].Select(s => (string)s["name"]));
            Assert.Equal("alice", (string)connecting["sessionDetails"]["username"]);
        }

        [Fact]
        public void ProfilesAreSwitchedAndRemoved()
        {
            using var world = new EndToEnd();
            using var ui = world.Start("client");
            world.CreateProfile(ui);
            // Adds a second profile from the certificate link; the wait below needs both listed
            // before their ids are read.
            ui.Call("createProfile", new[] { world.ProfileLink("certificate") });
            var two = ui.WaitFor("setModel", m => m["login"]?["setup"]?["profiles"]?.Count() == 2);
            var profiles = two["login"]["setup"]["profiles"];
            var local = (string)profiles.First(p => (string)p["identityProvider"] == "Local users")["id"];
            var certificate = (string)profiles.First(p => (string)p["identityProvider"] == "Certificate")["id"];

            // Retries while the client answers that no prompt is pending for this call.
            ui.CallWhenPending("setProfile", new[] { local });
            ui.WaitFor("setModel", m => (string)m["login"]?["setup"]?["selectedProfileId"] == local);
            ui.CallWhenPending("removeProfile", new[] { certificate });
            var one = ui.WaitFor("setModel", m => m["login"]?["setup"]?["profiles"]?.Count() == 1);
            Assert.Equal(local, (string)one["login"]["setup"]["profiles"][0]["id"]);
        }

        [Fact]
        public void ProfileLinkWithAnotherCaFingerprintIsRefused()
        {
            using var world = new EndToEnd();
            Directory.CreateDirectory(world.DataFolder);
            // A secure.json with one profile entry that cannot be read, written before the client
            // starts.
            File.WriteAllText(Path.Combine(world.DataFolder, "secure.json"), "{\"profiles\":{\"1\":\"unreadable\"}}");
            using var ui = world.Start("client");
            ui.Call("ready", new { autoLogin = false });

            // Call turns the JSON-RPC error into an InvalidOperationException, whose message is
            // checked.
            var refused = Assert.Throws<System.InvalidOperationException>(() =>
                ui.Call("createProfile", new[] { world.ProfileLink("local", new string('0', 64)) }));
            Assert.Equal("The server certificate is not trusted.", refused.Message);

            // The right link is stored beside the stored entry that cannot be read.
            ui.Call("createProfile", new[] { world.ProfileLink("local") });
            ui.Call("acceptUserApproval");
            ui.WaitFor("setModel", m => (string)m["view"] == "login");
        }

        [Fact]
        public void OlderSettingsWhoseProviderCannotBeReadAreSetUpFromTheirLink()
        {
            using var world = new EndToEnd();
            Directory.CreateDirectory(world.DataFolder);
            File.WriteAllText(Path.Combine(world.DataFolder, "settings.json"), new JObject
            {
                ["ControllerUrl"] = world.ProfileLink(null), ["SelectedProvider"] = "unreadable", ["HasUserApproval"] = true
            }.ToString());
            using var ui = world.Start("client");
            ui.Call("ready", new { autoLogin = false });

            var login = ui.WaitFor("setModel", m => (string)m["view"] == "login");
            Assert.Equal("Local users", (string)login["login"]["setup"]["profiles"][0]["identityProvider"]);
        }

        [Fact]
        public void SignedInClientConnectsItsSitesThroughTheDriverAndSignsOut()
        {
            using var world = new EndToEnd();
            world.StartGateway();
            var first = world.Start("client");
            world.CreateProfile(first);
            SignIn(first, "alice", "alice-password");
            // Stops the client and waits until its port stops listening before a second client
            // starts on the same data folder.
            first.Call("shutdown");
            WaitUntil(() => !StartTests.IsListening(first.Port));
            first.Dispose();

            // The remembered sign-in signs in again after a restart, without a login call.
            using var ui = world.Start("client");
            ui.Call("ready", new { autoLogin = true });
            var connected = ui.WaitFor("setModel", m => (string)m["view"] == "connected");
            Assert.All(connected["connected"]["sites"], site => Assert.True((bool)site["connected"]));
            // The first site carries one entitlement.
            Assert.Equal(1, (int)connected["connected"]["sites"][0]["entitlementCount"]);
            Assert.True((bool)connected["sessionDetails"]["connected"]);
            var secure = JObject.Parse(File.ReadAllText(Path.Combine(world.DataFolder, "secure.json")));
            // Exactly one client certificate is kept in secure.json.
            Assert.Single((JObject)secure["clientCertificates"]);
            world.Gateway.WaitForLine("login (");
            WaitUntil(() => world.Gateway.Output.Any(line => line.Contains("DNS servers [\"10.10.0.53\"], search domains [\"corp.example\"]")));

            ui.Call("disconnect");
            // disconnect keeps the stored credentials, so the login view offers them; logout below
            // drops them.
            ui.WaitFor("setModel", m => (string)m["view"] == "login" && (bool)m["login"]["loginView"]["useStoredCredentials"]);
            world.Gateway.WaitForLine("logout");

            SignIn(ui, "alice", "alice-password");
            ui.Call("logout");
            var signedOut = ui.WaitFor("setModel", m => (string)m["view"] == "login" && !(bool)m["login"]["loginView"]["useStoredCredentials"]);
            Assert.False((bool)signedOut["sessionDetails"]["connected"]);
            // Waits until secure.json ends with a closing brace, so a half-written file does not
            // count, and holds no credentials key.
            WaitUntil(() => File.ReadAllText(Path.Combine(world.DataFolder, "secure.json")) is var text &&
                text.EndsWith("}") && !text.Contains("\"credentials\""));
        }

        [Fact]
        public void SettingsAreKeptAndWipedAndShutdownEndsTheClient()
        {
            using var world = new EndToEnd();
            using var ui = world.Start("client");
            world.CreateProfile(ui);
            ui.Call("setAutoStart", new[] { true });
            ui.Call("setAutoSaml", new[] { true });
            var settings = ui.WaitFor("setModel", m => (bool)m["settings"]["autoSaml"])["settings"];
            Assert.True((bool)settings["autoStart"]);
            var file = Path.Combine(world.DataFolder, "settings.json");
            // The setting is saved in settings.json under AutoSaml.
            Assert.True((bool)JObject.Parse(File.ReadAllText(file))["AutoSaml"]);

            ui.Call("wipeData");
            // wipeData must remove both settings.json and secure.json.
            WaitUntil(() => !File.Exists(file) && !File.Exists(Path.Combine(world.DataFolder, "secure.json")));
            ui.Call("shutdown");
            WaitUntil(() => !StartTests.IsListening(ui.Port));
        }

        public static void WaitUntil(System.Func<bool> condition, int seconds = 30)
        {
            var deadline = System.DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before the clock, so one already true returns without
            // sleeping. The first false check after the deadline fails the test through an xUnit
            // assertion.
            while (!condition())
            {
                Assert.True(System.DateTime.UtcNow < deadline, "condition not reached");
                System.Threading.Thread.Sleep(100);
            }
        }
    }
}
