using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
	/// <summary>
	/// The screen the UI must show; sent as its camelCase name, e.g. "partiallyConnected".
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
	public enum ModelViewType
	{
		Setup,
		Login,
		Connecting,
		Connected,
		NoneConnected,
		PartiallyConnected
	}
}
