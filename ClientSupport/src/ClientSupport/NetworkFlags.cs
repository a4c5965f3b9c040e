using System;

namespace ClientSupport
{
    [Flags]
    internal enum NetworkFlags : uint
    {
        None = 0,

        Bit0 = 1 << 0,

        Bit1 = 1 << 1,

        Bit2 = 1 << 2,

        Bit3 = 1 << 3,
    }
}
