/*
 * Serves the JSON-RPC methods the gateway calls on the client, each bound by its JsonRpcMethod
 * name. Each handler deserialises its JToken parameter into a contract with ConvertToContract and
 * drops the message with a warning if that yields null. It then builds a domain object and passes
 * it to the IControlChannelRemedyEvents receiver. The remedy messages share a RemedyProperties
 * built from the claim suffix, a provider id and a name chosen by ParseRemedyName. app-update is
 * the exception: it takes a JObject and converts it straight to a dictionary of apps with no null
 * check.
 */
using System;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService
    {
        private readonly IControlChannelRemedyEvents _receiver;

        /// <summary>
        /// All incoming gateway calls end in this receiver; the service keeps no other state.
        /// </summary>
        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
        {
            _receiver = receiver;
        }

        [JsonRpcMethod("display-message")]
        public void DisplayMessage(JToken token)
        {
            if (!ConvertToContract(token, out DisplayMessageContract displayMessageContract))
            {
                return;
            }

            Log.Debug($"Display Message '{displayMessageContract.Message}'");
            _receiver.HandleDisplayMessage(new RemedyDisplayMessage(displayMessageContract.Message, displayMessageContract.ActionIdentifier));
        }

        [JsonRpcMethod("otp-authentication")]
        public void OtpAuthentication(JToken token)
        {
            if (!ConvertToContract(token, out OtpContract otpContract))
            {
                return;
            }

            Log.Debug($"On Otp '{otpContract.ProviderId}'");
            // ProviderId must be a GUID string, because new Guid parses it here and throws on any
            // other format.
            _receiver.HandleOtp(new RemedyOtp(
                otpContract.Message,
                new RemedyProperties(otpContract.ClaimSuffix, new Guid(otpContract.ProviderId),
                    ParseRemedyName(otpContract)), otpContract.ActionIdentifier));
        }

        [JsonRpcMethod("password-authentication")]
        public void PasswordAuthentication(JToken token)
        {
            if (!ConvertToContract(token, out PasswordAuthenticationContract passwordAuthenticationContract))
            {
                return;
            }

            Log.Debug($"On EnterPassword '{passwordAuthenticationContract.Message}'");
            // Here ProviderId goes into RemedyProperties as it stands, with no Guid parsing,
            // unlike the OTP handler.
            _receiver.HandleEnterPassword(new RemedyEnterPassword(passwordAuthenticationContract.Message,
                new RemedyProperties(passwordAuthenticationContract.ClaimSuffix,
                    passwordAuthenticationContract.ProviderId, ParseRemedyName(passwordAuthenticationContract)), passwordAuthenticationContract.ActionIdentifier));
        }

        [JsonRpcMethod("reason")]
        public void Reason(JToken token)
        {
            if (!ConvertToContract(token, out ReasonContract reasonContract))
            {
                return;
            }

            Log.Debug($"On Reason '{reasonContract.Message}'");
            // A reason remedy carries no provider, so Guid.Empty is supplied as the provider id.
            _receiver.HandleReason(new RemedyReason(reasonContract.Message,
                new RemedyProperties(reasonContract.ClaimSuffix, Guid.Empty, ParseRemedyName(reasonContract)), reasonContract.ActionIdentifier));
        }

        [JsonRpcMethod("token-renewal-notification")]
        public void TokenRenewalNotification(JToken token)
        {
            if (!ConvertToContract(token, out TokenRenewalNotificationContract tokenRenewalNotificationContract))
            {
                return;
            }

            Log.Debug($"On Token renewal notification '{tokenRenewalNotificationContract.Id}'");
            // The renewal only names the token id and time left; what happens to the token is
            // decided by the receiver.
            _receiver.HandleTokenRenewal(
                new TokenRenewal(tokenRenewalNotificationContract.Id, tokenRenewalNotificationContract.TimeLeft));
        }

        [JsonRpcMethod("token-revocation")]
        public void TokenRevocation(JToken token)
        {
            if (!ConvertToContract(token, out TokenRevocationContract tokenRevocationContract))
            {
                return;
            }

            Log.Debug($"On Token revocation notification '{tokenRevocationContract.Id}'");
            _receiver.HandleTokenRevocation(new TokenRevocation(tokenRevocationContract.Id, tokenRevocationContract.Reason, tokenRevocationContract.TimeLeft));
        }

        [JsonRpcMethod("session-removed")]
        public void SessionRemoved(JToken token)
        {
            if (!ConvertToContract(token, out SessionRemovedContract sessionRemovedNotificationContract))
            {
                return;
            }

            Log.Debug($"On Session removed notification '{sessionRemovedNotificationContract.Reason}'");
            _receiver.HandleSessionRemoved(new SessionRemoved(sessionRemovedNotificationContract.Reason));
        }

        [JsonRpcMethod("app-update")]
        public void AppUpdate(JObject apps)
        {
            // The check avoids serialising the whole app payload to JSON when debug logging is
            // off.
            if(Log.IsDebugEnabled)
            {
                Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
            }
            // Each top-level property name of the JSON object becomes a dictionary key and its
            // value an AppContract.
            var appContracts = apps.ToObject<System.Collections.Generic.Dictionary<string, AppContract>>();
            _receiver.HandleAppUpdate(new AppsContract { Apps = appContracts });
        }

        /// <summary>
        /// Name wins when it has text; for example, a null or empty Name with DisplayName "Mail"
        /// yields "Mail". If both are empty, DisplayName is returned as it is.
        /// </summary>
        private static string ParseRemedyName(RemedyContract contract)
        {
            return !string.IsNullOrEmpty(contract.Name) ? contract.Name : contract.DisplayName;
        }

        /// <summary>
        /// ToObject with a reference-type contract gives null for a JSON null payload, which is the
        /// case reported as false so the caller returns without forwarding anything.
        /// </summary>
        private static bool ConvertToContract<T>(JToken token, out T convertedContract)
        {
            convertedContract = token.ToObject<T>();
            if (convertedContract != null)
            {
                return true;
            }

            Log.Warn("Failed to convert remedy contract.");
            return false;
        }
    }
}
