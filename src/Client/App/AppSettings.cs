/*
 * Mutable holder for the client's start-up flags and client type around a fixed Setup. ToString
 * logs the flags, the client type and the setup's display name, but not AutoSaml.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Profile;

namespace Shared.Client.App
{
	public class AppSettings
	{
		public bool AutoStart { get; set; }
		public bool AutoSaml { get; set; }
		public ClientType ClientType { get; set; }
		public Setup Setup { get; }

		public AppSettings(Setup setup) => Setup = setup;

		public override string ToString() => $"AutoStart: {AutoStart}, DisplayName: {Setup.DisplayName}, ClientType: {ClientType}";
	}
}
