/*
 * Reads the mode and the "--name value" options and builds the configuration from a data folder.
 * It then either runs the headless service with a configurator listener, or runs the full or Lite
 * client with a UI listener until exit. All modes share the same settings, secure storage and
 * platform tools. The driver, the FIDO2 access and the update logic differ by mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Base.Stream.Factory;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.App.Platform;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Proxy;

namespace Shared
{
    /// <summary>
    /// Starts the client ("client"), the Lite client over the local proxy ("lite") or the headless
    /// service ("service"); options are "--name value" pairs with loopback defaults.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A missing or unknown mode prints usage and exits with code 2.
            if (args.Length == 0 || (args[0] != "client" && args[0] != "lite" && args[0] != "service"))
            {
                Console.Error.WriteLine("usage: client|lite|service [--data DIR] [--ui-port N] [--config-port N] " +
                                        "[--driver-host HOST] [--driver-port N] [--log LEVEL]");
                return 2;
            }

            var options = new Dictionary<string, string>
            {
                ["data"] = "data", ["ui-port"] = "9100", ["config-port"] = "9200",
                ["driver-host"] = "127.0.0.1", ["driver-port"] = "9700", ["log"] = "Info"
            };
            // Arguments after the mode are read in pairs, and a last argument without a pair is
            // ignored. Leading dashes are stripped, so "--ui-port 9101" sets "ui-port". Unknown
            // names are stored but never read.
            for (var i = 1; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }

            // The level name may be in any case. An unknown name throws and stops startup, and
            // int.Parse below also throws on a port that is not a number.
            Log.Level = Enum.Parse<LogLevel>(options["log"], true);
            // A relative data path is resolved against the current working directory.
            var dataFolder = Path.GetFullPath(options["data"]);
            var isService = args[0] == "service";
            var settings = new FileSettingsManager(dataFolder, isService);
            var secureStorage = new FileSecureStorage(dataFolder);
            var platformTools = new NullPlatformTools();
            var appConfig = new AppConfiguration(settings, secureStorage, platformTools,
                new SystemInformationProvider(dataFolder), new OnDemandClaimProvider(),
                new DeviceScriptHandler(Path.Combine(dataFolder, "scripts"), new ShellScriptExtensionHandler()),
                isService ? new FIDO2NullCommunication() : new FIDO2OverUSBCommunication());
            var driverChannel = new TcpTextCommunicationFactory(options["driver-host"], int.Parse(options["driver-port"]));

            if (isService)
            {
                var actionCenter = new ActionCenter(new ShortcutHandler(), ClientType.Headless);
                var logicFactory = new LogicFactory(appConfig, driverChannel, actionCenter, new NullVersionUpdateLogic(),
                    ClientType.Headless);
                using (var service = new ServiceApp(actionCenter,
                           new TcpCommunicationServerFactory(int.Parse(options["config-port"]), "Configurator"),
                           new ConfiguratorManager(settings, secureStorage), platformTools, logicFactory))
                {
                    // The service is disposed once StartService returns, and the process then
                    // exits with 0.
                    service.StartService(true);
                }

                return 0;
            }

            var clientType = args[0] == "lite" ? ClientType.Lite : ClientType.Full;
            var clientActionCenter = new ActionCenter(new ShortcutHandler(), clientType);
            var updateLogic = new InstallerVersionUpdateLogic(settings, Path.Combine(dataFolder, "update") + Path.DirectorySeparatorChar);
            // Lite uses an in-process proxy driver in place of the TCP driver channel.
            var clientLogicFactory = clientType == ClientType.Lite
                ? LogicFactory.Proxy(appConfig, new ProxyVpnDriver(new ProxyVpnDevice()), clientActionCenter,
                    updateLogic)
                : new LogicFactory(appConfig, driverChannel, clientActionCenter, updateLogic, clientType);
            // The handler is created outside the using block, so it outlives the app and is
            // disposed only after the app has been disposed.
            var liveAppHandler = new LiveAppHandler(clientActionCenter, App.DefaultQuitOnConnectionLost);
            using (var app = new App(clientLogicFactory, new LiveAppListenerFactory(
                       new TcpCommunicationServerFactory(int.Parse(options["ui-port"]), "LiveApp"), liveAppHandler)))
            {
                app.RunUntilExit();
            }

            liveAppHandler.Dispose(true);
            return 0;
        }
    }
}
