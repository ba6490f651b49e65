/*
 * Setup holds the setup state: the approval flag, the display name, the stored profile ids and the
 * selected profile. Flags go to the settings manager, and profiles go to secure storage as JSON
 * keyed by ExtractedId. Preload reads the flags and ids, then SetProfile or TryMigrate selects a
 * profile; Created is true only once approval exists and a profile is selected. StoreProfile
 * renames a new profile whose name clashes with a different profile, stores it, selects it and
 * records its id in settings. TryMigrate converts the older single-server settings into a profile
 * and then clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Profile
{
    public class Setup
    {
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;

        /// <summary>
        /// ClearProfile alone is enough to make this false again.
        /// </summary>
        public bool Created => UserApproval && SelectedProfile != null;

        public bool UserApproval { get; private set; }

        private string _displayName;

        public string DisplayName
        {
            // Never null for callers: an unset name reads as an empty string.
            get => _displayName ?? "";
            private set => _displayName = value;
        }

        public Profile SelectedProfile { get; private set; }

        /// <summary>
        /// Refreshed from storage by Preload, TryMigrate and StoreProfile. RemoveProfile does not
        /// refresh it.
        /// </summary>
        public List<string> ProfileIds { get; private set; }

        public Setup(ISettingsManager settingsManager, ISecureStorage secureStorage)
        {
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
        }

        public void ClearProfile()
        {
            SelectedProfile = null;
        }

        public void AcceptUserApproval()
        {
            UserApproval = true;
            _settingsManager.HasUserApproval = true;
        }

        public void UpdateDisplayName(string displayName)
        {
            DisplayName = displayName;
            _settingsManager.DisplayName = displayName;
        }

        /// <summary>
        /// Expects a selected profile. The profile is rewritten under the key recomputed from the
        /// new provider's name.
        /// </summary>
        public void UpdateIdentityProvider(IdentityProvider provider)
        {
            SelectedProfile.UpdateIdentityProvider(provider);
            _secureStorage.StoreProfile(SelectedProfile.ExtractedId, SelectedProfile.ToJsonString());
        }

        public void Preload()
        {
            // Only reads state; selecting a profile is left to the caller.
            UserApproval = _settingsManager.HasUserApproval;
            DisplayName = _settingsManager.DisplayName;
            ProfileIds = _secureStorage.FetchProfileIds();
        }

        /// <summary>
        /// Turns the older single-server settings into a stored profile. It returns false when the
        /// URL or the provider setting is absent, when no provider can be read from the setting or
        /// the link, or when decoding fails with FormatException or ArgumentNullException.
        /// </summary>
        public bool TryMigrate()
        {
            try
            {
                var controllerUrl = _settingsManager.ControllerUrl;
                var customConfig = _secureStorage.GetSpaConfig();
                // The stored SPA config is base64 of UTF-8 JSON. Invalid base64 throws
                // FormatException, which the filter below turns into a false result.
                var customSpaConfig = customConfig == null ? null:Encoding.UTF8.GetString(Convert.FromBase64String(customConfig));
                var selectedProvider = _settingsManager.SelectedProvider;

                if (controllerUrl != null && selectedProvider != null)
                {
                    // A stored custom SPA config wins; otherwise the built-in one applies unless a
                    // profile link below supplies one.
                    SpaConfig spaConfig = customSpaConfig != null ? Serializer.ToObject<SpaConfig>(customSpaConfig, null) : SpaConfig.BuiltIn();
                    var provider = IdentityProvider.ParseIdentityProvider(selectedProvider);

                    // Normalizing splits any embedded profile configuration off into
                    // controllerConfig. The remaining URL is what the profile stores.
                    controllerUrl = UrlFormatter.NormalizedControllerUrl(controllerUrl.ToString(), out var controllerConfig);

                    if (!string.IsNullOrEmpty(controllerConfig))
                    {
                        Log.Info("Controller URL is a full profile link.");
                        var urlConfig = UrlFormatter.ParseUrlConfig(controllerConfig);
                        // The link's SPA replaces the default only when no custom config was
                        // stored.
                        if (string.IsNullOrEmpty(customSpaConfig) && urlConfig.Spa != null)
                        {
                            Log.Debug($"Overriding SPA: {urlConfig.Spa.Name}");
                            spaConfig = urlConfig.Spa;
                        }

                        // The link's provider name is used only when the provider setting could
                        // not be parsed.
                        if (provider == null && !string.IsNullOrEmpty(urlConfig.IdentityProviderName))
                        {
                            // Whether a preferred certificate name is set in settings decides
                            // between the two providers. Both take the link's provider name as
                            // name and display name.
                            var idpName = urlConfig.IdentityProviderName;
                            //Map the old certificate provider to the new certificate provider.
                            if (!string.IsNullOrEmpty(_settingsManager.PreferredAuthenticationCertificateName))
                            {
                                provider = new CertificateProvider(displayName: idpName, name: idpName);
                            }
                            else
                            {
                                //Map the old remember me provider to the new credentials provider.
                                provider = new CredentialProvider(idpName, idpName, true, new Credentials());
                            }
                        }
                    }

                    // Without a provider no profile can be stored; the caller then sets up the
                    // stored URL as a profile link, when it is one.
                    if (provider == null)
                    {
                        return false;
                    }

                    var controller = new ControllerUrl(controllerUrl, spaConfig);
                    // For host h and provider p, the name is "h-p".
                    var profileName = $"{controllerUrl.Host}-{provider?.Name}";
                    SelectedProfile = new Profile(profileName, controller, provider);
                    _secureStorage.StoreProfile(SelectedProfile.ExtractedId, SelectedProfile.ToJsonString());

                    // The old settings are cleared only after the profile is stored. An exception
                    // before this point leaves them in place for the next attempt.
                    _secureStorage.ClearSpaConfig();
                    _settingsManager.ControllerUrl = null;
                    _settingsManager.SelectedProvider = null;
                    ProfileIds = _secureStorage.FetchProfileIds();

                    return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentNullException)
            {
                // Only these two exception types become a false result; any other exception leaves
                // the method.
                Log.Error($"Restore invalid profile. {e.Message}.");
            }

            return false;
        }

        private Profile FetchProfile(string id)
        {
            var json = _secureStorage.LoadProfile(id);
            return Profile.CreateFromJson(json);
        }

        public void SetProfile(string id)
        {
            try
            {
                // On a decode or URL error the previous selection stays, and only an error is
                // logged.
                SelectedProfile = FetchProfile(id);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentNullException || e is UrlException)
            {
                Log.Error($"Restore invalid profile. {e.Message}.");
            }
        }

        public void RemoveProfile(string id)
        {
            _secureStorage.RemoveProfile(id);
        }

        public IList<Profile> FetchAllProfiles()
        {
            var ids = _secureStorage.FetchProfileIds();
            // Each id is loaded and parsed in turn, so a single unreadable entry makes the whole
            // call throw.
            return ids.Select(id => _secureStorage.LoadProfile(id)).Select(Profile.CreateFromJson).ToList();
        }

        private void SafeStoreProfile(Profile newProfile)
        {
            try
            {
                // The name check reads every stored profile and may change newProfile.Name before
                // the profile is stored.
                var existingProfiles = FetchAllProfiles();
                RenameIfExists(newProfile, existingProfiles);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentNullException || e is UrlException)
            {
                // An unreadable stored entry must not keep the new profile from being stored.
                Log.Error($"Stored profiles could not be read to check the new name. {e.Message}.");
            }

            try
            {
                // Storing, selecting and recording the id run in this order, so a failure while
                // storing leaves the selection unchanged.
                string id = newProfile.ExtractedId;
                _secureStorage.StoreProfile(id, newProfile.ToJsonString());
                SelectedProfile = newProfile;
                _settingsManager.Profile = id;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentNullException || e is UrlException)
            {
                Log.Error($"Restore invalid profile. {e.Message}.");
            }
        }

        private void RenameIfExists(Profile newProfile, IList<Profile> existingProfiles, int tryNumber = 0)
        {
            // Stops when no profile with a different ExtractedId has the same name, or after the
            // ninth rename. Example: if "h-p" is taken, try 0 appends "-1" to give "h-p-1". If
            // that is taken too, try 1 replaces "-1" with "-2", and so on.
            if (existingProfiles.Any(existingProfile => existingProfile.Name == newProfile.Name && existingProfile.ExtractedId != newProfile.ExtractedId) == false || tryNumber > 8)
            {
                return;
            }

            if (Regex.IsMatch(newProfile.Name, ".*-[0-9]$"))
            {
                newProfile.Name = newProfile.Name.Replace($"-{tryNumber}", $"-{tryNumber + 1}");
            }
            else
            {
                newProfile.Name += "-1";
            }

            RenameIfExists(newProfile, existingProfiles, tryNumber + 1);
        }

        /// <summary>
        /// Remember-me providers get the settings default before storing. For a certificate
        /// provider this sets RequiresPin to the inverse of that default.
        /// </summary>
        public void StoreProfile(string name, ControllerUrl controllerUrl, IdentityProvider identityProvider, string newCertificate)
        {
            if (identityProvider is IRememberMe provider)
            {
                provider.RememberMe = _settingsManager.DefaultRememberMe;
            }

            SafeStoreProfile(new Profile(name, controllerUrl, identityProvider));
            if (newCertificate != null)
            {
                // A CA certificate delivered with the profile is stored under the controller host.
                _secureStorage.StoreCaCertificate(controllerUrl.Url.Host, newCertificate);
            }

            // Outside service mode, stored credentials are removed after each profile is stored.
            if (!_settingsManager.IsService)
            {
                _secureStorage.RemoveCredentials();
            }
            ProfileIds = _secureStorage.FetchProfileIds();
        }

        public Profile FindProfile(Uri controllerUrl, string identityProviderName)
        {
            IList<Profile> profiles = FetchAllProfiles();
            foreach (Profile profile in profiles)
            {
                // Matches on Uri equality and the exact provider name. The first match wins, and
                // null is returned when nothing matches.
                if (profile.ControllerUrl.Url.Equals(controllerUrl) && profile.IdentityProvider.Name == identityProviderName)
                {
                    return profile;
                }
            }

            return null;
        }

        public void ClearRememberMe()
        {
            IdentityProvider identityProvider = SelectedProfile.IdentityProvider;
            // Providers without remember-me are left unchanged and are not rewritten.
            if (!(identityProvider is IRememberMe provider))
            {
                return;
            }

            provider.RememberMe = false;
            // Persists the changed provider through UpdateIdentityProvider.
            UpdateIdentityProvider(identityProvider);
        }
    }
}
