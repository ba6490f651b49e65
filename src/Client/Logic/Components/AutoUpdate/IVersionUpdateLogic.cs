namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Downloads a new client version when the controller offers one and starts its installer
    /// when the user agrees.
    /// </summary>
    public interface IVersionUpdateLogic
    {
        event UpdateStateChangedDelegate UpdateStateChanged;

        /// <summary>
        /// Starts downloading the installer at url; false when no update is started.
        /// </summary>
        bool TriggerVersionUpdate(string url);
    }
}
