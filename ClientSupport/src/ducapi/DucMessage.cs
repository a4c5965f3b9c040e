/*
 * Empty abstract serializable base; its protected constructor means only subclasses can be
 * created.
 */
using System;

namespace ducapi
{
    [Serializable]
    abstract class DucMessage
    {
        protected DucMessage() { }
    }
}
