/*
 * Exception type for this namespace, carrying a message and an optional inner exception.
 */
using System;

namespace ducapi
{
    public class DucException : Exception
    {
        public DucException(string message) : base(message) { }
        public DucException(string message, Exception innerException) : base(message, innerException) { }
    }
}
