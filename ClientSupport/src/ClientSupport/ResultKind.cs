namespace ClientSupport
{
    internal enum ResultKind : uint
    {
        Bit0 = 0x00000001,

        LowByte = 0x000000FF
    }
}
