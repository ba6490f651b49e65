using System;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Client side of the control channel to a gateway.
    /// </summary>
    public interface IControlChannelClient : IDisposable
    {
        Connection Connection { get; }

        IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken,
            EntitlementToken entitlementToken);

        /// <summary>
        /// Only the tokens that changed are given; the others are null.
        /// </summary>
        IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken,
            EntitlementToken entitlementToken);
    }
}
