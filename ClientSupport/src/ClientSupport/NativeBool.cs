using System.Runtime.InteropServices;

namespace ClientSupport
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct NativeBool
    {
        [MarshalAs(UnmanagedType.Bool)] public bool Enabled;
    }
}
