using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// The background wait for a push approval during on-boarding. Canceled is a field so the
    /// running call can watch it by reference.
    /// </summary>
    public class PushOtpTask
    {
        public bool Canceled;

        public bool HasResult { get; set; }

        public Task Task { get; set; }
    }
}
