/*
 * Declares the Windows Runtime delegate that receives each non-empty line read from the device,
 * without its line break.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace WinUsbRC
{
    [Windows.Foundation.Metadata.Guid(0x736DD74A, 0x7D95, 0x564A, 0x74, 0xA3, 0xA5, 0x36, 0x82, 0x0D, 0x42, 0xE2)]
    public delegate void ReadCallback([In] string payload);
}
