/*
 * Binds managed code to the native IAE17.dll driver through stdcall exports and adds helpers that
 * turn structs into bytes and back. Most exports take a request struct and a response struct by
 * reference and return an int status, which Wrapper treats as success only when it is zero. A few
 * exports take raw byte buffers or unmanaged pointers with explicit sizes instead. DllExist checks
 * that the driver is present before any export is called, and Extensions flattens the Ethernet
 * parameters into the byte form InitEth expects.
 */
using System;
using System.Runtime.InteropServices;

using NexiEftWrapper.Resources;

namespace NexiEftWrapper
{
    /// <summary>
    /// Declares the native driver entry points with exact names and the stdcall convention.
    /// </summary>
    internal static class NexiExternMethods
    {
        /// <summary>
        /// The loader resolves this name on the first call to any export, not when the class loads;
        /// DllExist builds its path from the same name.
        /// </summary>
        private const string DllName = "IAE17.dll";

        /// <summary>
        /// Uses the AX prefix, while IAE17_Status below has the same signature but is a separate
        /// export; Wrapper.Status calls this one.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_Status(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);

        /// <summary>
        /// The array is returned filled by the driver, so its length must cover what the driver
        /// writes.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_GetVersion([Out] char[] Version);
        /// <summary>
        /// Expects a zero-terminated byte string, and a byte array carries no terminator of its
        /// own, so Wrapper appends one before UTF-8 encoding.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17_SetDebugPath([In] byte[] DebugPath);

        /// <summary>
        /// Returns nothing, so a failure while releasing can't be seen by the caller.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern void IAE17AX_Free();
        /// <summary>
        /// Takes an int flag; Wrapper maps true to 1 and false to 0.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern void IAE17AX_SetDebugStatus([In] int enableDebug);

        /// <summary>
        /// Receives the TETHParametersAX struct as the bytes produced by getBytes, so the struct's
        /// marshalled layout must match what the driver reads.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern void IAE17AX_InitEth([In] byte[] tETHParametersAX);

        /// <summary>
        /// Wrapper ignores the returned int, so a rejected timeout goes unnoticed.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17_SetTimeout([In] int Timeout);

        /// <summary>
        /// The driver writes its answer into tPOSData, which reaches the caller through ref, and
        /// the returned int is the status code that Wrapper turns into an exception when it is
        /// nonzero.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_Payment(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_PaymentExt(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17_PaymentContractData(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);
        /// <summary>
        /// The metadata buffer is filled by the driver, and its size value is passed by reference
        /// to and from it.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_PaymentExtMetadata(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData, [In] Int16 DirectPrintOk, 
                [In] Int16 DirectPrintKO, [Out]byte[] tXMLTicketMetadata, ref uint tXMLTicketMetadataMaxSize);

        /// <summary>
        /// Refund, Void and VoidR use the IAE17_ prefix without AX, but they take the same pair of
        /// structs and return the same kind of status.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17_Refund(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);

        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17_Void(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17_VoidR(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);

        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_Closure(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_TerminalBalance(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);

        /// <summary>
        /// The three preauthorization exports share one signature and differ only in the entry
        /// point they call.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_Preauthorization(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_PreauthorizationInt(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_PreauthorizationClose(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);

        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_Dll(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17_Status(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17_LastResult(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17_Reprint(ref Structures.TECRData tECRData, ref Structures.TPOSData tPOSData);
        /// <summary>
        /// The Evoluto status variants answer in TPOSEvolutoData rather than TPOSData, so the
        /// struct passed must match the export.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_StatoPosEvolutoA(ref Structures.TECRData tECRDataAX, ref Structures.TPOSEvolutoData POSDataAX);
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_StatoPosEvolutoB(ref Structures.TECRData tECRDataAX, ref Structures.TPOSEvolutoData tPOSEvolutoData);
        /// <summary>
        /// The only export here that also takes the Evoluto request struct.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17_SelectTID(ref Structures.TECREvolutoData tECREvolutoData, ref Structures.TPOSEvolutoData tPOSEvolutoData);
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int IAE17AX_TerminalBalanceEvoluto(ref Structures.TECRData tECRData, ref Structures.TPOSEvolutoData tPOSEvolutoData);

        #region Xml methods

        /// <summary>
        /// Takes raw byte buffers with explicit sizes; the response size is passed by reference.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int XML_IAE17_PaymentExt([In]byte[] ECRDataAX, [In] uint ECRDataAXSize, [Out] byte[] POSDataAX, ref uint POSDataAXSize);
        /// <summary>
        /// Passes pointers and sizes by reference, so the caller allocates and frees the unmanaged
        /// memory and the driver can write back both. CharSet has no effect here because no string
        /// or char parameter is declared.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int XML_IAE17_PaymentEnhanced(ref IntPtr ECRDataAX, ref uint ECRDataAXSize, ref IntPtr POSDataAX, ref uint POSDataAXSize);
        /// <summary>
        /// Uses Int32 sizes, unlike the uint sizes of the payment variant above.
        /// </summary>
        [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int XML_IAEX7_RefundEnhanced(ref IntPtr ECRDataAX, ref Int32 ECRDataAXSize, ref IntPtr POSDataAX, ref Int32 POSDataAXSize);
        #endregion

        /// <summary>
        /// Checks the library's own folder, where the loader looks for the driver first, whatever the
        /// current working directory.
        /// </summary>
        public static bool DllExist()
        {
            // Assembly.Location is the loaded assembly's file path, and the driver name is joined
            // to its folder.
            return System.IO.File.Exists(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(typeof(NexiExternMethods).Assembly.Location), DllName));
        }
    }



    /// <summary>
    /// Works on any struct type and any byte array; fromBytes reverses getBytes when the array
    /// comes from the same type.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Copies a struct into a byte array through unmanaged memory, following its declared
        /// layout and string field sizes.
        /// </summary>
        public static byte[] getBytes<T>(this T str) where T : struct
        {
            // Marshal.SizeOf gives the unmanaged size from the layout attributes, which can differ
            // from the managed size. For example, a string field declared with a fixed length
            // counts that length, not the current string's.
            int size = Marshal.SizeOf(str);
            byte[] arr = new byte[size];

            IntPtr ptr = Marshal.AllocHGlobal(size);
            // The third argument frees any prior content of the unmanaged block, which here is
            // freshly allocated.
            Marshal.StructureToPtr(str, ptr, true);
            // Copies the marshalled bytes into managed memory before the block is freed, so the
            // array stays valid afterwards.
            Marshal.Copy(ptr, arr, 0, size);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }
        /// <summary>
        /// The array must hold at least the struct's marshalled size, or the copy throws.
        /// </summary>
        public static T fromBytes<T>(this byte[] arr) where T : struct
        {
            // The default instance exists only to give SizeOf and GetType a value to work on.
            T  str = default(T);

            int size = Marshal.SizeOf(str);
            IntPtr ptr = Marshal.AllocHGlobal(size);

            // Only the first size bytes are read, and any extra bytes in a longer array are
            // ignored.
            Marshal.Copy(arr, 0, ptr, size);

            // PtrToStructure returns a new boxed instance, which the cast unboxes.
            str = (T)Marshal.PtrToStructure(ptr, str.GetType());
            // Freed once the struct is built, since the result holds its own copies of the field
            // values.
            Marshal.FreeHGlobal(ptr);
            return str;
        }
    }


}
