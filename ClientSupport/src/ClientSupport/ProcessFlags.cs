using System;

namespace ClientSupport
{
    [Flags]
    enum ProcessFlags : uint
    {
        Bit24 = 1 << 24,
        Bit25 = 1 << 25,

        Bit16 = 1 << 16,
        Bit17 = 1 << 17,

        Bit18 = 1 << 18,
        Bit19 = 1 << 19,

        Bit20 = 1 << 20,
        MaskBits16To19 = 0xF0000,
        Bit17Alias = Bit17,

        Bit17Second = Bit17,
        Bit17Third = Bit17,

        MaskBits9To20 = 0x1F0000,
        MaskLow16 = 0xFFFF,

        Bit0 = 1 << 0,
        Bit0Alias = Bit0,

        Bit1 = 1 << 1,
        Bit1Alias = Bit1,

        Bit2 = 1 << 2,
        Bit2Alias = Bit2,

        Bit2Second = Bit2,
        Bit3 = 1 << 3,

        Bit4 = 1 << 4,
        Bit5 = 1 << 5,

        Bit5Alias = Bit5,
        Bit6 = 1 << 6,

        Bit7 = 1 << 7,
        Bit8 = 1 << 8,

        Bit31 = 0x80000000,
        Bit30 = 0x40000000,

        Bit29 = 0x20000000,
        Bit28 = 0x10000000,

        Bit0Third = Bit0,
        Bit1Third = Bit1,

        MaskBits0To1 = Bit0 | Bit1,
        Bit30Alias = Bit30,

        MaskLow16Alias = 0xFFFF,
        MaskBits0To20 = 0x1F01FF,

        MaskBitsMix1 = 0x120089,
        MaskBitsMix2 = 0x120116,
        MaskBitsMix3 = 0x1200A0,
    }
}
