using System;

namespace ClientSupport
{
    [Flags]
    enum SecurityFlags : int
    {
        Bit0 = 1 << 0,

        Bit1 = 1 << 1,

        Bit2 = 1 << 2,

        Bit3 = 1 << 3,

        Bit4 = 1 << 4,

        Bit5 = 1 << 5,

        Bit6 = 1 << 6,

        Bit7 = 1 << 7,

        Bit8 = 1 << 8,

        Bit16 = 1 << 16,

        MaskBits16To19 = 0xF0000,

        MaskAll = 0xF01FF,
    }
}
