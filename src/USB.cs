/*
 * Empty sealed class that the ExclusiveTo attributes name as owner.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation.Metadata;

namespace WinUsbRC
{
    public sealed class USB { }
}
