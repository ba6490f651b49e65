using System.Threading.Tasks;

namespace Shared.FIDO2
{
    /// <summary>
    /// Registers a credential on, or gets an assertion from, a security key for a controller
    /// challenge.
    /// </summary>
    public interface IFIDO2Communication
    {
        Task<FIDO2Result> RegisterAsync(string request);

        Task<FIDO2Result> AuthenticateAsync(string request);
    }
}
