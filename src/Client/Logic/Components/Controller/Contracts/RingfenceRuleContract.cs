using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A ringfence (local firewall) rule from the authorization data, handed on to the UI as it
    /// came.
    /// </summary>
    [DataContract]
    public class RingfenceRuleContract
    {
    }
}
