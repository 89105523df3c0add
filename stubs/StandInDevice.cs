// Stand-in for a USB RC receiver on a serial port: the hardware, which the host plugs in and
// unplugs. Not a Windows API; tests and the example play the host's part through it.
using System.Collections.Generic;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace Stubs
{
    public sealed class StandInDevice
    {
        // The plugged devices, in the order they were plugged in; also locks each device's state
        private static readonly List<StandInDevice> plugged = new List<StandInDevice>();
        // The stream of the open connection, null while the device is not open
        private InputStream input;
        // Bytes written by the library since its last line feed
        private readonly List<byte> partialLine = new List<byte>();
        private readonly Channel<string> lines = Channel.CreateUnbounded<string>();

        public StandInDevice(string id, string portName)
        {
            Id = id;
            PortName = portName;
        }

        public string Id { get; }

        public string PortName { get; }

        public void Plug()
        {
            lock (plugged)
            {
                if (!plugged.Contains(this)) plugged.Add(this);
            }
        }

        /// <summary>
        /// Ends the open connection's streams, then tells the started watchers.
        /// </summary>
        public void Unplug()
        {
            InputStream open;
            lock (plugged)
            {
                if (!plugged.Remove(this)) return;
                open = input;
                input = null;
            }
            open?.Close();
            DeviceWatcher.OnRemoved(Id);
        }

        /// <summary>
        /// Sends text to the library over the open connection; with none open it is lost, as on a
        /// serial line.
        /// </summary>
        public void Send(string text)
        {
            InputStream open;
            lock (plugged)
            {
                open = input;
            }
            open?.Add(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// The next line that the library wrote, without its line feed.
        /// </summary>
        public Task<string> ReceiveLineAsync()
        {
            return lines.Reader.ReadAsync().AsTask();
        }

        internal static StandInDevice[] Plugged()
        {
            lock (plugged)
            {
                return plugged.ToArray();
            }
        }

        internal static StandInDevice Find(string id)
        {
            lock (plugged)
            {
                return plugged.Find(d => d.Id == id);
            }
        }

        // Opens the device exclusively: null when it is unplugged or already open.
        internal InputStream Open()
        {
            lock (plugged)
            {
                if (!plugged.Contains(this) || input != null) return null;
                input = new InputStream();
                return input;
            }
        }

        internal void Release(InputStream stream)
        {
            lock (plugged)
            {
                if (input == stream) input = null;
            }
            stream.Close();
        }

        // Bytes that the library wrote; each line feed ends a UTF-8 line.
        internal void Receive(byte[] data)
        {
            lock (partialLine)
            {
                foreach (byte b in data)
                {
                    if (b == '\n')
                    {
                        lines.Writer.TryWrite(Encoding.UTF8.GetString(partialLine.ToArray()));
                        partialLine.Clear();
                    }
                    else
                    {
                        partialLine.Add(b);
                    }
                }
            }
        }
    }
}
