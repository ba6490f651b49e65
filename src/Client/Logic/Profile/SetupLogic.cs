/*
 * SetupLogic wraps one Setup and serializes changes to it. Public operations raise
 * OnSetupWillBeUpdated and enqueue an unstarted Task. Process, called repeatedly with the current
 * time, runs one queued task per call on the calling thread and then raises OnSetupUpdated.
 * RetrieveSetup loads stored profiles and picks a default; when none exist it migrates old
 * settings or queues profile creation from configured links. In service mode with an empty queue,
 * Process retries RetrieveSetup on a timeout, and it returns true once the queue is empty and the
 * setup is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Client.Logic.Profile
{
    public class SetupLogic
    {
        private readonly Setup _currentSetup;
        private readonly ISettingsManager _settingsManager;
        private readonly IControllerLoginApi _controllerLoginApi;
        /// <summary>
        /// Retry delay for service mode. It starts inactive, is armed again after each retry and is
        /// reset when a profile is created.
        /// </summary>
        private readonly Timeout _headlessRetryTimeout;

        public delegate void SetupWillBeUpdated();

        public delegate void SetupUpdated();

        public event SetupWillBeUpdated OnSetupWillBeUpdated;
        public event SetupUpdated OnSetupUpdated;

        /// <summary>
        /// Tasks here are created but not started and run only when Process dequeues them. Awaiters
        /// returned by the public methods therefore complete during a later Process call.
        /// </summary>
        private readonly Queue<Task> _taskProcessingQueue = new Queue<Task>();
        /// <summary>
        /// Set when InitializeSetup queues profile creation from configured links.
        /// </summary>
        public bool WillMigrate = false;

        public SetupLogic(ISettingsManager settingsManager, ISecureStorage secureStorage,
            IControllerLoginApi controllerLoginApi)
        {
            _settingsManager = settingsManager;
            _currentSetup = new Setup(settingsManager, secureStorage);
            _controllerLoginApi = controllerLoginApi;
            _headlessRetryTimeout = new TimeoutIncreasing(last: 1f, max: 30f, Timeout.Behavior.Inactive);
        }

        public Setup RetrieveSetup(Action<Exception> createProfileErrorHandler = null)
        {
            _currentSetup.Preload();
            var ids = _currentSetup.ProfileIds;
            var selectedProfileId = _settingsManager.Profile;
            // With no stored profiles the setup is initialized. Otherwise a missing or unknown
            // selected id falls back to the first stored id, which is saved to settings as the new
            // selection.
            if (!ids.Any())
            {
                InitializeSetup(createProfileErrorHandler);
            }
            else
            {
                if(!ids.Contains(selectedProfileId))
                {
                    var defaultProfile = ids.First();
                    _settingsManager.Profile = defaultProfile;
                    selectedProfileId = defaultProfile;
                }
                _currentSetup.SetProfile(selectedProfileId);
            }

            // Raised on every call, including from inside a queued task when RemoveProfile calls
            // back in.
            OnSetupWillBeUpdated?.Invoke();

            return _currentSetup;
        }

        private void InitializeSetup(Action<Exception> createProfileErrorHandler)
        {
            Log.Info("No profiles found. Attempting to migrate from older settings.");
            // When migration stored a profile, nothing else happens here.
            var migrated = _currentSetup.TryMigrate();
            if (migrated)
            {
                Log.Info("Nothing to migrate.");
            }
            else
            {
                Log.Info("Retrieving stored setup.");
                var profilesList = new List<string>();
                var defaultProfiles = _settingsManager.DefaultProfiles;
                var controllerUrl = _settingsManager.ControllerUrl;
                // A default profile is kept only if CheckProfile finds an absolute URL with
                // embedded configuration.
                if (defaultProfiles != null && defaultProfiles.Any())
                {
                    foreach (var profile in defaultProfiles)
                    {
                        var uri = CheckProfile(profile);
                        if (uri != null)
                        {
                            profilesList.Add(profile);
                        }
                    }
                }

                // The stored controller URL is added as well when it carries embedded
                // configuration.
                var embeddedConfig = UrlFormatter.GetUrlConfig(controllerUrl);
                if (!string.IsNullOrEmpty(embeddedConfig))
                {
                    profilesList.Add(controllerUrl.ToString());
                }
                if(!profilesList.Any())
                {
                    Log.Info("No setup is stored.");
                    return;
                }

                Log.Info("Found stored Controller URL includes config.");
                WillMigrate = true;
                // Each link is queued through CreateProfile, so the profiles are created by later
                // Process calls, in list order.
                foreach (var profile in profilesList)
                {
                    CreateProfile(profile, createProfileErrorHandler);
                }
            }

        }

        private static Uri CheckProfile(string url)
        {
            // Empty strings, relative URLs and URLs without embedded configuration all yield null.
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return null;
            }

            var embeddedConfig = UrlFormatter.GetUrlConfig(uri);
            if (string.IsNullOrEmpty(embeddedConfig))
            {
                Log.Info("No setup is stored.");
                return null;
            }

            return uri;
        }

        public TaskAwaiter AcceptUserApproval()
        {
            // Queued like the other changes, so approval is recorded only when Process runs the
            // task.
            var task = new Task(() => { _currentSetup.AcceptUserApproval(); });
            _taskProcessingQueue.Enqueue(task);
            return task.GetAwaiter();
        }

        public void SetDisplayName(string displayName)
        {
            // An invalid name throws before anything changes. A valid name is stored in normalized
            // form, and OnSetupUpdated fires at once without going through the queue.
            if (!DisplayNameValidation.Validate(displayName, out var normalized, out var error))
            {
                throw new Exceptions.ErrorMessageException(error.Message);
            }

            _currentSetup.UpdateDisplayName(normalized);
            OnSetupUpdated?.Invoke();
        }

        public Profile FindProfile(Uri controllerUrl, string identityProviderName) => _currentSetup.FindProfile(controllerUrl, identityProviderName);

        public TaskAwaiter CreateProfile(string url, Action<Exception> errorHandler = null)
        {
            OnSetupWillBeUpdated?.Invoke();

            // Inside the task, the URL is validated and split into a controller URL and link
            // configuration. The login API is then reset and initialized against the controller,
            // which yields the provider and any new CA certificate, and the profile is stored.
            var task = new Task(() =>
            {
                Log.Info("New Controller URL received.");

                try
                {
                    var uri = UrlFormatter.ValidateControllerUrl(url, out var urlConfig);

                    var controllerUrl = new Components.Controller.Types.ControllerUrl(uri, urlConfig.Spa);
                    _controllerLoginApi.CleanUp();
                    _controllerLoginApi.InitializeController(controllerUrl, urlConfig.CaFingerprint, urlConfig.IdentityProviderName, out var identityProvider, out var newCertificate);

                    // The link's profile name wins; otherwise the name is "host-provider".
                    var profileName = urlConfig.ProfileName ?? $"{uri.Host}-{identityProvider.Name}";

                    _currentSetup.StoreProfile(profileName, controllerUrl, identityProvider, newCertificate);
                    _headlessRetryTimeout.Reset();
                }
                catch (UrlException e)
                {
                    // URL errors go to the handler and are rethrown as ErrorMessageException with
                    // the user-friendly text. Other exception types pass through unchanged.
                    errorHandler?.Invoke(e);
                    Log.Info(e.Message);
                    throw new Exceptions.ErrorMessageException(e.UserFriendlyError);
                }
                catch (Exceptions.ErrorMessageException e)
                {
                    errorHandler?.Invoke(e);
                    throw;
                }
            });

            // An exception inside the task faults the task instead of escaping Process. It
            // surfaces when the awaiter's result is read.
            _taskProcessingQueue.Enqueue(task);
            return task.GetAwaiter();
        }

        public TaskAwaiter SetProfile(string profileId, ILoginAction loginAction)
        {
            Log.Info("Changing profile.");

            OnSetupWillBeUpdated?.Invoke();

            var task = new Task(() =>
            {
                _controllerLoginApi.CleanUp();

                _currentSetup.SetProfile(profileId);
                _settingsManager.Profile = profileId;
                Log.Info($"Profile changed to {_currentSetup.SelectedProfile.Name}");
            });

            // The login submission below runs right away on this call, before Process runs the
            // queued profile change.
            _taskProcessingQueue.Enqueue(task);
            
            //Handle associated login
            loginAction.SubmitWithLinks(true, false);

            return task.GetAwaiter();
        }

        public TaskAwaiter RemoveProfile(string profileId, ILoginAction loginAction)
        {
            OnSetupWillBeUpdated?.Invoke();

            var task = new Task(() =>
            {
                _controllerLoginApi.CleanUp();

                _currentSetup.RemoveProfile(profileId);
                _currentSetup.ClearProfile();

                // Running RetrieveSetup again selects the first remaining profile. When none is
                // left it starts initialization, which may queue more tasks.
                RetrieveSetup();
            });

            _taskProcessingQueue.Enqueue(task);

            //Handle associated login
            loginAction.SubmitWithLinks(true, false);

            return task.GetAwaiter();
        }

        public bool Process(Time currentTime)
        {
            // At most one task runs per call, and OnSetupUpdated fires after it even if the task
            // faulted.
            if (_taskProcessingQueue.Count > 0)
            {
                var task = _taskProcessingQueue.Dequeue();
                task.RunSynchronously();

                OnSetupUpdated?.Invoke();
            }
            else if (_settingsManager.IsService)
            {
                // In service mode with an empty queue, setup is retried each time the timeout runs
                // out. The timeout is rearmed before the retry.
                if(!_headlessRetryTimeout.HasTimedOut(currentTime))
                {
                    return false;
                }

                _headlessRetryTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                RetrieveSetup();
            }

            // True only when nothing is queued and the setup has both approval and a selected
            // profile.
            return _taskProcessingQueue.Count == 0 && _currentSetup.Created;
        }
    }
}
