// Stand-in for Windows.Storage.Streams: the streams of an open serial device and the reader and
// writer over them. Written from what WinUsbRC calls.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Stubs;

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding
    {
        Utf8,
        Utf16LE,
        Utf16BE,
    }

    /// <summary>
    /// The bytes that the device sent on one open connection and that nobody read yet.
    /// </summary>
    public sealed class InputStream
    {
        private readonly Queue<byte> bytes = new Queue<byte>();
        // The read that waits for the next byte, if any
        private TaskCompletionSource<byte> waiting;
        private bool closed;

        internal void Add(byte[] data)
        {
            TaskCompletionSource<byte> reader;
            byte next;
            lock (bytes)
            {
                if (closed) return;
                foreach (byte b in data)
                {
                    bytes.Enqueue(b);
                }
                if (waiting == null || bytes.Count == 0) return;
                reader = waiting;
                waiting = null;
                next = bytes.Dequeue();
            }
            reader.SetResult(next);
        }

        internal Task<byte> ReadByteAsync()
        {
            lock (bytes)
            {
                if (closed) return Task.FromException<byte>(new ObjectDisposedException(nameof(InputStream)));
                if (bytes.Count > 0) return Task.FromResult(bytes.Dequeue());
                waiting = new TaskCompletionSource<byte>();
                return waiting.Task;
            }
        }

        /// <summary>
        /// Ends the waiting read with an exception; its awaiter runs on before Close returns.
        /// </summary>
        internal void Close()
        {
            TaskCompletionSource<byte> reader;
            lock (bytes)
            {
                closed = true;
                reader = waiting;
                waiting = null;
            }
            reader?.SetException(new ObjectDisposedException(nameof(InputStream)));
        }
    }

    /// <summary>
    /// Carries what is written on one open connection to the device.
    /// </summary>
    public sealed class OutputStream
    {
        private readonly StandInDevice receiver;
        private bool closed;

        internal OutputStream(StandInDevice receiver)
        {
            this.receiver = receiver;
        }

        internal void Write(byte[] data)
        {
            if (closed) throw new ObjectDisposedException(nameof(OutputStream));
            receiver.Receive(data);
        }

        internal void Close()
        {
            closed = true;
        }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly InputStream stream;
        private readonly Queue<byte> loaded = new Queue<byte>();

        public DataReader(InputStream inputStream)
        {
            stream = inputStream;
        }

        /// <summary>
        /// Waits until count bytes have come from the device.
        /// </summary>
        public async Task<uint> LoadAsync(uint count)
        {
            for (uint i = 0; i < count; i++)
            {
                loaded.Enqueue(await stream.ReadByteAsync());
            }
            return count;
        }

        public byte ReadByte()
        {
            return loaded.Dequeue();
        }

        /// <summary>
        /// Closes the stream, so a pending LoadAsync fails before Dispose returns.
        /// </summary>
        public void Dispose()
        {
            stream.Close();
        }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly OutputStream stream;
        private readonly List<byte> buffer = new List<byte>();

        public DataWriter(OutputStream outputStream)
        {
            stream = outputStream;
        }

        public UnicodeEncoding UnicodeEncoding { get; set; }

        /// <summary>
        /// Encodes the text into the buffer and gives the number of bytes it took.
        /// </summary>
        public uint WriteString(string value)
        {
            Encoding encoding = UnicodeEncoding switch
            {
                UnicodeEncoding.Utf16LE => Encoding.Unicode,
                UnicodeEncoding.Utf16BE => Encoding.BigEndianUnicode,
                _ => Encoding.UTF8,
            };
            byte[] bytes = encoding.GetBytes(value);
            buffer.AddRange(bytes);
            return (uint)bytes.Length;
        }

        /// <summary>
        /// Sends the buffered bytes to the device.
        /// </summary>
        public Task<uint> StoreAsync()
        {
            byte[] bytes = buffer.ToArray();
            buffer.Clear();
            stream.Write(bytes);
            return Task.FromResult((uint)bytes.Length);
        }

        public void Dispose()
        {
            stream.Close();
        }
    }
}
