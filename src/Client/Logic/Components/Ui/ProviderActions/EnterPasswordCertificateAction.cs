/*
 * User action asking for a certificate password, carrying remedy properties and a function that
 * yields signed data when it is called.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificateAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        
        public Func<SignedData> CreateSignedDataFunction { get; }

        /// <summary>
        /// remedyProperties must be non-null, because its DisplayName is read while calling the
        /// base constructor.
        /// </summary>
        public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, Func<SignedData> createSignedDataFunction) : base(id, message, remedyProperties.DisplayName)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public override string Type => "enterPasswordCertificate";
    }
}
