using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Shared.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// The stand-in's controller.json, changed by edit.
        /// </summary>
        public static string Data(Action<JObject> edit)
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(StandIn.RepositoryRoot, "stubs", "Controller", "controller.json")));
            edit(data);
            return data.ToString();
        }

        /// <summary>
        /// alice signed in at the stand-in through the client's UI.
        /// </summary>
        public static JsonRpcLineClient SignIn(EndToEnd world)
        {
            var ui = world.Start("client", "--driver-port", StartTests.FreePort().ToString());
            world.CreateProfile(ui);
            ui.CallWhenPending("loginCredentials", new { username = "alice", password = "alice-password", rememberMe = false });
            return ui;
        }

        private static JToken UpdateAction(JObject model)
        {
            // The null-conditional steps give null when a model has no connected part or no user
            // actions, so waits can poll models from any view without throwing.
            return model["connected"]?["userActions"]?.FirstOrDefault(a => (string)a["type"] == "newClientUpdate");
        }

        private static JsonRpcLineClient SignInWithUpdate(EndToEnd world, out JToken update)
        {
            var ui = SignIn(world);
            // The bool? comparison counts a missing action or flag as not yet informed. The
            // assertion then requires that the offer is not downloading before the test accepts
            // it.
            update = UpdateAction(ui.WaitFor("setModel", m => (bool?)UpdateAction(m)?["isInformed"] == true));
            Assert.False((bool)update["isDownloading"]);
            return ui;
        }

        private static JObject DeviceClaims(EndToEnd world)
        {
            var line = world.Controller.WaitForLine("device claims of 'alice':");
            // For "device claims of 'alice': {...}", the JSON starts two characters after "':", so
            // only the object text is parsed.
            return JObject.Parse(line.Substring(line.IndexOf("':", StringComparison.Ordinal) + 2));
        }

        [Fact]
        public void AcceptedUpdateRunsTheDownloadedInstaller()
        {
            // Derived from a new data folder path, so a file from another test cannot satisfy the
            // wait.
            var marker = StartTests.NewDataFolder() + ".updated";
            // The marker gets "updated" only if the client runs the downloaded body as a shell
            // script.
            using var installer = new LoopbackHttpServer(_ => (200, $"#!/bin/sh\necho updated > '{marker}'\n"));
            using var world = new EndToEnd(Data(d => d["clientUpdateUrl"] = $"http://127.0.0.1:{installer.Port}/installer.sh"));
            using var ui = SignInWithUpdate(world, out var update);

            ui.Call("clientUpdate", new[] { (string)update["id"] });
            // Polls up to 100 times every 100 ms, about 10 seconds. If the marker never appears,
            // ReadAllText throws and the test fails.
            for (var i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
            Assert.Equal("updated", File.ReadAllText(marker).Trim());
        }

        [Fact]
        public void InstallerThatCannotRunShowsTheError()
        {
            // The body is plain text, and the URL below ends in .bin instead of .sh.
            using var installer = new LoopbackHttpServer(_ => (200, "not an installer"));
            using var world = new EndToEnd(Data(d => d["clientUpdateUrl"] = $"http://127.0.0.1:{installer.Port}/installer.bin"));
            using var ui = SignInWithUpdate(world, out var update);

            ui.Call("clientUpdate", new[] { (string)update["id"] });
            var failed = ui.WaitFor("setModel", m => !string.IsNullOrEmpty((string)UpdateAction(m)?["errorMessage"]));
            // The error is shown on the same offer, which stays informed so the user still sees
            // it.
            Assert.Equal("The update could not be started.", (string)UpdateAction(failed)["errorMessage"]);
            Assert.True((bool)UpdateAction(failed)["isInformed"]);
        }

        [Fact]
        public void FailedDownloadOffersNoUpdate()
        {
            // Every request gets a 404.
            using var server = new LoopbackHttpServer(_ => (404, "{}"));
            using var world = new EndToEnd(Data(d => d["clientUpdateUrl"] = $"http://127.0.0.1:{server.Port}/installer.sh"));
            using var ui = SignIn(world);

            // Waits up to 300 × 100 ms, about 30 seconds, for the client to ask, so the checks
            // below follow a failed download.
            for (var i = 0; i < 300 && server.LastRequest == null; i++) Thread.Sleep(100);
            Assert.NotNull(server.LastRequest);
            // No model carrying an update offer may arrive within the short limit of 3.
            Assert.Throws<TimeoutException>(() => ui.WaitFor("setModel", m => UpdateAction(m) != null, 3));
            // GetFiles throws if the update folder does not exist, so the client must have created
            // it and left it empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(world.DataFolder, "update")));
        }

        [Fact]
        public void UpdateDownloadedWhileSignedOutIsKeptAndOfferedAtTheNextSignIn()
        {
            using var signedOut = new ManualResetEventSlim();
            // Each request blocks until signedOut is set, so the download cannot finish before
            // alice signs out.
            using var installer = new LoopbackHttpServer(_ => { signedOut.Wait(); return (200, "#!/bin/sh\n"); });
            using var world = new EndToEnd(Data(d => d["clientUpdateUrl"] = $"http://127.0.0.1:{installer.Port}/installer.sh"));
            using var ui = SignIn(world);
            SessionTests.WaitUntil(() => installer.LastRequest != null);
            // Only log lines after this count are searched, so lines from before the disconnect do
            // not count.
            var log = StandardErrorTee.Instance.Count;
            ui.Call("disconnect");
            StandardErrorTee.Instance.WaitFor("Logout done.", log);

            // Releasing the server lets the download finish while no one is signed in.
            signedOut.Set();
            StandardErrorTee.Instance.WaitFor("Download completed", log);
            // A second's grace before the file is checked.
            Thread.Sleep(1000);
            Assert.True(File.Exists(Path.Combine(world.DataFolder, "update", "installer.sh")));
            // The same UI signs in again without a new profile; the kept download must be offered
            // this time.
            ui.CallWhenPending("loginCredentials", new { username = "alice", password = "alice-password", rememberMe = false });
            ui.WaitFor("setModel", m => (bool?)UpdateAction(m)?["isInformed"] == true);
        }

        [Fact]
        public void DownloadThatCouldNotBeSavedIsTriedAgainAtTheNextSignIn()
        {
            using var installer = new LoopbackHttpServer(_ => (200, "#!/bin/sh\n"));
            using var world = new EndToEnd(Data(d => d["clientUpdateUrl"] = $"http://127.0.0.1:{installer.Port}/installer.sh"));
            // A directory at the installer's path makes saving the first download fail.
            var inTheWay = Directory.CreateDirectory(Path.Combine(world.DataFolder, "update", "installer.sh"));
            using var ui = SignIn(world);
            SessionTests.WaitUntil(() => installer.LastRequest != null);
            // Gives the failed save a second to happen before the directory is removed and alice
            // signs in again.
            Thread.Sleep(1000);

            inTheWay.Delete();
            ui.Call("disconnect");
            ui.CallWhenPending("loginCredentials", new { username = "alice", password = "alice-password", rememberMe = false });
            ui.WaitFor("setModel", m => (bool?)UpdateAction(m)?["isInformed"] == true);
        }

        [Fact]
        public void ClaimsTokenCarriesSystemOnDemandAndScriptClaims()
        {
            // This file exists for "present"; the same path plus ".no" is never created, so
            // "absent" must be false.
            var file = StartTests.NewDataFolder() + ".present";
            File.WriteAllText(file, "x");
            using var world = new EndToEnd(Data(d =>
            {
                d["onDemandClaims"] = JArray.FromObject(new[]
                {
                    new { command = "fileExists", parameters = JObject.FromObject(new { path = file }), claimName = "present" },
                    new { command = "fileExists", parameters = JObject.FromObject(new { path = file + ".no" }), claimName = "absent" },
                    new { command = "processRunning", parameters = JObject.FromObject(new { name = "dotnet" }), claimName = "dotnetRunning" }
                });
                // The script gets "alice" as $1, so its claim must read "hello alice". Its content
                // must also be written under the data folder's scripts.
                d["deviceScripts"] = JArray.FromObject(new[]
                {
                    new { name = "greet.sh", args = "alice", claimName = "greeting", content = "#!/bin/sh\necho \"hello $1\"\n" }
                });
            }));
            using var ui = SignIn(world);

            var claims = DeviceClaims(world);
            Assert.Equal("full", (string)claims["clientType"]);
            Assert.False((bool)claims["isService"]);
            // The client runs on this machine, so its host, OS version, assembly version and
            // culture must equal this test process's own.
            Assert.Equal(Environment.MachineName, (string)claims["os"]["hostname"]);
            Assert.Equal(Environment.OSVersion.Version.ToString(), (string)claims["os"]["version"]);
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), (string)claims["clientVersion"]);
            Assert.Equal(CultureInfo.CurrentCulture.Name, (string)claims["language"]);
            Assert.True((bool)claims["present"]);
            Assert.False((bool)claims["absent"]);
            Assert.True((bool)claims["dotnetRunning"]);
            Assert.Equal("hello alice", (string)claims["greeting"]);
            Assert.Equal("#!/bin/sh\necho \"hello $1\"\n", File.ReadAllText(Path.Combine(world.DataFolder, "scripts", "greet.sh")));
        }

        [Fact]
        public void OnBoardedUserIsNotAskedAgainAfterARestartOnTheSameDevice()
        {
            using var world = new EndToEnd();
            // Two starts on one data folder. The first creates the profile and answers the OTP
            // step. The second only signs in and must not be asked for an OTP.
            foreach (var restarted in new[] { false, true })
            {
                var port = StartTests.FreePort();
                // Started directly instead of through world.Start, to keep the process handle for
                // Join.
                var main = StartTests.Start("client", "--data", world.DataFolder, "--ui-port", port.ToString(),
                    "--driver-port", world.DriverPort.ToString());
                using (var ui = new JsonRpcLineClient(port))
                {
                    if (restarted)
                    {
                        ui.Call("ready", new { autoLogin = false });
                    }
                    else
                    {
                        world.CreateProfile(ui);
                    }

                    ui.CallWhenPending("loginCredentials", new { username = "dave", password = "dave-password", rememberMe = false });
                    if (!restarted)
                    {
                        ui.CallWhenPending("loginOtp", new { otp = ControllerStub.Totp.Code("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow) });
                    }

                    // Reaching the "connecting" view shows the sign-in went through.
                    ui.WaitFor("setModel", m => (string)m["view"] == "connecting");
                }

                // After the UI channel closes, the client must exit within 30 seconds before the
                // next start reuses the folder.
                Assert.True(main.Join(TimeSpan.FromSeconds(30)));
            }

            // "  sign-in at 'provider' from device 'id' (...)", from both starts.
            var devices = world.Controller.Output.Where(line => line.Contains("sign-in at")).Select(line => line.Split('\'')[3]);
            // Split on quotes, "  sign-in at 'p' from device 'd' (...)" gives ["  sign-in at ",
            // "p", " from device ", "d", ...], so [3] is the device id. Both starts must give the
            // same one.
            Assert.Single(devices.Distinct());
        }

        [Fact]
        public void FailingOrSlowScriptsLeaveTheirClaimsOut()
        {
            // ok.sh succeeds. fails.sh prints but exits 3, and slow.sh sleeps 10. All of their
            // claims except "ok" must be missing.
            using var world = new EndToEnd(Data(d => d["deviceScripts"] = JArray.FromObject(new[]
            {
                new { name = "ok.sh", args = "", claimName = "ok", content = "echo fine" },
                new { name = "fails.sh", args = "", claimName = "fails", content = "echo partial; exit 3" },
                new { name = "slow.sh", args = "", claimName = "slow", content = "sleep 10; echo late" },
                new { name = "other.ps1", args = "", claimName = "other", content = "Write-Output 1" }
            })));
            Directory.CreateDirectory(world.DataFolder);
            // Written before the client starts. A RunScriptTimeout of 2 is well below slow.sh's
            // sleep of 10.
            File.WriteAllText(Path.Combine(world.DataFolder, "settings.json"), "{\"TimeoutSettings\": {\"RunScriptTimeout\": 2}}");
            using var ui = SignIn(world);

            var claims = DeviceClaims(world);
            Assert.Equal("fine", (string)claims["ok"]);
            Assert.Null(claims["fails"]);
            Assert.Null(claims["slow"]);
            Assert.Null(claims["other"]);
        }
    }

    /// <summary>
    /// A collection of its own with parallel runs disabled, so no other test's UI requests reset
    /// the idle time.
    /// </summary>
    [CollectionDefinition(nameof(IdleDeviceTests), DisableParallelization = true)]
    public class IdleDeviceTestsCollection
    {
    }

    /// <summary>
    /// Alone, as the idle time is the time since any main UI of this process last asked something.
    /// </summary>
    [Collection(nameof(IdleDeviceTests))]
    public class IdleDeviceTests
    {
        [Fact]
        public void IdleClientIsSignedOutWithTheWarning()
        {
            // One minute of inactivity signs the client out.
            using var world = new EndToEnd(DeviceTests.Data(d => d["inactivityTimeoutMinutes"] = 1));
            using var ui = DeviceTests.SignIn(world);
            ui.WaitFor("setModel", m => (string)m["view"] == "connecting");

            // Opening a shortcut is activity too.
            System.Threading.Thread.Sleep(30000);
            // Halfway through the minute, the trigger counts as activity and restarts the idle
            // time.
            ui.Call("appTriggered", new[] { "app-none" });
            var lastRequest = DateTime.UtcNow;

            // Waits up to 120 for the model that carries a logout message.
            var signedOut = ui.WaitFor("setModel", m => m["login"]?["loginView"]?["logoutMessage"] != null, 120);
            Assert.Equal("login", (string)signedOut["view"]);
            // More than 59 seconds have passed since the trigger, not since sign-in, so the
            // trigger did restart the idle time.
            Assert.True(DateTime.UtcNow - lastRequest > TimeSpan.FromSeconds(59));
            Assert.Equal("You were signed out because you were idle.", (string)signedOut["login"]["loginView"]["logoutMessage"]);
        }
    }
}
