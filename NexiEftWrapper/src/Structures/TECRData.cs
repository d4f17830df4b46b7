using System;
using System.Runtime.InteropServices;

namespace NexiEftWrapper.Structures
{
    /// <summary>
    /// Request from the cash register to the terminal: packed text fields, each size counting the
    /// terminating zero.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TECRData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
        public string TerminalId;           // Terminal ID
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
        public string ECRId;                // Cash register ID
        /// <summary>
        /// In euro cents, as NexiEftExtension.StringToNexiAmount gives it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
        public string Amount;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string PaymentType;
        /// <summary>
        /// "1" when the cash register prints the ticket, so the terminal sends it back.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string Ticket2Ecr;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string ExtendedPaymentType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string DatiAgg;              // Additional fields exchange
        /// <summary>
        /// The STAN of the operation that a void cancels.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        public string STAN;
    };
}
