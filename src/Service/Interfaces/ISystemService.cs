using System;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// A process that runs as a system service: started once, stopped by Dispose.
    /// </summary>
    public interface ISystemService : IDisposable
    {
        /// <summary>
        /// With blocking set, returns only after the service has stopped.
        /// </summary>
        void StartService(bool blocking = false);
    }
}
