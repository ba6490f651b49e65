using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// The background exchange with a FIDO2 security key during on-boarding. Canceled is a field so the
    /// running call can watch it by reference.
    /// </summary>
    public class FIDO2OtpTask
    {
        public bool Canceled;

        public bool HasResult { get; set; }

        public Task Task { get; set; }
    }
}
