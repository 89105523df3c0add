/*
 * Declares two Windows Runtime interfaces, each given a fixed GUID and restricted to the USB class
 * by ExclusiveTo. The instance interface pairs callback registration with connect, write and
 * disconnect calls that report a Result, and UsbSerialClient implements it.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace WinUsbRC
{
    [Windows.Foundation.Metadata.Guid(0xEF0EF927, 0x6332, 0x5D00, 0x45, 0x91, 0xFA, 0x51, 0x4F, 0xE1, 0x90, 0xB4)]
    [ExclusiveTo(typeof(USB))]
    internal interface IUSBClass
    {
        void RegisterDeviceRemovedCallback([In] DeviceRemovedCallback callback);

        Result RegisterReadCallback([In] ReadCallback callback);

        Result RemoveReadCallback();

        /// <summary>
        /// The implementation appends a line break to the data before storing it to the device.
        /// </summary>
        Windows.Foundation.IAsyncOperation<Result> Write([In] string data);

        Windows.Foundation.IAsyncOperation<Result> ConnectToDevice([In] Windows.Devices.Enumeration.DeviceInformation deviceInfo);

        Result DisconnectDevice();
    }

    [Windows.Foundation.Metadata.Guid(0x0BF0864D, 0x436A, 0x5E6C, 0x7F, 0x85, 0xA7, 0x46, 0x39, 0xB3, 0x94, 0x5A)]
    [ExclusiveTo(typeof(USB))]
    internal interface IUSBStatic
    {
        USB Current { get; }
    }
}
