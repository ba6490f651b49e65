/*
 * Raises OnTrigger when the system idle time reaches the controller's inactivity timeout,
 * converted from minutes to seconds. A latch makes it fire once per idle stretch. Idle time below
 * the limit re-arms the latch, and a timeout of zero or less skips the check altogether.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    /// Asks for sign-out once the system has been idle for the inactivity timeout the controller
    /// set at sign-in (0: never). It asks once per idle period.
    /// </summary>
    public class ClientIdleLogic : IClientIdleLogic
    {
        private readonly ControllerApi _controllerApi;
        private readonly ISystemInformationProvider _systemInformationProvider;
        /// <summary>
        /// Set when OnTrigger fires and cleared only once idle time drops below the limit; for
        /// example, 15 minutes gives 900 s, so 900 fires, 950 stays silent and 10 re-arms.
        /// </summary>
        private bool _triggered;

        public event ClientIdleTriggerDelegate OnTrigger;

        public ClientIdleLogic(ControllerApi controllerApi, ISystemInformationProvider systemInformationProvider)
        {
            _controllerApi = controllerApi;
            _systemInformationProvider = systemInformationProvider;
        }

        public void Process(Time currentTime)
        {
            var timeoutSeconds = _controllerApi.InactivityTimeoutMinutes * 60;
            if (timeoutSeconds <= 0)
            {
                return;
            }

            var idleSeconds = _systemInformationProvider.SystemIdleTime;
            if (idleSeconds < timeoutSeconds)
            {
                _triggered = false;
                return;
            }

            if (_triggered)
            {
                return;
            }

            _triggered = true;
            Log.Info($"System idle for {idleSeconds} s, limit {timeoutSeconds} s.");
            OnTrigger?.Invoke();
        }
    }
}
