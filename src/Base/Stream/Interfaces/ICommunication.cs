using System;

namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// A connected byte stream: Read returns at least one byte or throws IOException when the
    /// stream is closed or fails.
    /// </summary>
    public interface ICommunication : IDisposable
    {
        void Send(byte[] data);

        byte[] Read(int extraTimeout = 0);
    }
}
