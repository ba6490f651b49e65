using System;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// A process that runs as a system service: started once, stopped by Dispose.
    /// </summary>
    public interface ISystemService : IDisposable
    {
    }
}
