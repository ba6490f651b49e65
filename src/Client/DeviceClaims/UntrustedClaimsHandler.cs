/*
 * Holds the on-demand claim requests and device script results from sign-in and turns them, with
 * the system claims, into an UntrustedClaimsToken that the property rebuilds when needed.
 * RunDeviceClaimsUpdate runs the scripts, then swaps in the new requests and results and rebuilds.
 * AddReasonClaim replaces the token with a copy that includes the reason, and CleanUp drops all of
 * it. One lock guards the requests, the results, the token and its creation time; the scripts run
 * outside that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Builds the untrusted claims token from the system claims, the on-demand claims and device
    /// script results the controller asked for, and the reasons the user gave. The token is
    /// rebuilt when older than the update interval; a rebuild that changes no claim keeps the same
    /// token object, so a new object means new claims.
    /// </summary>
    public class UntrustedClaimsHandler : IUntrustedClaimsHandler
    {
        private const string ReasonClaim = "reason";

        /// <summary>
        /// Guards _onDemandClaims, _scriptClaims, _token and _tokenCreated. UpdateToken and
        /// CreateToken expect the caller to already hold it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly IOnDemandClaimProvider _onDemandClaimProvider;
        private readonly IDeviceScriptHandler _deviceScriptHandler;
        private readonly int _runScriptTimeout;
        private readonly int _deviceClaimsUpdateInterval;
        private readonly ClientType _clientType;

        private List<OnDemandClaimContract> _onDemandClaims = new List<OnDemandClaimContract>();
        private Dictionary<string, object> _scriptClaims = new Dictionary<string, object>();
        private UntrustedClaimsToken _token;
        /// <summary>
        /// Seconds since start at the last rebuild or reason change; the age check in the getter
        /// compares against it.
        /// </summary>
        private Time _tokenCreated;

        public UntrustedClaimsHandler(ActionCenter actionCenter,
            ISystemInformationProvider systemInformationProvider,
            IOnDemandClaimProvider onDemandClaimProvider,
            IDeviceScriptHandler deviceScriptHandler,
            int runScriptTimeout,
            int deviceClaimsUpdateInterval,
            ClientType clientType)
        {
            _systemInformationProvider = systemInformationProvider;
            _onDemandClaimProvider = onDemandClaimProvider;
            _deviceScriptHandler = deviceScriptHandler;
            _runScriptTimeout = runScriptTimeout;
            _deviceClaimsUpdateInterval = deviceClaimsUpdateInterval;
            _clientType = clientType;
        }

        public UntrustedClaimsToken UntrustedClaimsToken
        {
            get
            {
                lock (_lock)
                {
                    var now = Time.GetTimeInSecondsSinceStart();
                    // Rebuilds when there is no token or when the token is at least the interval
                    // old. With an interval of 300 and a token made at 100 s, a read at 399 s
                    // returns the cached token and a read at 400 s rebuilds. An interval of 0
                    // rebuilds on every read.
                    if (_token == null || now.Seconds - _tokenCreated.Seconds >= _deviceClaimsUpdateInterval)
                    {
                        UpdateToken();
                    }

                    return _token;
                }
            }
        }

        /// <summary>
        /// Forgets everything the last sign-in asked for, including the reasons.
        /// </summary>
        public void CleanUp()
        {
            lock (_lock)
            {
                _onDemandClaims = new List<OnDemandClaimContract>();
                _scriptClaims = new Dictionary<string, object>();
                // A null token makes the next read build from scratch, with fresh system claims
                // and without the reasons.
                _token = null;
            }
        }

        /// <summary>
        /// Runs the device scripts to the end (each within the script timeout) before the token is
        /// rebuilt, so the authorization that follows sign-in sees their results. A failed script
        /// download leaves the scripts' claims out.
        /// </summary>
        public void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts)
        {
            // The scripts run before the lock is taken, so token reads are not held up while
            // scripts execute.
            var scriptClaims = RunDeviceScripts(deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(),
                downloadScripts);

            lock (_lock)
            {
                _onDemandClaims = onDemandClaims ?? new List<OnDemandClaimContract>();
                _scriptClaims = scriptClaims;
                UpdateToken();
            }
        }

        public void AddReasonClaim(string claimSuffix, string reason)
        {
            lock (_lock)
            {
                // With no token yet, one is first built from the current claims so that the reason
                // has a token to be added to.
                var current = _token ?? CreateToken(null);
                var token = new UntrustedClaimsToken();
                token.AddClaims(current.Plain);
                // Existing reasons are copied into a new dictionary before the new reason is set.
                // A reason for another suffix therefore keeps the earlier ones, and a reason for
                // the same suffix replaces the old one.
                var reasons = current.Plain.TryGetValue(ReasonClaim, out var existing) && existing is IDictionary<string, object> old
                    ? new ComparableDictionary(old)
                    : new ComparableDictionary(new Dictionary<string, object>());
                reasons[claimSuffix] = reason;
                token.AddClaim(ReasonClaim, reasons);
                Log.Info($"Reason claim added for '{claimSuffix}'.");
                _token = token;
                // Resetting the creation time delays the next rebuild by a full interval.
                _tokenCreated = Time.GetTimeInSecondsSinceStart();
            }
        }

        private void UpdateToken()
        {
            var token = CreateToken(_token);
            // The plain claims are compared as ComparableDictionary values. When they are equal,
            // the old object stays, so callers that compare references see no change.
            if (_token == null || !new ComparableDictionary(token.Plain).Equals(new ComparableDictionary(_token.Plain)))
            {
                Log.Debug($"Device claims updated: [{token}]");
                _token = token;
            }

            // The time is reset whether or not the claims changed, so an unchanged rebuild also
            // restarts the interval.
            _tokenCreated = Time.GetTimeInSecondsSinceStart();
        }

        private UntrustedClaimsToken CreateToken(UntrustedClaimsToken oldToken)
        {
            // A first token starts empty and gets the system claims. Later tokens are derived from
            // the previous token by RenewAndMigrateClaims, and GetSystemClaims is not called
            // again.
            var token = oldToken == null
                ? new UntrustedClaimsToken()
                : _systemInformationProvider.RenewAndMigrateClaims(oldToken, _clientType);
            if (oldToken == null)
            {
                token.AddClaims(_systemInformationProvider.GetSystemClaims(_clientType));
            }

            foreach (var onDemandClaim in _onDemandClaims)
            {
                var value = _onDemandClaimProvider.GetOnDemandClaimValue(onDemandClaim);
                // A sequence of strings, such as a process list, is wrapped in a ComparableList;
                // other values, strings included, are added as they are.
                token.AddClaim(onDemandClaim.ClaimName,
                    value is IEnumerable<string> items && !(value is string) ? new ComparableList(items) : value);
            }

            token.AddClaims(_scriptClaims);
            return token;
        }

        private Dictionary<string, object> RunDeviceScripts(List<DeviceScriptChecksumContract> checksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts)
        {
            var results = new Dictionary<string, object>();
            // With no checksums there is no script work, and the result is empty.
            if (!checksums.Any())
            {
                return results;
            }

            try
            {
                // Only scripts that are missing or have a different checksum are downloaded; the
                // rest run from the stored files.
                var toDownload = _deviceScriptHandler.CheckScripts(checksums, out _);
                // The download runs on the thread pool. When there is nothing to fetch, an already
                // completed empty list lets saving finish at once.
                var downloadTask = toDownload.Any()
                    ? Task.Run(() => downloadScripts(toDownload.Keys.ToList()))
                    : Task.FromResult(new List<DeviceScriptFileContract>());
                var saveTask = _deviceScriptHandler.SaveScriptsAsync(downloadTask);

                // Every script's run is started before any result is read, and each run waits for
                // the save to end first, so the scripts execute concurrently.
                var runs = checksums.ToDictionary(script => script,
                    script => _deviceScriptHandler.RunDeviceScriptAsync(
                        saveTask.ContinueWith(saved => script.Name, TaskScheduler.Default), script.Args,
                        _runScriptTimeout));

                foreach (var run in runs)
                {
                    try
                    {
                        // Results are collected in list order, blocking on each run in turn. The
                        // claim name falls back to the script name, and a later script with the
                        // same claim name overwrites an earlier one. A failing script is logged
                        // and left out.
                        results[run.Key.ClaimName ?? run.Key.Name] = run.Value.GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"Device script '{run.Key.Name}' failed. Reason: {e.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                // A failure before the runs start, such as in CheckScripts, leaves all script
                // claims out.
                Log.Warn($"Device scripts could not be prepared. Reason: {e.Message}");
            }

            return results;
        }
    }
}
