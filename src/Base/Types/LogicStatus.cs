namespace Shared.Base.Types
{
    /// <summary>
    /// Progress of a sub-logic: Idle when its last pass finished its work, Working while a pass
    /// runs or must be retried, Busy for a combined status that is not Idle.
    /// </summary>
    public enum LogicStatus
    {
        Idle,
        Busy,
        Working
    }
}
