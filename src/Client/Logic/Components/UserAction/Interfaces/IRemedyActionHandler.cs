using System;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Sends the user's answers to remedies to the controller, which gives a new claims token.
    /// </summary>
    public interface IRemedyActionHandler
    {
        /// <summary>
        /// Null when no identity provider has that id.
        /// </summary>
        IdentityProvider FetchIdentityProviderById(Guid providerId);

        /// <summary>
        /// Throws ErrorMessageException, or RadiusReinitializeException when the RADIUS challenge
        /// must start again. A result that arrives after canceled was set is dropped.
        /// </summary>
        void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation otpInfo, ref bool canceled);

        bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);

        bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out ErrorMessage errorMessage);
    }
}
