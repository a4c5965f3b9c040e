namespace ClientSupport
{
    internal enum OptionState : uint
    {
        AllBits = 0xFFFFFFFF,

        Bit0 = 1,

        None = 0,
    }
}
