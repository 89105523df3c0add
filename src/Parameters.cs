/*
 * Holds constant serial settings; connecting applies the baud rate, DTR flag and UTF-8 writer
 * encoding from here.
 */
using System.Runtime.CompilerServices;
using Windows.Storage.Streams;

namespace WinUsbRC
{
    static class Parameters
    {
        public const uint ReadBufferSize = 1000;

        public const int BaudRate = 115200;

        public const bool IsDataTerminalReadyEnabled = true;

        public const UnicodeEncoding Encoding = UnicodeEncoding.Utf8;
    }
}
