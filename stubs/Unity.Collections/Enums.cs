// Stand-in for Unity.Collections' enums Allocator, NativeArrayOptions and NativeLeakDetectionMode.
namespace Unity.Collections
{
    /// <summary>
    /// Unity also defines AudioKernel = 5, absent here.
    /// </summary>
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    public enum NativeLeakDetectionMode
    {
        Disabled = 1,
        Enabled = 2,
        EnabledWithStackTrace = 3,
    }
}
