/*
 * Gathers device facts into claims for an untrusted claims token and applies a provisioned managed
 * app config to the settings. GetSystemClaims merges provider-supplied custom information with
 * fixed keys such as admin status, OS, locale, firewall state, MAC addresses, client IPs and
 * client type. RenewAndMigrateClaims builds a new token from those claims and carries over
 * selected keys from the previous token. GetOnDemandClaimValue maps a server command name onto a
 * provider query and turns any failure into null. ProcessManagedAppConfig acts on internal "ag_"
 * keys and stores the raw config in the settings, and ManagedAppConfigDeviceClaims later reads
 * that stored copy back to expose only its non-internal keys as claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Base.Types;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.DeviceClaims
{
    public static class DeviceClaimCollector
    {
        /// <summary>
        /// Claim key names written into the claims dictionary. Custom system information must not
        /// already use any of them, because Dictionary.Add throws on a duplicate key.
        /// </summary>
        private const string NameAdminClaim = "isUserAdmin";
        private const string NameClientVersion = "clientVersion";
        private const string NameOs = "os";
        private const string NameLocale = "language";
        private const string NameFirewallEnabled = "isFirewallEnabled";
        private const string NameMacAddresses = "macAddresses";
        private const string NameClientIps = "clientIPs";
        private const string NameService = "isService";
        private const string NameClientType = "clientType";

        /// <summary>
        /// ManagedAppConfigControllerUrl is read by ProcessManagedAppConfig. Keys with the "ag_"
        /// prefix are left out of ManagedAppConfigDeviceClaims.
        /// </summary>
        public static string ManagedAppConfigMainKey = "ag_config";
        public static string ManagedAppConfigControllerUrl = "ag_url";

        /// <summary>
        /// Gives true for Headless, Sso and Connector and false for any other value. The set is
        /// rebuilt on each call.
        /// </summary>
        public static bool IsService(this ClientType clientType)
        {
            return new HashSet<ClientType> { ClientType.Headless, ClientType.Sso, ClientType.Connector }.Contains(clientType);
        }

        /// <summary>
        /// Starts from the provider's custom information, or from an empty dictionary when the
        /// provider returns null, and adds each fixed claim to it. The returned dictionary is
        /// filled in place rather than copied. Because Dictionary.Add is used, a custom entry with
        /// one of the fixed key names throws ArgumentException.
        /// </summary>
        public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider, ClientType clientType)
        {
            var result = systemInformationProvider.GetCustomSystemInformation() ?? new Dictionary<string, object>();

            var adminStatus = systemInformationProvider.IsAdmin();
            result.Add(NameAdminClaim, adminStatus);

            var version = systemInformationProvider.GetClientVersion();
            result.Add(NameClientVersion, version);

            var osName = systemInformationProvider.OsInformation;
            result.Add(NameOs, osName);

            var lang = systemInformationProvider.GetLocale();
            result.Add(NameLocale, lang);

            var firewallEnabled = systemInformationProvider.IsFirewallEnabled();
            result.Add(NameFirewallEnabled, firewallEnabled);

            var macAddress = systemInformationProvider.MacAddresses;
            result.Add(NameMacAddresses, macAddress);

            // IPs are read live from the network interfaces here, not from the provider.
            result.Add(NameClientIps, GetClientIps());

            // Stored lower-cased, so ClientType.Headless becomes "headless".
            result.Add(NameClientType, clientType.ToString().ToLower());

            result.Add(NameService, IsService(clientType));
            return new ComparableDictionary(result);
        }

        /// <summary>
        /// Returns the provider's answer for a known command, or null when the command is unknown
        /// or the lookup throws; the result alone does not tell these cases apart. File and
        /// registry commands read the "path" parameter, the process and service checks read "name",
        /// and the two list commands take no parameter.
        /// </summary>
        public static object GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider, OnDemandClaimContract onDemandClaim)
        {
            try
            {
                switch (onDemandClaim.Command)
                {
                    case "fileExists":
                        return onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]);
                    case "fileSize":
                        return onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]);
                    case "fileCreated":
                        return onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]);
                    case "fileUpdated":
                        return onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]);
                    case "fileVersion":
                        return onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]);
                    case "fileSha512":
                        return onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]);
                    case "processRunning":
                        return onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]);
                    case "processList":
                        return onDemandClaimProvider.ProcessList();
                    case "serviceRunning":
                        return onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]);
                    case "serviceList":
                        return onDemandClaimProvider.ServiceList();
                    case "regExists":
                        return onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]);
                    case "regQuery":
                        return onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]);
                }
            }
            catch (Exception exception)
            {
                // A failed parameter lookup or provider call is logged with the claim name and
                // swallowed, so the caller gets null instead of an exception.
                Log.Warn($"On-demand claim '{onDemandClaim.ClaimName}' retrieval failed with error. Reason: {exception.Message}");
            }

            return null;
        }

        /// <summary>
        /// Keys copied from the old token into a renewed one. Every other old claim is dropped and
        /// replaced by freshly collected system claims.
        /// </summary>
        private static readonly List<string> MigrateKeys = new List<string> { "reason" };

        /// <summary>
        /// Builds a new token from the current system claims, then copies each migrate key that the
        /// old token holds in its plain claims. For example, an old token holding "reason" and "os"
        /// yields fresh system claims plus the old "reason" value, while the old "os" is discarded.
        /// </summary>
        public static UntrustedClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider, UntrustedClaimsToken oldToken, ClientType clientType)
        {
            var newToken = new UntrustedClaimsToken();
            var systemClaims = systemInformationProvider.GetSystemClaims(clientType);
            newToken.AddClaims(systemClaims);
            foreach (var key in MigrateKeys)
            {
                if (oldToken.Plain.ContainsKey(key))
                {
                    newToken.AddClaim(key, oldToken.Plain[key]);
                }
            }
            return newToken;
        }

        /// <summary>
        /// Collects the unicast addresses of interfaces that are up, skipping IPv6 link-local,
        /// loopback and IPv4 link-local ones. Duplicates are removed because the same address can
        /// appear on more than one interface. If enumeration throws NetworkInformationException
        /// partway, the addresses already gathered are still returned.
        /// </summary>
        private static ComparableList GetClientIps()
        {
            var clientIps = new List<string>();
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        clientIps.AddRange(networkInterface.GetIPProperties().UnicastAddresses
                            .Where(ipInfo => !ipInfo.Address.IsIPv6LinkLocal // Disable IPv6 Link-local address. Fe80::
                                             && !IPAddress.IsLoopback(ipInfo.Address) // Disable loopback IP Address: 127.*.*.* and ::1%1
                                             && !ipInfo.Address.ToString().StartsWith("169.254.")) // Disable IPv4 Link-Local: 169.254.*.*
                            .Select(ipInfo => ipInfo.Address.ToString()));
                    }
                }
            }
            catch (NetworkInformationException e)
            {
                Log.Error($"Unable to get client IPs for device claims: {e.InnerException?.Message ?? e.Message}");
            }
            return new ComparableList(clientIps.Distinct().ToList());
        }

        /// <summary>
        /// Returns each distinct, non-empty physical address of non-loopback interfaces, whatever
        /// their operational status, in PhysicalAddress.ToString form (hex digits without
        /// separators). An enumeration failure yields an empty list instead of an exception.
        /// </summary>
        public static ComparableList GetMacAddresses()
        {
            try
            {
                return new ComparableList(
                        NetworkInterface.GetAllNetworkInterfaces()
                            .Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()))
                            .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                            .Select(nic => nic.GetPhysicalAddress().ToString()).ToList()
                            .Distinct().ToList());
            }
            catch (NetworkInformationException e)
            {
                Log.Error($"Unable to collect Mac address for device claims: {e.InnerException?.Message ?? e.Message}");
                //return empty list in case there is a problem
            }
            return new ComparableList();
        }

        /// <summary>
        /// Parses the stored managed config JSON as a string-to-string map and returns every entry
        /// whose key does not start with "ag_", so internal settings such as the controller URL
        /// never become claims. An empty or missing config, or a FormatException, gives an empty
        /// result. Other exception types reach the caller.
        /// </summary>
        public static Dictionary<string, object> ManagedAppConfigDeviceClaims(this ISettingsManager settingsManager)
        {
            var result = new Dictionary<string, object>();

            var provisionedManagedConfig = settingsManager.ManagedAppConfig;
            if (!string.IsNullOrEmpty(provisionedManagedConfig))
            {
                try
                {
                    var config = Serializer.ToObject<Dictionary<string, string>>(provisionedManagedConfig);
                    // Only adding non internal keys
                    foreach (var key in config.Keys)
                    {
                        // For example, "ag_url" is skipped and "department" is kept.
                        if (!key.StartsWith("ag_", StringComparison.InvariantCulture))
                        {
                            result.Add(key, config[key]);
                        }
                    }
                }
                catch (FormatException exception)
                {
                    Log.Error($"Error while loading managed app config: {exception}");
                }
            }

            return result;
        }

        /// <summary>
        /// Applies a provisioned config and persists it, in this order: an empty config is ignored,
        /// an unchanged config is skipped unless enforced is true, the JSON is parsed, an "ag_url"
        /// entry may replace the controller URL, and only then is the raw string stored. Because
        /// storing comes last, a parse error or malformed URL aborts before the new config is
        /// saved, so the next call with the same string is processed again. Every exception is
        /// logged and swallowed.
        /// </summary>
        public static void ProcessManagedAppConfig(this ISettingsManager settingsManager, string provisionedConfig, bool enforced)
        {
            try
            {
                if (string.IsNullOrEmpty(provisionedConfig))
                {
                    Log.Info("No managed app config found.");
                    return;
                }

                Log.Info($"Loading managed app config: {provisionedConfig}");
                // Compares raw strings, so the same settings with different whitespace or key
                // order count as a change.
                if (!enforced && provisionedConfig == settingsManager.ManagedAppConfig)
                {
                    return; // no config change
                }
                var config = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
                // Internal values that the client will respond to from the app config
                config.TryGetValue(ManagedAppConfigControllerUrl, out var managedControllerUrl);
                if (!string.IsNullOrEmpty(managedControllerUrl))
                {
                    Log.Info($"Loading managed controller url: {managedControllerUrl}");
                    // A relative or malformed value makes the Uri constructor throw
                    // UriFormatException. That lands in the outer catch, and the config is not
                    // stored.
                    var controllerUrl = new Uri(managedControllerUrl);
                    // The controller URL is written only when it is well formed and differs from
                    // the current one.
                    if (controllerUrl.IsWellFormedOriginalString() && settingsManager.ControllerUrl != controllerUrl)
                    {
                        settingsManager.ControllerUrl = controllerUrl;
                    }
                    else
                    {
                        Log.Error($"Invalid controller url in app config: {managedControllerUrl}");
                    }
                }

                if (settingsManager.ManagedAppConfig != provisionedConfig)
                {
                    settingsManager.ManagedAppConfig = provisionedConfig;
                }
            }
            catch (Exception exception)
            {
                Log.Error($"Invalid managed app config: {exception}");
            }
        }
    }
}
