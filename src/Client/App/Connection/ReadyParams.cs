/*
 * Carries the UI's ready request; its one flag is serialized under the member name autoLogin.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection
{
	[DataContract]
	public class ReadyParams
	{
		[DataMember(Name = "autoLogin")]
		public bool AutoLogin;
	}
}
