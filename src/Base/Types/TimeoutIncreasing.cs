using System;

namespace Shared.Base.Types
{
    /// <summary>
    /// A back-off timeout: each activation that follows an activation still in force (the owner
    /// failed and did not set it Inactive) doubles the interval up to max. An activation after an
    /// Inactive period starts again from the first interval.
    /// </summary>
    public class TimeoutIncreasing : Timeout
    {
        private readonly float _first;
        private readonly float _max;

        public TimeoutIncreasing(float last, float max, Behavior behavior) : base(last, behavior)
        {
            _first = last;
            _max = max;
        }

        public override void ActivateTimeout(Time now, Behavior behavior)
        {
            Interval = TimeoutBehavior == Behavior.Normal ? Math.Min(Interval * 2, _max) : _first;
            base.ActivateTimeout(now, behavior);
        }
    }
}
