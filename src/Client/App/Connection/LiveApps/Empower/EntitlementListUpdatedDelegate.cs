using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	/// <summary>
	/// Raised with the entitlements of every site.
	/// </summary>
	public delegate void EntitlementListUpdatedDelegate(List<SiteEntitlements> siteEntitlements);
}
