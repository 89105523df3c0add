using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation.Metadata;

namespace WinUsbRC
{
    public enum Status
    {
        /// <summary>
        /// Error is 0, so a default Result counts as an error.
        /// </summary>
        Error,
        Success,
    }

    // <summary>
    // Represents a return value of methods by using a boolean flag and a text message
    // </summary>
    public struct Result
    {
        /// <summary>
        /// Payload carries either a success message or the exception text.
        /// </summary>
        public Status Status;
        public string Payload;
    }
}
