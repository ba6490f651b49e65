/*
 * Applies configuration requests to the stored settings and reports what is stored.
 * ParseConfigureParams turns a ConfigurationContract into ConfiguratorParams, falling back to the
 * stored controller URL, then runs one parse step per setting in a fixed order. Each step returns
 * null when its input is absent, a failed result when the input is rejected, or writes through
 * IConfiguratorManager and returns a success result. GetConfig and RemoveConfig read and clear the
 * same store, with the controller URL host and identity provider taken from the selected profile
 * in Setup.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Shared.Client.Logic.Provider.Contracts;

namespace Shared.Service.Configurator
{
    public class ConfigureParser
    {
        /// <summary>
        /// Used as the Identifier of the entries that GetConfig returns.
        /// </summary>
        public const string ControllerUrlIdentifier = "controllerurl";
        public const string ProviderIdentifier = "identityprovider";
        public const string CredentialsIdentifier = "credentials";
        public const string AuthenticationCertificateIdentifier = "authenticationcertificatepath";

        private readonly IConfiguratorManager _configuratorManager;
        private readonly Setup _setup;

        public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
        {
            _configuratorManager = configuratorManager;
            _setup = setup;
        }

        /// <summary>
        /// Parses the supplied <paramref name="configurationContract"/> and stores configuration parameters.
        /// </summary>
        /// <param name="configurationContract">The <see cref="ConfigurationContract"/> holding configuration parameters.</param>
        /// <returns>A list of <see cref="ParseResultContract"/> representing the stored configuration parameters.</returns>
        public List<ParseResultContract> ParseConfigureParams(ConfigurationContract configurationContract)
        {
            // Without a stored controller URL the fallback is null, and the controller URL step is
            // skipped.
            var configuratorParams = ConfiguratorParams.ParseFromContract(configurationContract, _configuratorManager.ControllerUrl?.ToString());
            // The collection initializer runs the steps top to bottom, which matters twice:
            // ParseControllerUrl fills identityProviderName before ParseIdentityProviderName reads
            // it, and when both a certificate file and a local computer certificate name are
            // supplied, the local computer step runs last, so its store flag and preferred name
            // are the ones kept.
            var results = new List<ParseResultContract>
            {
                ParseCredentials(configuratorParams.Username, configuratorParams.Password),
                ParseControllerUrl(configuratorParams.ControllerUrl, out var identityProviderName),
                ParseIdentityProviderName(identityProviderName),
                ParseAuthenticationCertificate(configuratorParams.AuthenticationCertificatePath, configuratorParams.AuthenticationCertificatePassword),
                ParseLocalComputerCertificate(configuratorParams.LocalComputerCertificateName)
            };

            // Dropping nulls leaves only parameters that were supplied. Because the stored URL is
            // the fallback, a request with no controller URL still re-applies the stored one,
            // removing profiles and adding a result; an empty string in the request does not fall
            // back and skips that step.
            results.RemoveAll(contract => contract == null);
            return results;
        }

        /// <summary>
        /// Removes all configuration parameters stored in the <see cref="IConfiguratorManager"/>.
        /// </summary>
        public GenericContract RemoveConfig()
        {
            // The host is captured before the profiles are removed and handed to RemoveCaCert; it
            // is null when no profile or URL is selected.
            var urlHost = _setup.SelectedProfile?.ControllerUrl?.Url.Host;
            _configuratorManager.RemoveProfiles();
            _configuratorManager.RemoveProvider();
            _configuratorManager.RemoveControllerUrl();
            _configuratorManager.RemoveCaCert(urlHost);
            _configuratorManager.RemoveCredentials();
            _configuratorManager.RemoveAuthenticationCertificateName();
            // Success is reported without checking the outcome of any removal call.
            return new GenericContract
            {
                Success = true
            };
        }

        /// <summary>
        /// Retrieves all configuration parameters stored in the <see cref="IConfiguratorManager"/>.
        /// </summary>
        /// <returns>A <see cref="StoredConfigurationContract"/> instance representing all configuration parameters stored in the <see cref="IConfiguratorManager"/>.</returns>
        public StoredConfigurationContract GetConfig(bool ignoreAuthenticationParameters)
        {
            // Controller URL and provider entries are always present, in that order; credentials
            // and certificate entries follow only when authentication parameters are not ignored.
            var configs = new List<ConfigurationInformationContract>
            {
                GetControllerUrlResponse(),
                GetProviderResponse()
            };
            
            if (!ignoreAuthenticationParameters)
            {
                configs.Add(GetCredentialsResponse());
                configs.Add(GetAuthenticationCertificateResponse());
            }

            return new StoredConfigurationContract
            {
                Configs = configs
            };
        }

        public ConfigurationInformationContract GetControllerUrlResponse()
        {
            var contract = new ConfigurationInformationContract
            {
                Identifier = ControllerUrlIdentifier,
                Configured = false,
                Response = "Controller URL is not configured"
            };

            // Only the host of the selected profile's URL is reported, not the full URL.
            var configuredUrl = _setup.SelectedProfile?.ControllerUrl?.Url.Host;
            if (string.IsNullOrEmpty(configuredUrl))
            {
                return contract;
            }

            contract.Configured = true;
            contract.Response = "Controller URL is set to '" + configuredUrl + "'";
            contract.Value = configuredUrl;

            return contract;
        }

        public ConfigurationInformationContract GetProviderResponse()
        {
            var contract = new ConfigurationInformationContract
            {
                Identifier = ProviderIdentifier,
                Configured = false,
                Response = "Identity provider is not configured"
            };
            var identityProviderId = _setup.SelectedProfile?.IdentityProvider?.Name;
            if (string.IsNullOrEmpty(identityProviderId))
            {
                return contract;
            }

            contract.Configured = true;
            contract.Response = "Identity provider is set to '" + identityProviderId + "'";
            contract.Value = identityProviderId;
            return contract;
        }

        private ConfigurationInformationContract GetCredentialsResponse()
        {
            var contractResponse = new ConfigurationInformationContract
            {
                Identifier = CredentialsIdentifier,
                Configured = false
            };

            var credentials = _configuratorManager.GetCredentials();
            // && binds tighter than ||, so this is null credentials, or both username and password
            // empty.
            if (credentials == null || string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password))
            {
                contractResponse.Response = "Neither username nor password is configured";
                return contractResponse;
            }

            if (!string.IsNullOrEmpty(credentials.Username) && !string.IsNullOrEmpty(credentials.Password))
            {
                contractResponse.Configured = true;
                contractResponse.Response = "Username is set to '" + credentials.Username + "' and password exists";
                return contractResponse;
            }

            if (!string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password))
            {
                contractResponse.Response = "Username is set to '" + credentials.Username + "' but no password exists";
                return contractResponse;
            }

            // Reached only for a password without a username: Configured stays false and Response
            // keeps its default empty string.
            return contractResponse;
        }
        
        private ConfigurationInformationContract GetAuthenticationCertificateResponse()
        {
            var contractResponse = new ConfigurationInformationContract
            {
                Identifier = AuthenticationCertificateIdentifier,
                Configured = false,
                Response = "Authentication certificate is not configured"
            };

            var preferredCertificateName = _configuratorManager.PreferredAuthenticationCertificateName;
            // Configured needs both a preferred name and a certificate returned by the manager;
            // either missing reports not configured.
            if (string.IsNullOrEmpty(preferredCertificateName) || _configuratorManager.GetAuthenticationCert() == null)
                return contractResponse;

            contractResponse.Configured = true;
            contractResponse.Value = preferredCertificateName;
            contractResponse.Response = $"Authentication certificate with name '{preferredCertificateName}' is configured";

            return contractResponse;
        }

        private ParseResultContract ParseCredentials(string username, string password)
        {
            var isUsernameEmpty = string.IsNullOrEmpty(username);
            var isPasswordEmpty = string.IsNullOrEmpty(password);
            // Omitting both is not an error; the step is left out of the results.
            if (isUsernameEmpty && isPasswordEmpty)
            {
                Log.Debug("Username and password missing");
                return null;
            }

            // Exactly one of the two supplied is rejected, and nothing is stored.
            if (isUsernameEmpty || isPasswordEmpty)
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = "Both username and password parameter are required to set credentials"
                };
            }

            var credentials = new Credentials(username, password);
            _configuratorManager.StoreCredentials(credentials);
            return new ParseResultContract
            {
                Success = true,
                Response = "Credentials for username '" + username + "' set"
            };
        }

        private ParseResultContract ParseControllerUrl(string controllerUrl,
            out string identityProviderName)
        {
            // Assigned first so every early return leaves it null, which makes the identity
            // provider step return null as well.
            identityProviderName = null;

            if (string.IsNullOrEmpty(controllerUrl))
            {
                Log.Debug("Controller URL missing");
                return null;
            }
            
            try
            {
                // Validation runs before anything is changed; a UrlException is caught below and
                // leaves the existing profiles and URL untouched.
                var sanitizedUrl = UrlFormatter.ValidateControllerUrl(controllerUrl, 
                    out UrlConfigContract urlConfig);
                
                // Remove all previous profiles to be able to create a new one with updated controller url
                _configuratorManager.RemoveProfiles();
                // The provider name comes from the parsed URL and is only reported by the next
                // step, not stored here.
                identityProviderName = urlConfig.IdentityProviderName;
                _configuratorManager.ControllerUrl = new Uri(controllerUrl);
                
                return new ParseResultContract
                {
                    Success = true,
                    Response = "Controller URL is set to '" + sanitizedUrl.Host + "'"
                };
            }
            catch (UrlException e)
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = e.Message
                };
            }

        }

        /// <summary>
        /// Stores nothing; it only adds a result for the name found in the controller URL.
        /// </summary>
        private ParseResultContract ParseIdentityProviderName(string identityProviderName)
        {
            if (string.IsNullOrEmpty(identityProviderName))
            {
                Log.Debug("Identity Provider Name missing");
                return null;
            }

            return new ParseResultContract
            {
                Success = true,
                Response = "Identity Provider is set to '" + identityProviderName + "'"
            };
        }

        private ParseResultContract ParseAuthenticationCertificate(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            if (string.IsNullOrEmpty(authenticationCertificatePath))
            {
                Log.Debug("Authentication certificate path missing");
                return null;
            }
            
            // A missing file is reported before the manager is asked to load it.
            if(!System.IO.File.Exists(authenticationCertificatePath))
                return new ParseResultContract
                {
                    Success = false,
                    Response = $"Could not locate certificate for path '{authenticationCertificatePath}'"
                };
            
            try
            {
                // The manager returns the name of the stored certificate; a CryptographicException
                // from loading or storing becomes a failed result instead of escaping.
                var certName = _configuratorManager.StoreAuthenticationCert(
                    authenticationCertificatePath, authenticationCertificatePassword);
                _configuratorManager.PreferredAuthenticationCertificateName = certName;
                // Switches authentication to the file certificate, undoing an earlier choice of
                // the local computer store.
                _configuratorManager.UseLocalComputerCertificateStore = false;
                
                return new ParseResultContract
                {
                    Success = true,
                    Response = $"Authentication certificate is set to '{certName}'"
                }; 
            }
            catch (CryptographicException e)
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = e.Message
                };
            }
        }
        
        private ParseResultContract ParseLocalComputerCertificate(string localComputerCertificateName)
        {
            if (string.IsNullOrEmpty(localComputerCertificateName))
            {
                Log.Debug("Local Machine certificate name is missing");
                return null;
            }

            var certificates = _configuratorManager.GetLocalComputerCertificates();
            // Names are matched with ordinal, case-sensitive equality; on a miss the response
            // lists every available certificate, each in square brackets.
            var certificateFound = certificates.Exists(cert => cert.Name == localComputerCertificateName);
            if (!certificateFound)
                return new ParseResultContract
                {
                    Success = false,
                    Response = $"Authentication certificate '{localComputerCertificateName}' could not be found in local computer certificate store. Certificates available for authentication: {string.Join(", ", certificates.Select(cert => $"[{cert}]"))}"
                };
            
            // Only set after the name is confirmed to exist in the store.
            _configuratorManager.UseLocalComputerCertificateStore = true;
            _configuratorManager.PreferredAuthenticationCertificateName = localComputerCertificateName;

            return new ParseResultContract
            {
                Success = true,
                Response = $"Authentication certificate is set to '{localComputerCertificateName}' in local computer certificate store"
            };
        }
    }
}
