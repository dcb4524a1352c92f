using System;
using System.Runtime.InteropServices;
using Unity.Burst;

namespace Welremex.Jobs
{
    /// <summary>
    /// Compiles a method into a function pointer that jobs can carry (PointerPip). Keep the
    /// helper alive as long as jobs may call it; Dispose releases the pointer.
    /// </summary>
    public class FunctionPointerHelper<T> : IDisposable
        where T : Delegate
    {
        public FunctionPointerPip<T> PointerPip { get; private set; }

        public FunctionPointerHelper(T method)
        {
            PointerPip = new FunctionPointerPip<T> { Pointer = BurstCompiler.CompileFunctionPointer(method) };
        }

        public void Dispose()
        {
            if (PointerPip.Pointer.IsCreated)
            {
                GCHandle.FromIntPtr(PointerPip.Pointer.Value).Free();
                PointerPip = default;
            }
        }
    }
}
