using System.Linq;
using Xunit;

namespace Shared.Tests
{
    public class SessionTests
    {
        [Fact]
        public void WrongPasswordShowsTheErrorAndTheLoginIsAskedAgain()
        {
            using var world = new EndToEnd();
            using var ui = world.Start("client", "--driver-port", StartTests.FreePort().ToString());
            var login = world.CreateProfile(ui);
            Assert.Equal("credentials", (string)login["login"]["loginView"]["type"]);
            Assert.Equal("Local users", (string)login["login"]["setup"]["profiles"][0]["identityProvider"]);

            ui.CallWhenPending("loginCredentials", new { username = "alice", password = "wrong", rememberMe = false });
            var failed = ui.WaitFor("setModel", m => m["login"]?["loginView"]?["externalErrorMessage"] != null);
            Assert.Equal("login", (string)failed["view"]);
            Assert.Equal("The password is not valid.", (string)failed["login"]["loginView"]["externalErrorMessage"]);

            ui.CallWhenPending("loginCredentials", new { username = "alice", password = "alice-password", rememberMe = false });
            var connecting = ui.WaitFor("setModel", m => (string)m["view"] == "connecting");
            Assert.Equal(new[] { "Site A", "Site B" }, connecting["connected"]["sites"].Select(s => (string)s["name"]));
            Assert.Equal("alice", (string)connecting["sessionDetails"]["username"]);
        }
    }
}
