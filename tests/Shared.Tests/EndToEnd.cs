using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Shared.Tests
{
    /// <summary>
    /// The Controller stand-in on a free port with its own state folder, and the program started
    /// against it as a user starts it.
    /// </summary>
    public sealed class EndToEnd : IDisposable
    {
        public StandIn Controller { get; }
        public int ControllerPort { get; } = StartTests.FreePort();
        public string ControllerState { get; } = StartTests.NewDataFolder();
        public string Fingerprint { get; }
        public string DataFolder { get; } = StartTests.NewDataFolder();

        /// <summary>
        /// With controllerData, the stand-in reads that JSON instead of stubs/Controller/controller.json.
        /// </summary>
        public EndToEnd(string controllerData = null)
        {
            Directory.CreateDirectory(ControllerState);
            var dataFile = Path.Combine(StandIn.RepositoryRoot, "stubs", "Controller", "controller.json");
            if (controllerData != null)
            {
                dataFile = Path.Combine(ControllerState, "controller.json");
                File.WriteAllText(dataFile, controllerData);
            }

            Controller = new StandIn("Controller", "--port", ControllerPort.ToString(), "--data", dataFile,
                "--state", ControllerState);
            Fingerprint = Controller.WaitForLine("CA SHA-256 fingerprint:").Split(':')[1].Trim();
        }

        public string ControllerUrl => $"https://127.0.0.1:{ControllerPort}";

        public StandIn Gateway { get; private set; }

        public int DriverPort { get; } = StartTests.FreePort();

        /// <summary>
        /// Starts the gateway and VPN driver stand-in with the policy JSON; with TLS ports, its
        /// gateways for the Lite client listen there.
        /// </summary>
        public StandIn StartGateway(string policy = "{\"sites\":{}}", string tlsPorts = null)
        {
            var policyFile = Path.Combine(ControllerState, "gateway.json");
            File.WriteAllText(policyFile, policy);
            var args = new[]
            {
                "--driver-port", DriverPort.ToString(), "--controller-state", ControllerState, "--policy", policyFile,
                "--tls-port", tlsPorts ?? StartTests.FreePort().ToString()
            };

            Gateway = new StandIn("Gateway", args);
            Gateway.WaitForLine("VPN driver stand-in on");
            return Gateway;
        }

        /// <summary>
        /// The controller's address with a profile link config naming the CA fingerprint and the
        /// identity provider.
        /// </summary>
        public string ProfileLink(string identityProviderName, string fingerprint = null)
        {
            var config = new JObject { ["caFingerprint"] = fingerprint ?? Fingerprint, ["identityProviderName"] = identityProviderName };
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(config.ToString(Newtonsoft.Json.Formatting.None)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return $"{ControllerUrl}/?config={base64}";
        }

        /// <summary>
        /// Starts "client", "lite" or "service" on this data folder and connects its UI or
        /// configurator channel.
        /// </summary>
        public JsonRpcLineClient Start(string mode, params string[] options)
        {
            var port = StartTests.FreePort();
            var args = new System.Collections.Generic.List<string>
            {
                mode, "--data", DataFolder, mode == "service" ? "--config-port" : "--ui-port", port.ToString(),
                "--driver-port", DriverPort.ToString()
            };
            args.AddRange(options);
            StartTests.Start(args.ToArray());
            return new JsonRpcLineClient(port);
        }

        /// <summary>
        /// The UI's first setModel after ready; the profile at the controller is created, approved and
        /// named, and the next login view is returned.
        /// </summary>
        public JObject CreateProfile(JsonRpcLineClient ui, string identityProviderName = null)
        {
            ui.Call("ready", new { autoLogin = false });
            ui.WaitFor("setModel");
            ui.Call("createProfile", new[] { identityProviderName == null ? ControllerUrl : ProfileLink(identityProviderName) });
            ui.Call("acceptUserApproval");
            ui.Call("setDisplayName", new[] { "Test PC" });
            return ui.WaitFor("setModel", m => (string)m["view"] == "login" && (string)m["login"]["setup"]["displayName"] == "Test PC");
        }

        public void Dispose()
        {
            Gateway?.Dispose();
            Controller.Dispose();
        }
    }
}
