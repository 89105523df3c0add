// Stand-in for Windows.Devices.SerialCommunication.SerialDevice: opens a plugged stand-in
// receiver of StandInDevice exclusively and gives it fresh streams. Written from what WinUsbRC
// calls.
using System;
using System.Threading.Tasks;
using Stubs;
using Windows.Storage.Streams;

namespace Windows.Devices.SerialCommunication
{
    public sealed class SerialDevice : IDisposable
    {
        private readonly StandInDevice receiver;

        private SerialDevice(StandInDevice receiver, InputStream inputStream)
        {
            this.receiver = receiver;
            InputStream = inputStream;
            OutputStream = new OutputStream(receiver);
        }

        public uint BaudRate { get; set; }

        public bool IsDataTerminalReadyEnabled { get; set; }

        public string PortName => receiver.PortName;

        public InputStream InputStream { get; }

        public OutputStream OutputStream { get; }

        /// <summary>
        /// Every stand-in device is a serial one, so the selector only names the kind.
        /// </summary>
        public static string GetDeviceSelector()
        {
            return "serial";
        }

        /// <summary>
        /// Opens the device in the background, as a real one is, so the caller's await yields; gives
        /// null when it is not plugged in or is already open.
        /// </summary>
        public static Task<SerialDevice> FromIdAsync(string deviceId)
        {
            return Task.Run(() =>
            {
                StandInDevice receiver = StandInDevice.Find(deviceId);
                InputStream inputStream = receiver?.Open();
                return inputStream == null ? null : new SerialDevice(receiver, inputStream);
            });
        }

        public void Dispose()
        {
            receiver.Release(InputStream);
        }
    }
}
