/*
 * Event arguments carrying a list; the constructor stores the caller's list reference, not a copy.
 */
using System;
using System.Collections.Generic;

namespace ducapi
{
    public class ListEventArgs<T> : EventArgs
    {
        private List<T> list;
        public List<T> List { get { return list; } }
        public ListEventArgs(List<T> list) { this.list = list; }
    }
}
