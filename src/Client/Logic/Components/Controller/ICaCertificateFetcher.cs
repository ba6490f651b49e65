using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Fetches the controller's current CA certificate and the one that will replace it.
    /// </summary>
    public interface ICaCertificateFetcher
    {
        string GetCaCertificate(ControllerUrl controllerUrl);
        string GetNextCaCertificate(ClaimsToken claimsToken);
    }
}
