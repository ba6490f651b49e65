namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Told by the management interface when the stored configuration has changed.
    /// </summary>
    public interface IServiceConfigHandler
    {
        /// <summary>
        /// The stored configuration was changed through the management interface; apply it.
        /// </summary>
        void SetConfigRenewed();

        /// <summary>
        /// Read the stored configuration again and apply it.
        /// </summary>
        void Reload();
    }
}
