/*
 * Declares the Windows Runtime delegate, with a fixed interface GUID, that device removal invokes
 * without arguments.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace WinUsbRC
{
    [Guid(0x94B348BC, 0x768A, 0x58DD, 0x4A, 0x19, 0x57, 0xD5, 0x7F, 0x2E, 0x09, 0x74)]
    public delegate void DeviceRemovedCallback();
}
