namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// A client app as kept for the app shortcut list, with whether its site is connected.
    /// </summary>
    public class StoredClientApp
    {
        public ClientApp ClientApp { get; set; }

        public bool Connected { get; set; }
    }
}
