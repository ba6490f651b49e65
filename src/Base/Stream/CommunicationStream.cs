using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Base.Stream
{
    /// <summary>
    /// Turns an ICommunication into a text message connection: a duplex stream that reads with
    /// ICommunication.Read and writes with ICommunication.Send. A failed read is the end of the
    /// stream; disposing the stream disposes the communication. Reads are not meant to run
    /// concurrently with each other.
    /// </summary>
    public class CommunicationStream : System.IO.Stream, ITextMessageCommunication
    {
        private readonly ICommunication _communication;
        private readonly Channel<byte[]> _received = Channel.CreateUnbounded<byte[]>();
        private readonly object _readLock = new object();
        private bool _reading;
        private byte[] _chunk;
        private int _chunkOffset;
        private string _name;

        public CommunicationStream(ICommunication communication)
        {
            _communication = communication;
        }

        public System.IO.Stream AsStream(string name)
        {
            _name = name;
            return this;
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Hands out what is left of the last received chunk before waiting for the next one. The
        /// blocking ICommunication.Read runs on a thread of its own, so a pending read holds no
        /// thread-pool thread and never holds up a write.
        /// </summary>
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (count == 0)
            {
                return 0;
            }

            StartReading();
            if (_chunk == null || _chunkOffset >= _chunk.Length)
            {
                if (!await _received.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false)
                    || !_received.Reader.TryRead(out _chunk))
                {
                    return 0;
                }

                _chunkOffset = 0;
            }

            var length = Math.Min(count, _chunk.Length - _chunkOffset);
            Array.Copy(_chunk, _chunkOffset, buffer, offset, length);
            _chunkOffset += length;
            return length;
        }

        private void StartReading()
        {
            lock (_readLock)
            {
                if (_reading)
                {
                    return;
                }

                _reading = true;
            }

            LongThread.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        _received.Writer.TryWrite(_communication.Read());
                    }
                }
                catch (Exception e)
                {
                    // Any failure of the transport ends the stream; it must not end the process.
                    Log.Debug($"[{_name}] Connection closed: {e.Message}");
                }
                finally
                {
                    _received.Writer.TryComplete();
                }
            }, $"Read {_name}");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            _communication.Send(data);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            try
            {
                Write(buffer, offset, count);
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _communication.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
