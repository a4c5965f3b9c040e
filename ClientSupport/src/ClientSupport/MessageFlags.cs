using System;

namespace ClientSupport
{
    [Flags]
    enum MessageFlags : int
    {
        Bit0 = 0x00000001,
        Bit1 = 0x00000002,
        Bit4 = 0x00000010,
        Bit5 = 0x00000020,
        Bit8 = 0x00000100,
    }

    internal enum ServiceState : uint
    {
        Idle = 0x00000000,

        Starting = 0x00000001,
        Running = 0x00000002,
        Pausing = 0x00000003,
        Paused = 0x00000004,
        Stopping = 0x00000005,
        Stopped = 0x00000006,
        Faulted = 0x00000007,
    }
}
