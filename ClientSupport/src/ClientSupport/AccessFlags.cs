using System;

namespace ClientSupport
{
    [Flags]
    enum AccessFlags : uint
    {
        Bit0 = 0x00000001,
        Bit1 = 0x00000002,
        Bit2 = 0x00000004,
        Bit3 = 0x00000008,
        Bit4 = 0x00000010,
        Bit5 = 0x00000020,
        Bit6 = 0x00000040,
        Bit31 = 0x80000000,
    }
}
