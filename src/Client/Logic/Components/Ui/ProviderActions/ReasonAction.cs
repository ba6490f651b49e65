namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks the user for a justification, which is stored as a claim under the claim suffix.
    /// </summary>
    public class ReasonAction : UserAction
    {
        public string ClaimsSuffix { get; }

        /// <summary>
        /// The justification the user typed.
        /// </summary>
        public string Reason { get; set; }

        public ReasonAction(string id, string claimSuffix, string message, string displayName) : base(id, message, displayName)
        {
            ClaimsSuffix = claimSuffix;
        }

        public override string Type => "reason";
    }
}
