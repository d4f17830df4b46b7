using System;
using System.Runtime.InteropServices;

namespace NexiEftWrapper.Structures
{
    /// <summary>
    /// Packed totals from the acquirer, held as fixed-length text fields rather than numbers.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TDatiAquirerTB
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string AquirerlId;                    // ID dell'Aquirer a cui appartiene il sistema del terminale
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        public string NumeroTotalePagamenti;         // Numero totale dei pagamenti eseguiti con il terminale
        /// <summary>
        /// In euro cents, so "1050" means 10.50 euro.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string ImportoTotalePagamenti;        // Importo totale dei pagamenti eseguiti con il terminale in centesimi di euro
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        public string NumeroTotaleStorni;            // Numero totale degli storni eseguiti con il terminale
        /// <summary>
        /// Also in euro cents, like the payment total.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string ImportoTotaleStorni;           // Importo totale degli storni eseguiti con il terminale in centesimi di euro
    };
}
