namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// What a gateway tells the client over the control channel, and the channel closing.
    /// </summary>
    public interface IControlChannelEvents
    {
        event DisplayMessageDelegate OnDisplayMessage;
        event OtpAuthenticationDelegate OnOtpAuth;
        event RenewPasswordDelegate OnEnterPassword;
        event ReasonDelegate OnReason;
        event TokenRenewalDelegate OnTokenRenewal;
        event TokenRevocationDelegate OnTokenRevocation;
        event SessionRemovedDelegate OnSessionRemoved;
        event ControlChannelClosedDelegate OnControlChannelClosed;
    }
}
