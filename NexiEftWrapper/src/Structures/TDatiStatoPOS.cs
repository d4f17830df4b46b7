using System;
using System.Runtime.InteropServices;

namespace NexiEftWrapper.Structures
{
    /// <summary>
    /// Terminal state record with fixed text fields; each size includes the terminating zero.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TDatiStatoPOS
    {
        /// <summary>
        /// Nine characters of storage, so at most eight of terminal ID.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
        public string TerminalId;		////	Terminal ID number 
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
        public string CodiceAzienda;		////	EAN code of the company 
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string PrimaRigaScontrino;	////	First line of the receipt 
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string StatoPos;			////	POS State 
    };
}
