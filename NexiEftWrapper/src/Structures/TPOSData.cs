using System;
using System.Runtime.InteropServices;

namespace NexiEftWrapper.Structures
{
    /// <summary>
    /// Answer of the terminal: packed text fields, each size counting the terminating zero.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TPOSData
    {
        /// <summary>
        /// "00" when the operation was approved.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
        public string TransactionResult;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
        public string KODescription;        // Why the operation was refused
        /// <summary>
        /// The whole ticket, when Ticket2Ecr asked for it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
        public string Ticket;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        public string PAN;                  // Masked card number
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        public string AcquirerId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
        public string CardType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        public string STAN;
    };
}
