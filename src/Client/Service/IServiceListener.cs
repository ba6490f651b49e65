using System;

namespace Shared.Client.Service
{
    /// <summary>
    /// Accepts UI connections from Start until Dispose.
    /// </summary>
    public interface IServiceListener : IDisposable
    {
        void Start();
    }
}
