using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;
using Windows.Storage.Streams;
using Windows.UI.Core;

namespace WinUsbRC
{
    /// <summary>
    /// Communicate with the USB RC receiver using the Serial API.
    /// This class can be used as a singleton object.
    /// </summary>
    public sealed class UsbSerialClient : IUSBClass
    {
        /// <summary>
        /// Created lazily by Current and never reset, so every caller shares one instance and its
        /// device state.
        /// </summary>
        private static UsbSerialClient usb;
        private static readonly object singletonCreationLock = new object();
        // The serial device object used to communicate
        private SerialDevice device = null;
        // The device information of the current device
        private DeviceInformation deviceInformation = null;
        // Watch for an already connected device to be disconnected
        private DeviceWatcher deviceWatcher = null;
        // Flag to register or unregister the device for watching
        private bool watcherStarted = false;
        // A list of found RC devices
        private readonly List<DeviceInformation> devices = new List<DeviceInformation>();
        // Callback when the current device is disconnected
        private WinUsbRC.DeviceRemovedCallback deviceRemovedCallback;
        // Callback when the device has returned data
        private WinUsbRC.ReadCallback readCallback;
        // Flag for background read task start/stop
        private bool backgroundReadStarted = false;
        // Writes outgoing data to the device
        private DataWriter dataWriter = null;
        // Reads incoming data from the device
        private DataReader dataReader = null;
        // Used to avoid re-entrant connect operation
        private readonly object deviceLock = new object();
        // Used to avoid re-entrant register/remove operations
        private readonly object readCallbackLock = new object();


        public static UsbSerialClient Current
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from each creating an instance.
                if (usb == null)
                {
                    lock (singletonCreationLock)
                    {
                        if (usb == null)
                        {
                            usb = new UsbSerialClient();
                        }
                    }
                }
                return usb;
            }
        }

        /// <summary>
        /// Set the callback when the current device is disconnected.
        /// </summary>
        public void RegisterDeviceRemovedCallback(WinUsbRC.DeviceRemovedCallback callback)
        {
            this.deviceRemovedCallback = callback;
        }

        /// <summary>
        /// Call the registered callback when data is received.
        /// </summary>
        public WinUsbRC.Result RegisterReadCallback(WinUsbRC.ReadCallback callback)
        {
            try
            {
                // The read loop invokes the callback under this same lock, so a swap or removal
                // never lands in the middle of a delivery.
                lock (readCallbackLock)
                {
                    readCallback = callback;
                }

                return new WinUsbRC.Result
                {
                    Status = Status.Success,
                    Payload = "Registered"
                };
            }
            catch (Exception e)
            {
                return new WinUsbRC.Result
                {
                    Status = Status.Error,
                    Payload = e.Message
                };
            }
        }

        /// <summary>
        /// Remove the callback.
        /// </summary>
        public WinUsbRC.Result RemoveReadCallback()
        {
            removeReadCallback();
            return new WinUsbRC.Result
            {
                Status = Status.Success,
                Payload = "Read callback was removed"
            };
        }

        /// <summary>
        /// Get all the RC devices.
        /// The key describes the port name.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<IDictionary<string, Windows.Devices.Enumeration.DeviceInformation>> GetDeviceList()
        {
            // Each call rebuilds the internal device list and briefly opens every serial port to
            // learn its name.
            return getDevices().AsAsyncOperation();
        }

        /// <summary>
        /// Sends the given message to the connected device.
        /// Adds a line break automatically.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<WinUsbRC.Result> Write(string data)
        {
            return write(data).AsAsyncOperation();
        }

        /// <summary>
        /// Attempts to connect to a device and begins watching for other USB device events.
        /// A device needs to be connected at least once, this class internally keeps a list
        /// of found RC devices so that the app developer doesn't need to initialize the class again.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<WinUsbRC.Result> ConnectToDevice(Windows.Devices.Enumeration.DeviceInformation deviceInfo)
        {
            return connectToDevice(deviceInfo).AsAsyncOperation();
        }

        /// <summary>
        /// Disconnects a device.
        /// </summary>
        public WinUsbRC.Result DisconnectDevice()
        {
            lock (deviceLock)
            {
                if (device == null)
                {
                    return new WinUsbRC.Result
                    {
                        Status = Status.Error,
                        Payload = "Device was not connected"
                    };
                }

                // The order matters: the read loop is told to stop and loses its callback before
                // the reader it uses is disposed, and the watcher stops before the device goes
                // away.
                try
                {
                    backgroundReadStarted = false;
                    removeReadCallback();
                    // dataReader is always set together with device in connectToDevice, so it is
                    // not null here.
                    dataReader.Dispose();
                    dataReader = null;

                    deviceWatcher.Stop();
                    watcherStarted = false;

                    dataWriter?.Dispose();
                    dataWriter = null;

                    device.Dispose();
                    device = null;

                    return new WinUsbRC.Result
                    {
                        Status = Status.Success,
                        Payload = "Device has been disconnencted"
                    };
                }
                catch (Exception e)
                {
                    // If any step throws, the writer and device are still released and the device
                    // is marked disconnected so a later connect is not refused.
                    dataWriter?.Dispose();
                    dataWriter = null;
                    device.Dispose();
                    device = null;
                    return new WinUsbRC.Result
                    {
                        Status = Status.Error,
                        Payload = e.Message
                    };
                }
            }
        }

        // Destructor to close the serial port if it's open
        ~UsbSerialClient()
        {
            // Runs on the finalizer thread and takes deviceLock like any other caller.
            DisconnectDevice();
        }

        private async Task<WinUsbRC.Result> write(string data)
        {
            if (device == null)
            {
                return new WinUsbRC.Result
                {
                    Status = Status.Error,
                    Payload = "Device is not connected"
                };
            }

            try
            {
                // One newline is appended, so a message of length n is sent as n + 1 characters,
                // e.g. "ping" goes out as 5 bytes under UTF-8.
                dataWriter.WriteString($"{data}\n");
                await dataWriter.StoreAsync();

                return new WinUsbRC.Result
                {
                    Status = Status.Success,
                    Payload = $"{data.Length} bytes written"
                };
            }
            catch (Exception e)
            {
                // A disconnect on another thread, such as a removal, can release the writer
                // after the check above.
                return new WinUsbRC.Result
                {
                    Status = Status.Error,
                    Payload = e.Message
                };
            }
        }

        // Starts a continuous read loop in the background and passes each
        // received line to the read callback.
        private void backgroundRead(Windows.Storage.Streams.DataReader reader)
        {
            // Set before the task starts so the loop conditions already hold when it first runs.
            backgroundReadStarted = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    string response = "";

                    // The flag is only checked between bytes, so a LoadAsync that is already
                    // waiting keeps waiting until a byte arrives or the stream fails.
                    while (backgroundReadStarted)
                    {
                        response = "";

                        // read byte by byte until a line break arrives
                        while (backgroundReadStarted)
                        {
                            // Loading one byte at a time lets a line end be seen as soon as it
                            // arrives, without waiting for a larger buffer to fill.
                            uint bytesReadTotal = await reader.LoadAsync(1);
                            if (bytesReadTotal != 0)
                            {
                                int receivedByte = reader.ReadByte();

                                // the line is complete
                                if (receivedByte == 10) break;

                                // skip the carriage return
                                if (receivedByte == 13) continue;

                                // Each byte becomes its own char, so only single-byte characters
                                // come through unchanged; a multi-byte UTF-8 character is split
                                // into several chars.
                                response += Convert.ToChar(receivedByte).ToString();
                            }
                        }

                        // Blank lines, including the empty piece between CR and LF, are dropped,
                        // and nothing is queued to the UI while no callback is set.
                        if (response == "" || readCallback == null) continue;

                        // The callback runs on the UI thread. Awaiting here keeps lines in order
                        // and holds back the next read until the handler returns.
                        await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                            CoreDispatcherPriority.High,
                            () =>
                            {
                                lock (readCallbackLock)
                                {
                                    readCallback?.Invoke(response);
                                }
                            }
                        );
                    }
                }
                finally
                {
                    // Any exit, including an exception from a disposed reader, marks the loop as
                    // stopped; a loop that only started after its disconnect leaves the flag of
                    // a later connection alone.
                    if (reader == dataReader) backgroundReadStarted = false;
                }
            });
        }

        private void removeReadCallback()
        {
            lock (readCallbackLock)
            {
                readCallback = null;
            }
        }

        // Resets device state in case the device is unexpectedly removed.
        private async void onDeviceRemovedAsync(DeviceWatcher sender, DeviceInformationUpdate deviceInformationUpdate)
        {
            // Removals can still arrive after a disconnect, and they are ignored then.
            if (device == null) return;
            // The watcher reports every serial device, so only removal of the connected one
            // triggers a disconnect.
            if (deviceInformationUpdate.Id == deviceInformation.Id)
            {
                // Disconnecting first means the device is already released when the handler is
                // told about the removal.
                DisconnectDevice();

                // notify the device removal
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    CoreDispatcherPriority.High,
                    () =>
                    {
                        deviceRemovedCallback?.Invoke();
                    }
                );

            }
        }

        private async Task<WinUsbRC.Result> connectToDevice(Windows.Devices.Enumeration.DeviceInformation deviceInfo)
        {
            // the device is already open
            if (device != null)
            {
                return new WinUsbRC.Result
                {
                    Status = Status.Error,
                    Payload = "Other device is open."
                };
            }

            SerialDevice newDevice = null;
            try
            {
                // FromIdAsync returns null instead of throwing when the device cannot be opened,
                // so the access status below explains the failure.
                newDevice = await SerialDevice.FromIdAsync(deviceInfo.Id);
                lock (deviceLock)
                {
                    // Another connect that overlapped this one may have finished first.
                    if (device != null)
                    {
                        newDevice?.Dispose();
                        return new WinUsbRC.Result
                        {
                            Status = Status.Error,
                            Payload = "Other device is open."
                        };
                    }

                    device = newDevice;
                    if (device != null)
                    {
                        // device configuration
                        device.BaudRate = Parameters.BaudRate;
                        device.IsDataTerminalReadyEnabled = Parameters.IsDataTerminalReadyEnabled;

                        deviceInformation = deviceInfo;

                        // watch for remove
                        if (deviceWatcher == null)
                        {
                            deviceWatcher = DeviceInformation.CreateWatcher(SerialDevice.GetDeviceSelector());
                            deviceWatcher.Removed += onDeviceRemovedAsync;
                        }
                        if (!watcherStarted)
                        {
                            deviceWatcher.Start();
                            watcherStarted = true;
                        }

                        // Outgoing text is encoded using Parameters.Encoding; incoming bytes are
                        // decoded one at a time by the read loop instead.
                        dataWriter = new DataWriter(device.OutputStream)
                        {
                            UnicodeEncoding = Parameters.Encoding
                        };

                        dataReader = new DataReader(device.InputStream);
                        backgroundRead(dataReader);

                        return new WinUsbRC.Result
                        {
                            Status = Status.Success,
                            Payload = "Connected"
                        };
                    }

                    // Only reached when the open failed; the status says whether the user or the
                    // system blocked access.
                    DeviceAccessStatus deviceAccessStatus = DeviceAccessInformation.CreateFromId(deviceInfo.Id).CurrentStatus;

                    if (deviceAccessStatus == DeviceAccessStatus.DeniedByUser)
                    {
                        return new WinUsbRC.Result
                        {
                            Status = Status.Error,
                            Payload = "Access to the device was blocked by the user : " + deviceInfo.Id
                        };
                    }

                    if (deviceAccessStatus == DeviceAccessStatus.DeniedBySystem)
                    {
                        return new WinUsbRC.Result
                        {
                            Status = Status.Error,
                            Payload = "Access to the device was blocked by the system : " + deviceInfo.Id
                        };
                    }

                    // else or DeviceAccessStatus.Unspecified
                    return new WinUsbRC.Result
                    {
                        Status = Status.Error,
                        Payload = "Unknown error, possibly opened by another app : " + deviceInfo.Id
                    };
                }
            }
            catch (Exception e)
            {
                // Runs outside deviceLock. The device this call opened is released, and one that
                // another connect opened stays connected.
                newDevice?.Dispose();
                if (device == newDevice) device = null;
                return new WinUsbRC.Result
                {
                    Status = Status.Error,
                    Payload = e.Message
                };
            }
        }

        private async Task<IDictionary<string, Windows.Devices.Enumeration.DeviceInformation>> getDevices()
        {
            string selector = SerialDevice.GetDeviceSelector();

            var portDevices = new Dictionary<string, Windows.Devices.Enumeration.DeviceInformation>();

            var foundDevices = await DeviceInformation.FindAllAsync(selector);

            // Cleared before the count check, so an empty scan also empties the stored list.
            this.devices.Clear();
            if (foundDevices.Count == 0) return portDevices;
            foreach (DeviceInformation foundDevice in foundDevices)
            {
                devices.Add(foundDevice);
                // Each port is opened only to read its name and is released again straight away; a
                // port that another app holds is left out of the result.
                using (var serialDevice = await SerialDevice.FromIdAsync(foundDevice.Id))
                {
                    if (serialDevice != null)
                    {
                        // Keys look like "Port: COM3". Add throws if two devices ever report the
                        // same port name.
                        portDevices.Add("Port: " + serialDevice.PortName, foundDevice);
                    }
                }
            }

            return portDevices;
        }
    }
}
