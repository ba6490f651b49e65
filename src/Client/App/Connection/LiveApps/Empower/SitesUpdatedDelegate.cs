using System.Collections.Generic;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	/// <summary>
	/// Raised with the current sites; unlike the action center's event of the same name it carries them.
	/// </summary>
	public delegate void SitesUpdatedDelegate(List<Site> sites);
}
