/*
 * Busy-wait lock over one int. Enter loops on CompareExchange until it turns 0 into 1, and Exit
 * stores 0 with a volatile write. It is not reentrant. Being a struct, it must be shared by
 * reference, because a copy has its own state.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace Welremex.Collections.Native
{
    public struct UnsafeNativeSpinLock
    {
        int state;

        public bool IsLocked 
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => state != 0;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Enter()
        {
            do
            {
            } while (Interlocked.CompareExchange(ref state, 1, 0) != 0);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Exit()
        {
            Volatile.Write(ref state, 0);
        }
    }
}
