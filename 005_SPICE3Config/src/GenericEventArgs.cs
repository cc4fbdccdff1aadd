/*
 * Carries one value of any type as event data, set once at construction.
 */
using System;

namespace SPICE3Config
{
    public class GenericEventArgs<T> : EventArgs
    {
        public T Data { get; private set; }
        public GenericEventArgs(T data)
        {
            Data = data;
        }
    }
}
