/*
 * Builds the contract for the connected screen from a ModelData snapshot. GetContract maps sites
 * and app shortcuts directly, filters user actions through GetUserActionContracts, and keeps only
 * the entitlements of connected sites. CreateContract also changes each action it converts: it
 * clears ShowFullscreen and ErrorMessage after copying them. Because of that, the order and
 * selection of calls decide which actions get reset. The setup part comes from the shared
 * EmpowerOutgoingContractLogic helper used by the other views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data
{
    public class ConnectedView
    {
        private readonly EmpowerActionCenter _empowerActionCenter;

        public ConnectedView(EmpowerActionCenter empowerActionCenter)
        {
            _empowerActionCenter = empowerActionCenter;
        }

        /// <summary>
        /// Copies the common fields, then adds type-specific fields through independent type
        /// checks, so an action matching several types gets every matching block. Error messages
        /// are joined with " - " after dropping nulls: messages "A", null, "B" give "A - B", and no
        /// messages give an empty string.
        /// </summary>
        private UserActionDataContract CreateContract(IUserAction action)
        {
            var contract = new UserActionDataContract
            {
                Type = action.Type,
                Message = action.Message,
                Source = action.Source,
                ErrorMessage =
                    string.Join(" - ",
                        action.GetErrorMessages().Where(err => err != null).Select(err => err.Message)),
                Id = action.Id,
                Processing = action.Processing,
                Success = action.ShowSuccessfulCheck,
                Show = action.ShowFullscreen
            };
            // Show was already copied into the contract, so resetting it here makes the fullscreen
            // request reach the view only once unless something sets it again.
            action.ShowFullscreen = false;
            action.ErrorMessage = null;

            if (action is RenewSamlTokenAction renewSamlToken)
            {
                contract.ProviderName = renewSamlToken.Name;
            }
            
            if (action is EnterPasswordSamlAction enterPasswordSaml)
            {
                contract.ProviderName = enterPasswordSaml.Name;
            }

            if (action is OtpAction otpAction)
            {
                // The barcode, secret and URL are only sent for code-based OTP; FIDO2 and push
                // actions leave these contract fields unset.
                if (!otpAction.FIDO2 && !otpAction.Push) {
                    contract.Barcode = otpAction.Barcode;
                    contract.Secret = otpAction.Secret;
                    contract.OtpUrl = otpAction.OtpUrl;
                }
            }

            if (action is NewClientUpdateAction updateAction)
            {
                contract.IsDownloading = updateAction.IsDownloading;
                contract.IsInformed = updateAction.IsInformed;
                contract.UpdateLink = updateAction.UpdateLink;
                contract.RedHatSeven = updateAction.RedHatSeven;
            }

            if (action is PasswordExpirationAction expiringAction)
            {
                // RoundtripKind keeps any offset or UTC marker in the timestamp, and
                // ToUniversalTime then compares it with UtcNow. Partial days are rounded up: 2.3
                // days remaining becomes "3". If parsing fails, the error is logged and
                // ExpirationDays is left unset.
                if (DateTime.TryParse(expiringAction.ExpirationTimestamp, null, DateTimeStyles.RoundtripKind,
                    out var expiration)) {
                    var days = Math.Ceiling((expiration.ToUniversalTime() - DateTime.UtcNow).TotalDays).ToString();
                    contract.ExpirationDays = days;
                } else {
                    Log.Error("Could not parse datetime: " + expiringAction.ExpirationTimestamp);
                }
            }

            return contract;
        }

        private List<UserActionDataContract> GetUserActionContracts(IReadOnlyCollection<IUserAction> userActions)
        {
            // When any renew action is present, only actions whose Prioritized equals true are
            // converted. For example, a prioritized renew action plus an unprioritized update
            // action yields only the renew contract. Actions that are filtered out never pass
            // through CreateContract, so their ShowFullscreen and ErrorMessage stay untouched.
            var containsRenewActions =
                userActions.ToList().Where(action => action is IRenewUserAction).ToList().Count > 0;

            return containsRenewActions
                ? userActions.Where(action => action.Prioritized == true).Select(CreateContract).ToList()
                : userActions.Select(CreateContract).ToList();
        }

        private List<EntitlementDataContract> GetEntitlementsContracts(
            List<Shared.Client.Tokens.SiteEntitlements> siteEntitlementsList, List<Vpn.Site> sites)
        {
            var resultEntitlements = new List<EntitlementDataContract>();
            // A null list yields an empty result rather than null.
            if (siteEntitlementsList == null) {
                return resultEntitlements;
            }

            // Sorting a copy leaves the model's outer list order unchanged. The sort uses the
            // default comparer of SiteEntitlements.
            siteEntitlementsList = siteEntitlementsList.ToList();
            siteEntitlementsList.Sort();

            // A site's entitlements are included only if a site with the same Name exists in sites
            // and is Connected; a name with no matching site is treated as not connected. This
            // query is lazy and runs during the foreach.
            var connectedEntitlements = siteEntitlementsList.Where(siteEnt => sites.Find(site => site.Name == siteEnt.Name)?.Connected ?? false);
            foreach (var siteEntitlements in connectedEntitlements) {
                // This sorts the inner Entitlements list in place, so the model's own list is
                // reordered as well. The following ToList iterates over a copy.
                siteEntitlements.Entitlements.Sort();
                foreach (var entitlement in siteEntitlements.Entitlements.ToList()) {
                    var entitlementDataContract = new EntitlementDataContract {
                        Name = entitlement.Name,
                        Site = siteEntitlements.Name,
                        Actions = entitlement.Actions
                            .Select(action => new EntitlementActionDataContract {
                                Action = action.Action,
                                Hosts = action.Hosts,
                                Ports = action.Ports,
                                Subtype = action.Subtype,
                                Types = action.Types
                            }).ToList(),
                        Conditions = entitlement.Conditions
                    };
                    resultEntitlements.Add(entitlementDataContract);
                }
            }

            return resultEntitlements;
        }

        public ConnectedDataContract GetContract(ModelData model)
        {
            var sites = model.Sites.Select(site => new SitesDataContract {
                Name = site.Name,
                Connected = site.Connected,
                ShortName = site.ShortName,
                Description = site.Description,
                Gateway = site.Gateway,
                EntitlementCount = site.EntitlementCount
            }).ToList();

            var userActions = GetUserActionContracts(model.UserActions);

            // If AppShortcuts is null, the contract's list is null rather than empty, and the same
            // holds for each shortcut's Remedies. IsConnecting is the inverse of IsConnected.
            var appShortcuts = model.AppShortcuts?.Select(shortcut =>
                new AppShortcutContract {
                    Id = shortcut.Id,
                    Name = shortcut.Name,
                    Description = shortcut.Description,
                    BlockedDescription = shortcut.BlockedDescription,
                    SiteName = shortcut.SiteName,
                    SiteShortName = shortcut.SiteShortName,
                    EntitlementName = shortcut.EntitlementName,
                    Uri = shortcut.Uri,
                    ColorCode = shortcut.IconColor,
                    IsAvailable = shortcut.IsAvailable,
                    IsConnecting = !shortcut.IsConnected,
                    Remedies = shortcut.Remedies?.Select(remedy =>
                        new AppShortcutRemedyContract {
                            Name = remedy.Params.Properties.DisplayName,
                            Type = remedy.Type,
                            Active = remedy.Active
                        }).ToList()
                }).ToList();

            var entitlements = GetEntitlementsContracts(model.SiteEntitlements, model.Sites);

            return new ConnectedDataContract {
                Sites = sites,
                UserActions = userActions,
                AppShortcuts = appShortcuts,
                Entitlements = entitlements,
                Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_empowerActionCenter)
            };
        }
    }
}
