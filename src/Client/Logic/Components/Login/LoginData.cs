using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// Data of one sign-in, shared by the login, controller and site logic: the controller and
    /// identity provider of the selected profile, the on-boarding challenge when the controller
    /// asks for one, and prompts that wait until the signed-in user action logic exists.
    /// </summary>
    public class LoginData
    {
        public ControllerUrl ControllerUrl { get; set; }
        public IdentityProvider IdentityProvider { get; set; }
        public List<IConsumable> Consumables { get; } = new List<IConsumable>();

        /// <summary>
        /// Text of the on-boarding prompt; it may contain the RADIUS message placeholder.
        /// </summary>
        public string OnBoardingOtpMessage { get; set; }

        /// <summary>
        /// Set when the controller requires on-boarding with a second factor.
        /// </summary>
        public IOtpSeed OnBoardingOtpSeed { get; set; }
    }
}
