// Stand-in for Unity.Burst: the attribute and its options, and function pointers that wrap the managed delegate.
using System;
using System.Runtime.InteropServices;

namespace Unity.Burst
{
    public enum OptimizeFor
    {
        Default,
        Performance,
    }

    public enum FloatMode
    {
        Default,
        Strict,
        Fast,
    }

    /// <summary>Nothing is compiled here: the attribute only records its options.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public OptimizeFor OptimizeFor { get; set; }
        public FloatMode FloatMode { get; set; }
    }

    /// <summary>Value is a GCHandle to the delegate, so the struct stays unmanaged.</summary>
    public readonly struct FunctionPointer<T> where T : Delegate
    {
        readonly IntPtr ptr;

        public FunctionPointer(IntPtr ptr)
        {
            this.ptr = ptr;
        }

        public IntPtr Value => ptr;

        public bool IsCreated => ptr != IntPtr.Zero;

        public T Invoke => (T)GCHandle.FromIntPtr(ptr).Target;
    }

    public static class BurstCompiler
    {
        /// <summary>The delegate stays alive until GCHandle.FromIntPtr(pointer.Value).Free().</summary>
        public static FunctionPointer<T> CompileFunctionPointer<T>(T delegateMethod) where T : Delegate
            => new FunctionPointer<T>(GCHandle.ToIntPtr(GCHandle.Alloc(delegateMethod)));
    }
}

namespace Unity.Burst.CompilerServices
{
    /// <summary>Optimiser hints: the values pass through.</summary>
    public static class Hint
    {
        public static bool Likely(bool condition) => condition;

        public static bool Unlikely(bool condition) => condition;

        public static void Assume(bool condition)
        {
        }
    }
}
