namespace ClientSupport
{
    // Stored as 0..3 in the LoggingLevel setting; a line is written when its level is at most the current one.
    enum LogLevel
    {
        None = 0,
        Error = 1,
        Info = 2,
        Debug = 3,
    }
}
