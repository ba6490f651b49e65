/*
 * User action carrying a SAML provider's claim name and remedy properties; remedyProperties must
 * be non-null since its DisplayName feeds the base constructor.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    ///<summary>
    ///  Saml URL to consumer
    ///</summary>
    public class EnterPasswordSamlAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        /// <summary>
        /// Claim name of SAML provider.  
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Name comes before message here, while the base call takes id, message, display name.
        /// </summary>
        public EnterPasswordSamlAction(string id, string name, string message, RemedyProperties remedyProperties) : base(id, message, remedyProperties.DisplayName)
        {
            Name = name;
            RemedyProperties = remedyProperties;
        }

        public override string Type => "enterPasswordSaml";
    }
}
