/*
 * Tracks the connection status while logged in. Each Process tick first runs the sub-logic, then
 * checks whether the logic is idle and how many sites are connected to choose between Connected,
 * Connecting, NoneConnected and PartiallyConnected. A connecting timeout limits how long
 * Connecting is shown before it falls back to a partial or none status. BusinessLogic is asked to
 * refresh only when the status actually changes, and ResetTimeout restarts the cycle with a new
 * timeout value.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class LoggedInState : InternalState
    {
        /// <summary>
        /// Reset once fully connected, re-activated when a connected logic goes busy, and switched
        /// to Inactive after it fires while still connecting.
        /// </summary>
        private Timeout _connectingTimeout;

        /// <summary>
        /// Starts at Connecting to match the status passed to the base, so the first tick raises no
        /// refresh unless the status really changes.
        /// </summary>
        private ConnectionStatus _prevConnectionStatus = ConnectionStatus.Connecting;

        public LoggedInState(BusinessLogic businessLogic, int connectingTimeout) :
            base(businessLogic, ConnectionStatus.Connecting)
        {
            _connectingTimeout = new Timeout(connectingTimeout, Timeout.Behavior.Normal);
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggedInState || newState is DisconnectingState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessSubLogic(currentTime);

            var newConnectionStatus = _prevConnectionStatus;
            var connectedSites = BusinessLogic.GetConnectedSites();

            if (BusinessLogic.Status == LogicStatus.Idle && connectedSites == BusinessLogic.ConnectedSitesStatus.All)
            {
                newConnectionStatus = ConnectionStatus.Connected;
                _connectingTimeout.Reset();
            }
            else
            {
                if (_prevConnectionStatus == ConnectionStatus.Connected)
                {
                    // When the logic goes busy, the status is reset to connecting and the timeout is activated again.
                    newConnectionStatus = ConnectionStatus.Connecting;
                    _connectingTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                }
                else
                {
                    if (_connectingTimeout.HasTimedOut(currentTime))
                    {
                        _connectingTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                        // No sites at all means NoneConnected; some but not all means PartiallyConnected.
                        newConnectionStatus = connectedSites == BusinessLogic.ConnectedSitesStatus.None
                            ? ConnectionStatus.NoneConnected
                            : ConnectionStatus.PartiallyConnected;
                    }
                }
            }
            // Example: if the status stays Connecting across several ticks, neither the
            // ConnectionStatus property nor RefreshConnectionStatus is touched.
            if (newConnectionStatus != _prevConnectionStatus)
            {
                ConnectionStatus = newConnectionStatus;
                BusinessLogic.RefreshConnectionStatus();
            }
            _prevConnectionStatus = newConnectionStatus;
        }

        public void ResetTimeout(int connectingTimeout)
        {
            _connectingTimeout = new Timeout(connectingTimeout, Timeout.Behavior.Normal);
            ConnectionStatus = ConnectionStatus.Connecting;
            _prevConnectionStatus = ConnectionStatus.Connecting;
        }

        public override string ToString()
        {
            return "loggedin";
        }
    }
}
