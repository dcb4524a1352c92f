using System;
using Unity.Burst;

namespace Welremex.Jobs
{
    /// <summary>
    /// Unmanaged handle to a function, safe to keep in job structs. Valid while the
    /// FunctionPointerHelper that made it is not disposed.
    /// </summary>
    public struct FunctionPointerPip<T>
        where T : Delegate
    {
        internal FunctionPointer<T> Pointer;

        public T GetDelegate() => Pointer.Invoke;
    }
}
