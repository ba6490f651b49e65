namespace Shared.Base.Types
{
    /// <summary>
    /// A timeout in seconds measured against the Time passed to each call. A new timeout starts
    /// its window when it is created. An Inactive timeout always reports that it has timed out,
    /// so the next pass of its owner runs at once.
    /// </summary>
    public class Timeout
    {
        public enum Behavior
        {
            Normal,
            Inactive
        }

        private readonly float _initialInterval;
        private readonly Behavior _initialBehavior;
        private Time _activatedAt;

        /// <summary>
        /// Length of the current window in seconds.
        /// </summary>
        protected float Interval { get; set; }

        public Behavior TimeoutBehavior { get; set; }

        public Timeout(int timeout, Behavior behavior) : this((float)timeout, behavior)
        {
        }

        protected Timeout(float timeout, Behavior behavior)
        {
            _initialInterval = timeout;
            _initialBehavior = behavior;
            Interval = timeout;
            TimeoutBehavior = behavior;
            _activatedAt = Time.GetTimeInSecondsSinceStart();
        }

        public bool HasTimedOut(Time now)
        {
            if (TimeoutBehavior == Behavior.Inactive)
            {
                return true;
            }

            return now.Seconds - _activatedAt.Seconds >= Interval;
        }

        /// <summary>
        /// Starts a new window at now.
        /// </summary>
        public virtual void ActivateTimeout(Time now, Behavior behavior)
        {
            _activatedAt = now;
            TimeoutBehavior = behavior;
        }

        /// <summary>
        /// Back to the state it was created in: first interval and behaviour, window starting now.
        /// </summary>
        public virtual void Reset()
        {
            Interval = _initialInterval;
            TimeoutBehavior = _initialBehavior;
            _activatedAt = Time.GetTimeInSecondsSinceStart();
        }
    }
}
