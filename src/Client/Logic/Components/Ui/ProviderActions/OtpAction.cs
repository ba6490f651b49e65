using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// One-time password prompt for a gateway remedy. The seed decides its kind: a typed code
    /// (with the secret, barcode and URL when a new authenticator is set up, or the RADIUS state),
    /// a push, or a FIDO2 security key. Push and FIDO2 run as a task in the background.
    /// </summary>
    public class OtpAction : UserAction
    {
        private StrongBox<bool> _taskCanceled = new StrongBox<bool>(false);

        public RemedyProperties RemedyProperties { get; }

        /// <summary>
        /// The code the user typed.
        /// </summary>
        public string Otp { get; set; }

        public bool Push { get; set; }
        public bool SendPassword { get; set; }
        public int Timeout { get; set; }
        public bool FIDO2 { get; set; }
        public string RadiusState { get; set; }

        public string Secret { get; set; }
        public string Barcode { get; set; }
        public string OtpUrl { get; set; }

        /// <summary>
        /// The remedy properties cannot be null, because their display name is passed to the base
        /// constructor.
        /// </summary>
        public OtpAction(string id, string message, RemedyProperties remedyProperties) : base(id, message, remedyProperties.DisplayName)
        {
            RemedyProperties = remedyProperties;
        }

        public override string Type => "otp";

        /// <summary>
        /// Stops any task still running and runs the new one on the thread pool. The task gets its
        /// own cancel flag, which StopTask sets.
        /// </summary>
        internal void StartTask(System.Action<StrongBox<bool>> task)
        {
            StopTask();

            var canceled = new StrongBox<bool>(false);
            _taskCanceled = canceled;
            _ = Task.Run(() => task(canceled));
        }

        /// <summary>
        /// Only flags the task; it stops at its next check and drops any result it still gets.
        /// </summary>
        public void StopTask()
        {
            _taskCanceled.Value = true;
        }

        /// <summary>
        /// The code is masked as *** and never printed.
        /// </summary>
        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Otp: {(string.IsNullOrEmpty(Otp) ? "" : "***")}";
        }
    }
}
