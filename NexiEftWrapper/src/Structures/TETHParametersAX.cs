/*
 * Packs the terminal's address and port as fixed text fields whose sizes count the terminating
 * zero.
 */
using System.Runtime.InteropServices;

namespace NexiEftWrapper.Structures
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TETHParametersAX
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string IPAddress;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
        public string Port;
    }
}
