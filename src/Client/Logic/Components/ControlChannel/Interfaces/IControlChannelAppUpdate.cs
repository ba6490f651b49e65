namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Raises the app shortcuts a gateway sends.
    /// </summary>
    public interface IControlChannelAppUpdate
    {
        event AppUpdateDelegate OnAppUpdate;
    }
}
