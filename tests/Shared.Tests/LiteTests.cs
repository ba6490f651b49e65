using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Shared.Tests
{
    /// <summary>
    /// The Lite client: its sites' tunnels go through the in-process local proxy to the gateway stand-in's TLS ports.
    /// </summary>
    public class LiteTests
    {
        private static readonly StandardErrorTee ClientLog = StandardErrorTee.Instance;

        /// <summary>
        /// The sample controller data with Site A's gateway at 127.0.0.1:portA and Site B's at the given addresses.
        /// </summary>
        private static string ControllerData(int portA, params string[] gatewaysB)
        {
            // Reads the repository's sample data and replaces the gateway lists of the first two
            // sites; Site A gets exactly one address, Site B all of those given.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(StandIn.RepositoryRoot, "stubs", "Controller", "controller.json")));
            data["sites"][0]["gateways"] = new JArray($"127.0.0.1:{portA}");
            data["sites"][1]["gateways"] = new JArray(gatewaysB);
            return data.ToString();
        }

        private static JsonRpcLineClient SignIn(EndToEnd world)
        {
            var ui = world.Start("lite");
            world.CreateProfile(ui);
            ui.CallWhenPending("loginCredentials", new { username = "alice", password = "alice-password", rememberMe = true });
            return ui;
        }

        private static JToken Site(JObject model, string name)
        {
            // Null when the model has no connected part or no site of that name, so predicates can
            // call it before the connected view exists.
            return model["connected"]?["sites"]?.FirstOrDefault(site => (string)site["name"] == name);
        }

        private static void WaitForGatewayLine(EndToEnd world, string text)
        {
            SessionTests.WaitUntil(() => world.Gateway.Output.Any(line => line.Contains(text)), 60);
        }

        [Fact]
        public void SignedInLiteClientTunnelsToItsSitesTakesRoutesAndRemediesAndSignsOut()
        {
            int portA = StartTests.FreePort(), portB = StartTests.FreePort();
            using var world = new EndToEnd(ControllerData(portA, $"127.0.0.1:{portB}"));
            world.StartGateway(@"{""sites"": {
                ""Site A"": {""routes"": [""10.11.0.0/24""], ""calls"": [{""method"": ""display-message"", ""params"": {""message"": ""Welcome to Site A."", ""actionIdentifier"": ""a1""}}]},
                ""Site B"": {""routes"": [""10.20.30.0/24"", ""192.168.60.0/24""],
                             ""routeUpdates"": [{""delaySeconds"": 2, ""routes"": [""10.20.30.0/24"", ""10.20.40.0/24""]}]}}}", $"{portA},{portB}");
            // Marks the current end of the shared client log, so later waits skip lines from
            // earlier tests.
            var log = ClientLog.Count;
            using var ui = SignIn(world);

            // Connected once the control channels are logged in; the gateway's message is among the user actions.
            var connected = ui.WaitFor("setModel", m => (string)m["view"] == "connected" && m["connected"]["sites"].All(s => (bool)s["connected"]) &&
                                                        m["connected"]["userActions"].Any(a => (string)a["message"] == "Welcome to Site A."));
            Assert.Equal("100.64.1.2", (string)connected["sessionDetails"]["ip4"]);
            WaitForGatewayLine(world, "accepted: user 'alice', site 'Site A'");
            WaitForGatewayLine(world, "accepted: user 'alice', site 'Site B'");

            // Site B routes by entitlement: its ROUTES are taken, the later set removes one and adds one; Site A's are not.
            ClientLog.WaitFor("Route 10.20.30.0/24 through gateway", log);
            ClientLog.WaitFor("Route 192.168.60.0/24 of gateway", log);
            ClientLog.WaitFor("Route 10.20.40.0/24 through gateway", log);
            Assert.False(ClientLog.Contains("Route 10.11.0.0/24", log));

            ui.Call("logout");
            ui.WaitFor("setModel", m => (string)m["view"] == "login");
            // Two 'tunnel closed' lines are expected, one for each of the two sites.
            SessionTests.WaitUntil(() => world.Gateway.Output.Count(line => line.Contains("tunnel closed")) == 2);
            ClientLog.WaitFor("Restoring OS Proxy Settings", log);
        }

        [Fact]
        public void DroppedTunnelLogsInAgainWithTheCachedTokensAndAppHealthMovesTheSite()
        {
            int portA = StartTests.FreePort(), portB = StartTests.FreePort();
            using var world = new EndToEnd(ControllerData(portA, $"127.0.0.1:{portB}", $"localhost:{portB}"));
            // Site A's tunnel is dropped one second after it opens; Site B reports one of its two
            // apps unhealthy, which is what moves it.
            world.StartGateway(@"{""sites"": {""Site A"": {""dropAfterSeconds"": 1}, ""Site B"": {""appHealth"": {""total"": 2, ""unhealthy"": 1}}}}",
                $"{portA},{portB}");
            using var ui = SignIn(world);

            // The gateway's host as the tunnel reports it: "" for the IP address, else the name.
            var first = (string)Site(ui.WaitFor("setModel", m => (string)Site(m, "Site B")?["gateway"] != null), "Site B")["gateway"];
            var moved = ui.WaitFor("setModel", m => (bool?)Site(m, "Site B")?["connected"] == true &&
                                                    (string)Site(m, "Site B")["gateway"] is string host && host != first);
            // If the first tunnel went to the IP address, reported as "", the moved one must
            // report "localhost", and the other way round.
            Assert.Equal(first == "" ? "localhost" : "", (string)Site(moved, "Site B")["gateway"]);
            WaitForGatewayLine(world, "login (13377331) accepted: user 'alice', site 'Site B'");

            WaitForGatewayLine(world, "dropping the tunnel");
            // After the drop, Site A's login line must appear again.
            WaitForGatewayLine(world, "login (13377331) accepted: user 'alice', site 'Site A'");
        }

        [Fact]
        public void ReopenedTunnelsGatewayCallsReachTheUi()
        {
            int portA = StartTests.FreePort(), portB = StartTests.FreePort();
            using var world = new EndToEnd(ControllerData(portA, $"127.0.0.1:{portB}"));
            world.StartGateway(@"{""sites"": {""Site A"": {""dropAfterSeconds"": 4, ""calls"": [{""method"": ""display-message"", ""delaySeconds"": 0,
                ""params"": {""message"": ""Welcome."", ""actionIdentifier"": ""welcome""}}]}}}", $"{portA},{portB}");
            using var ui = SignIn(world);
            // True once the welcome action is in the model; the null checks keep it false before
            // the connected view exists.
            Func<JObject, bool> shown = m => m["connected"]?["userActions"]?.Any(action => (string)action["id"] == "welcome") == true;

            ui.WaitFor("setModel", shown);
            ui.Call("submitAction", new[] { "welcome" });
            // Submitting removes the action. After the four-second drop, the reopened tunnel logs
            // in again and the gateway's call must bring the action back.
            ui.WaitFor("setModel", m => !shown(m));
            WaitForGatewayLine(world, "login (13377331) accepted: user 'alice', site 'Site A'");
            ui.WaitFor("setModel", shown);
        }

        [Fact]
        public void GatewayCertificateOfAnotherCaIsRefusedAndOnlyThatSiteStaysDown()
        {
            int portA = StartTests.FreePort(), portB = StartTests.FreePort();
            // A separate EndToEnd serves Site A's port, so the client meets a gateway certificate
            // outside this world's setup.
            using var foreign = new EndToEnd();
            foreign.StartGateway(tlsPorts: portA.ToString());
            using var world = new EndToEnd(ControllerData(portA, $"127.0.0.1:{portB}"));
            world.StartGateway(tlsPorts: portB.ToString());
            var log = ClientLog.Count;
            using var ui = SignIn(world);

            // Waits for Site B up, then expects Site A down in that same model and the CA error in
            // the client log.
            var model = ui.WaitFor("setModel", m => (bool?)Site(m, "Site B")?["connected"] == true);
            Assert.False((bool)Site(model, "Site A")["connected"]);
            ClientLog.WaitFor("Unrecoverable SSL Error", log);
            Assert.True(ClientLog.Contains("failed with ERR_CONNECT_CA_CERT_ERROR", log));
        }

        [Fact]
        public void GatewaysAllOfAnotherCaLeaveTheClientFreeToSignOut()
        {
            int portA = StartTests.FreePort(), portB = StartTests.FreePort();
            using var foreign = new EndToEnd();
            // Both sites' ports belong to the foreign gateway; this world's own gateway listens on
            // a port no site names.
            foreign.StartGateway(tlsPorts: $"{portA},{portB}");
            using var world = new EndToEnd(ControllerData(portA, $"127.0.0.1:{portB}"));
            world.StartGateway(tlsPorts: StartTests.FreePort().ToString());
            using var ui = SignIn(world);

            // Only waits until both sites are listed, up or not, then checks that logout still
            // reaches the login view.
            ui.WaitFor("setModel", m => Site(m, "Site A") != null && Site(m, "Site B") != null);
            ui.Call("logout");
            ui.WaitFor("setModel", m => (string)m["view"] == "login");
        }
    }
}
