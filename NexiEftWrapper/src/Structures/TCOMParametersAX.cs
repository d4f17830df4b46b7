/*
 * Byte-packed structure for passing fixed-width text fields to native code: each ByValTStr field
 * is marshaled inline as a block of SizeConst characters, one after another with no padding.
 */
using System.Runtime.InteropServices;

namespace NexiEftWrapper.Structures
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCOMParametersAX
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
        public string IPAddress;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string BaudRate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string DataBits;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string Parity;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string StopBits;

    }
}
