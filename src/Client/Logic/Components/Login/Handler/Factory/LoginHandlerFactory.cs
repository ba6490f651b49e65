/*
 * Holds the services the login steps need and hands them to each step it builds.
 * CreateLoginHandler lets the IdentityProvider on the LoginData build its own step, so the step's
 * type depends on the provider, not on this class. CreateOnBoardingHandler picks the step from the
 * type of the on-boarding seed. LoginLogic calls the first at the start and after leaving
 * on-boarding, and calls the second when a seed is set.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler.Factory
{
    /// <summary>
    /// Creates the login steps of a sign-in: the selected identity provider's own step and the
    /// on-boarding step that matches the challenge the controller sent.
    /// </summary>
    public class LoginHandlerFactory
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ActionCenter _actionCenter;
        private readonly ControllerLoginApi _controllerLoginApi;
        /// <summary>
        /// Only the FIDO2 on-boarding step receives this.
        /// </summary>
        private readonly IFIDO2Communication _fido2Communication;

        public LoginHandlerFactory(ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager,
            ISecureStorage secureStorage, ActionCenter actionCenter, ControllerLoginApi controllerLoginApi,
            IFIDO2Communication fido2Communication)
        {
            _providerHandlerFactory = providerHandlerFactory;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _actionCenter = actionCenter;
            _controllerLoginApi = controllerLoginApi;
            _fido2Communication = fido2Communication;
        }

        public ILoginHandler CreateLoginHandler(LoginData loginData)
        {
            // loginData.IdentityProvider must be set; the factory does no check of its own.
            return loginData.IdentityProvider.CreateLoginHandler(_actionCenter, _controllerLoginApi,
                _providerHandlerFactory, _settingsManager, _secureStorage, loginData);
        }

        /// <summary>
        /// Push and FIDO2 challenges get their own steps; any other challenge asks for a typed
        /// code.
        /// </summary>
        public ILoginHandler CreateOnBoardingHandler(LoginData loginData)
        {
            // Type patterns never match null, so a null seed also falls to default and gets the
            // typed-code step.
            switch (loginData.OnBoardingOtpSeed)
            {
                case PushOtp _:
                    return new OnBoardingOtpPushLoginHandler(_actionCenter, _controllerLoginApi, loginData);
                case FIDO2Otp _:
                    return new OnBoardingOtpFIDO2LoginHandler(_actionCenter, _controllerLoginApi, _fido2Communication,
                        loginData);
                default:
                    return new OnBoardingOtpLoginHandler(_actionCenter, _controllerLoginApi, loginData);
            }
        }
    }
}
