/*
 * Login action holding candidate certificates; it submits with one chosen either by thumbprint or
 * by the configured preferred name.
 */
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CertificateLoginAction : AuthenticationLoginAction
    {
        public List<SecureCertificate> Certificates { get; set; }

        public SecureCertificate SelectedCertificate { get; set; }

        public void SetCertificateThumbprint(string certificateThumbprint)
        {
            // Matches on Id; a null list or no match leaves SelectedCertificate null.
            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
        }
        
        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            // Submit runs even when no name matches, leaving SelectedCertificate null.
            SelectedCertificate = Certificates?.Find(cert => cert.Name == configurationManager.PreferredAuthenticationCertificateName);
            Submit();
        }
    }
}
