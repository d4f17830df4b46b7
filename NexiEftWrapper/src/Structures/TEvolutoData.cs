using System.Runtime.InteropServices;

namespace NexiEftWrapper.Structures
{
    /// <summary>
    /// Named by driver declarations that nothing calls; no field of them is used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TPOSEvolutoData
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TECREvolutoData
    {
    }
}
