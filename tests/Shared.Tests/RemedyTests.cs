using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Shared.Tests
{
    public class RemedyTests
    {
        private const string Provider = "6f1c2a3e-7d4b-4e2a-9a51-0c1d2e3f4a01";

        /// <summary>
        /// Site A's gateway calls in the stand-in's policy form.
        /// </summary>
        private static string Policy(params object[] calls)
        {
            // Yields {"sites": {"Site A": {"calls": [...]}}}, so only Site A's gateway makes
            // calls.
            return new JObject { ["sites"] = new JObject { ["Site A"] = new JObject { ["calls"] = JArray.FromObject(calls) } } }.ToString();
        }

        private static object Call(string method, object parameters, double delaySeconds = 0)
        {
            // The @ is needed because params is a C# keyword; the serialized field is plain
            // params.
            return new { method, delaySeconds, @params = parameters };
        }

        private static object Remedy(string method, string id)
        {
            // Traced for id "otp": message "Prompt otp", actionIdentifier "otp" and claimSuffix
            // "siteA", which the gateway later reports as claim 'otpsiteA'.
            return Call(method, new { message = "Prompt " + id, claimSuffix = "siteA", providerId = Provider, actionIdentifier = id, name = "local" });
        }

        private static object Apps()
        {
            // Three apps: a blocked one with an active Reason remedy, a gopher link, and one under
            // the Databases entitlement; the tests expect only the first two shown.
            return Call("app-update", new JObject
            {
                ["app-admin"] = JObject.FromObject(new
                {
                    name = "Admin console", entitlementName = "Web servers", blocked = true, blockedDescription = "Give a reason first.",
                    data = new { description = "Admin", uri = "https://10.10.1.20/", color = 5 },
                    remedies = new[] { new { type = "Reason", active = true, @params = new { actionIdentifier = "app-reason", message = "Why?", claimSuffix = "admin" } } }
                }),
                ["app-gopher"] = JObject.FromObject(new
                {
                    name = "Gopher", entitlementName = "Web servers", blocked = false,
                    data = new { description = "Old", uri = "gopher://10.10.1.30/", color = 1 }, remedies = new object[0]
                }),
                ["app-db"] = JObject.FromObject(new
                {
                    name = "Database", entitlementName = "Databases", blocked = false,
                    data = new { description = "Not entitled", uri = "https://10.10.1.40/", color = 2 }, remedies = new object[0]
                })
            });
        }

        private static JsonRpcLineClient SignIn(EndToEnd world, string policy)
        {
            world.StartGateway(policy);
            var ui = world.Start("client");
            world.CreateProfile(ui);
            ui.CallWhenPending("loginCredentials", new { username = "alice", password = "alice-password", rememberMe = true });
            return ui;
        }

        private static JToken Action(JObject model, string id, string key = "id")
        {
            // Matches on id by default, or on another key such as type.
            return model["connected"]?["userActions"]?.FirstOrDefault(action => (string)action[key] == id);
        }

        /// <summary>
        /// A prompt's error, which a model carries once.
        /// </summary>
        private static string Error(JObject model, string id)
        {
            // Empty rather than null when the action or its error is absent, so predicates can
            // compare strings directly.
            return (string)Action(model, id)?["errorMessage"] ?? "";
        }

        private static void Seen(StandIn standIn, string text)
        {
            SessionTests.WaitUntil(() => standIn.Output.Any(line => line.Contains(text)));
        }

        [Fact]
        public void GatewayPromptsAreAnsweredAndTheirClaimsReachTheGateway()
        {
            using var world = new EndToEnd();
            using var ui = SignIn(world, Policy(
                Call("display-message", new { message = "Welcome.", actionIdentifier = "message-1" }),
                Call("display-message", new { message = "Note.", actionIdentifier = "message-2" }),
                Remedy("password-authentication", "password"), Remedy("otp-authentication", "otp"), Remedy("reason", "reason")));
            var ids = new[] { "message-1", "message-2", "password", "otp", "reason" };
            // Waits for one model holding all five actions.
            var prompts = ui.WaitFor("setModel", m => ids.All(id => Action(m, id) != null));
            Assert.Equal("Welcome.", (string)Action(prompts, "message-1")["message"]);
            var secret = (string)Action(prompts, "otp")["secret"];
            Assert.Equal("KRSXG5CTMVRXEZLU", secret);

            ui.Call("submitAction", new[] { "message-1" });
            ui.Call("cancelAction", new[] { "message-2" });
            ui.Call("submitPassword", new[] { "password", "alice-password" });
            // The code is computed from the secret the model handed out, at the current time.
            ui.Call("submitOtp", new[] { "otp", ControllerStub.Totp.Code(secret, DateTimeOffset.UtcNow) });
            ui.Call("submitReason", new[] { "reason", "maintenance" });
            // Every answered or cancelled action must be gone while the view is connected.
            ui.WaitFor("setModel", m => (string)m["view"] == "connected" && ids.All(id => Action(m, id) == null));
            Seen(world.Gateway, "remedy 'password-authentication' answered: claim 'passwordsiteA'");
            Seen(world.Gateway, "remedy 'otp-authentication' answered: claim 'otpsiteA'");
            Seen(world.Gateway, "remedy 'reason' answered: claim reason['siteA'] = \"maintenance\"");
        }

        [Fact]
        public void TokenNoticesRefreshTheTokensAndARemovedSessionSignsInAgain()
        {
            using var world = new EndToEnd();
            // Delays of 0, 1 and 2 seconds order the calls: renewal, then revocation, then session
            // removal.
            using var ui = SignIn(world, Policy(
                Call("token-renewal-notification", new { id = "$claimsTokenId", timeLeft = 300 }),
                Call("token-revocation", new { id = "$entitlementTokenId", reason = "Changed", timeLeft = 0 }, 1),
                Call("session-removed", new { reason = "Removed" }, 2)));
            world.Controller.WaitForLine("GET /authentication/refresh-token -> 200");
            world.Controller.WaitForLine("GET /authorization/ -> 200");
            world.Controller.WaitForLine("renewing for 'alice'");
            world.Gateway.WaitForLine("sending 'session-removed'");
            // The update-tokens line must say accepted, and no gateway line may say refused.
            Assert.Contains("accepted", world.Gateway.WaitForLine("update-tokens ("));
            Assert.DoesNotContain(world.Gateway.Output, line => line.Contains("refused"));
        }

        [Fact]
        public void AppShortcutRunsItsRemedyAndThenOpensItsUrl()
        {
            var opener = StartTests.NewDataFolder();
            Directory.CreateDirectory(opener);
            var opened = Path.Combine(opener, "opened.txt");
            // The fake opener appends its first argument to opened.txt, which shows the URL the
            // client opened.
            File.WriteAllText(Path.Combine(opener, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
            File.SetUnixFileMode(Path.Combine(opener, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepending puts this xdg-open first; finally restores PATH because the variable is
            // process-wide.
            Environment.SetEnvironmentVariable("PATH", opener + Path.PathSeparator + path);
            try
            {
                using var world = new EndToEnd();
                using var ui = SignIn(world, Policy(Apps()));
                // The app of an entitlement alice lacks is left out; each app carries its site's short name.
                var apps = ui.WaitFor("setModel", m => m["connected"]?["appShortcuts"]?.Count() == 2 &&
                    m["connected"]["appShortcuts"].All(app => (string)app["siteShortName"] == "A"))["connected"]["appShortcuts"];
                var admin = apps.First(app => (string)app["id"] == "app-admin");
                Assert.False((bool)admin["isAvailable"]);
                Assert.Equal("Reason", (string)admin["remedies"][0]["type"]);

                ui.Call("appTriggered", new[] { "app-admin" });
                ui.WaitFor("setModel", m => Action(m, "app-reason") != null);
                // The URL must not be opened before the reason is given.
                Assert.False(File.Exists(opened));
                ui.Call("submitReason", new[] { "app-reason", "audit" });
                SessionTests.WaitUntil(() => File.Exists(opened));
                Assert.Equal("https://10.10.1.20/", File.ReadAllText(opened).Trim());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void WrongCodeAndPasswordShowTheirErrorsAndAnUnsupportedShortcutIsReported()
        {
            using var world = new EndToEnd();
            using var ui = SignIn(world, Policy(Remedy("otp-authentication", "otp"), Remedy("password-authentication", "password"), Apps()));
            ui.WaitFor("setModel", m => Action(m, "otp") != null && Action(m, "password") != null && m["connected"]["appShortcuts"].HasValues);

            // A code for 60 seconds in the past, which the test expects to be refused.
            ui.Call("submitOtp", new[] { "otp", ControllerStub.Totp.Code("KRSXG5CTMVRXEZLU", DateTimeOffset.UtcNow.AddSeconds(-60)) });
            ui.WaitFor("setModel", m => Error(m, "otp") == "The one-time code is not valid.");
            ui.Call("submitPassword", new[] { "password", "wrong" });
            ui.WaitFor("setModel", m => Error(m, "password") == "The password is not valid.");
            // The gopher shortcut yields an unsupportedShortcut action whose source is the app's
            // name.
            ui.Call("appTriggered", new[] { "app-gopher" });
            var unsupported = ui.WaitFor("setModel", m => Action(m, "unsupportedShortcut", "type") != null);
            Assert.Equal("Gopher", (string)Action(unsupported, "unsupportedShortcut", "type")["source"]);
            // Neither wrong answer may produce an answered line at the gateway.
            Assert.DoesNotContain(world.Gateway.Output, line => line.Contains(" answered:"));
        }
    }
}
