using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using UnityEngine.Profiling;

namespace Welremex.Threading {
    /// <summary>
    /// A non-recursive spinning reader-writer lock. Ensure that you wrap this in try-finally blocks to handle exceptions!
    /// The writer lock must already be held by the same thread if acquiring the reader lock. If the reader lock must be
    /// acquired before the writer lock, a large performance loss must be taken at adding a reader and writer spinning part.
    /// In such a situation, simply use the ReadWriteSpinLockRecursiveWriter instead.
    /// </summary>
    public struct ReadWriteSpinLock {
        /// <summary>
        /// Spinning doesn't immediately throw an exception; this locking system happens very frequently which leads
        /// to a long period between GC collections and thus tools like the Unity Profiler heap size counter are useless.
        /// </summary>
        private const uint TIMEOUT_MS = 2500u;

        /// <summary>
        /// Using 1<<30
        /// </summary>
        private const int WriterCountMask = 1 << 30;

        private int state;

        /// <summary>
        /// Returns whether or not this type of lock is currently locked in reader mode
        /// </summary>
        public bool IsLockedReader {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => state > 0 && state < WriterCountMask;
        }

        /// <summary>
        /// Returns whether or not this type of lock is currently locked in writer mode
        /// </summary>
        public bool IsLockedWriter {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => state >= WriterCountMask;
        }

        /// <summary>
        /// Returns whether or not this type of lock is currently locked in either reader or writer mode
        /// </summary>
        public bool IsLocked {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => state != 0;
        }

        [Conditional("UNITY_ASSERTIONS")]
        public void AssertIsLocked() {
            #if UNITY_ASSERTIONS
            if (state <= 0) {
                throw new Exception("Not locked!");
            }
            #endif
        }

        [Conditional("UNITY_ASSERTIONS")]
        public void AssertIsLockedWriter() {
            #if UNITY_ASSERTIONS
            if (state < WriterCountMask) {
                throw new Exception("Not locked in writer mode!");
            }
            #endif
        }

        /// <summary>
        /// Blocks until it can read from the given data. If it is not possible to access this is blocked from writing, then this will spin until it can access it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EnterReader() {
            int current = state;
            if (current >= WriterCountMask || Interlocked.CompareExchange(ref state, current + 1, current) != current) {
                EnterReaderSpinning();
            }
        }

        /// <summary>
        /// Blocks until it can write to the given data. If it is not possible to write because another thread is reading the data, this will spin until it can.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EnterWriter() {
            int current = state;
            if (current >= WriterCountMask || Interlocked.CompareExchange(ref state, current | WriterCountMask, current) != current) {
                EnterWriterLoop();
            }
            SpinWait spinner = default;
            while (state != WriterCountMask) {
                spinner.SpinOnce();
            }
        }

        /// <summary>
        /// Releases a reading lock, allowing other threads to either read or write this data. Preferably wrap this in a try-finally block to prevent deadlocks.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ExitReader() {
            for (int current = state; Interlocked.CompareExchange(ref state, current - 1, current) != current; current = state);
        }

        /// <summary>
        /// Releases a writing lock, allowing other threads to either read or write this data. Preferably wrap this in a try-finally block to prevent deadlocks.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ExitWriter() {
            for (int current = state; Interlocked.CompareExchange(ref state, 0, current) != current; current = state);
        }

        /// <summary>
        /// The spinning only section of EnterReader, see that function for comment explanation
        /// </summary>
        private void EnterReaderSpinning() {
            SpinWait spinner = default;
            uint startTimeMS = (uint)Environment.TickCount;
            for (int current = state; current >= WriterCountMask || Interlocked.CompareExchange(ref state, current + 1, current) != current; current = state) {
                if (spinner.NextSpinWillYield && (uint)(Environment.TickCount - (int)startTimeMS) > TIMEOUT_MS) {
                    throw new TimeoutException("Locking took too long; probably deadlocking!");
                }
                spinner.SpinOnce();
            }
        }

        /// <summary>
        /// The spinning only section of EnterWriter, see that function for comment explanation
        /// </summary>
        private void EnterWriterLoop() {
            SpinWait spinner = default;
            uint startTimeMS = (uint)Environment.TickCount;
            for (int current = state; current >= WriterCountMask || Interlocked.CompareExchange(ref state, current | WriterCountMask, current) != current; current = state) {
                if (spinner.NextSpinWillYield && (uint)(Environment.TickCount - (int)startTimeMS) > TIMEOUT_MS) {
                    throw new TimeoutException("Locking took too long; probably deadlocking!");
                }
                spinner.SpinOnce();
            }
        }
    }

    /// <summary>
    /// A reader-writer lock that recursively reenters if the reader or writer functions are called multiple times but on the same thread.
    /// </summary>
    public struct ReadWriteSpinLockRecursiveWriter {
        /// <summary>
        /// Spinning doesn't immediately throw an exception; this locking system happens very frequently which leads
        /// to a long period between GC collections and thus tools like the Unity Profiler heap size counter are useless.
        /// </summary>
        private const uint TIMEOUT_MS = 2500u;

        private const int ReaderCountMask = (1 << 24) - 1;

        private const int WriterCountIncrementer = 1 << 24;

        private int state;
        private int lastWriteThreadID;

        /// <summary>
        /// Returns whether or not this type of lock is currently locked in reader mode
        /// </summary>
        public bool IsLockedReader {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => state > 0 && state < WriterCountIncrementer;
        }

        /// <summary>
        /// Returns whether or not this type of lock is currently locked in writer mode
        /// </summary>
        public bool IsLockedWriter {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => state >= WriterCountIncrementer;
        }

        /// <summary>
        /// Returns whether or not this type of lock is currently locked in writer mode by the calling thread
        /// </summary>
        public bool IsLockedWriterThisThread {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => state >= WriterCountIncrementer && Thread.CurrentThread.ManagedThreadId == lastWriteThreadID;
        }

        /// <summary>
        /// Returns whether or not this type of lock is currently locked in either reader or writer mode
        /// </summary>
        public bool IsLocked {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => state != 0;

        }

        [Conditional("UNITY_ASSERTIONS")]
        public void AssertIsLocked() {
            #if UNITY_ASSERTIONS
            if(state <= 0) {
                throw new Exception("Not locked!");
            }
            #endif
        }

        [Conditional("UNITY_ASSERTIONS")]
        public void AssertIsLockedWriter() {
            #if UNITY_ASSERTIONS
            if(state < WriterCountIncrementer) {
                throw new Exception("Not locked in writer mode!");
            }
            #endif
        }

        /// <summary>
        /// Blocks until it can read from the given data. If it is not possible to access this is blocked from writing,
        /// then this will spin until it can or until a timeout happens at 2.5s.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EnterReader() {
            int current;
            do {
                current = state;
                if(current < WriterCountIncrementer) { //either free or someone already has the reader lock open
                    if(Interlocked.CompareExchange(ref state, current + 1, current) == current) { //increase count by 1
                        return;
                    }
                    EnterReaderSpinning(); //failed to increase count by 1... then someone got in so reset the spinning and wait until it's free-ish to try again
                    return;
                }
                if(lastWriteThreadID == Thread.CurrentThread.ManagedThreadId) { //we're actually already holding the write lock! so we can enter the reader - or just exit it instantly
                    if(Interlocked.CompareExchange(ref state, current + 1, current) == current) { //increase count by 1
                        return;
                    }
                } else { //another thread holds the writer lock, so spin until it's released
                    EnterReaderSpinning();
                    return;
                }
            } while(true);

        }

        /// <summary>
        /// Blocks until it can write to the given data. If it is not possible to write because another thread is reading the data,
        /// this will spin until it can or until a timeout happens at 2.5s.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EnterWriter() {
            int current;
            do {
                current = state;
                if(current < WriterCountIncrementer) { //either free or someone already has the reader lock open
                    if(Interlocked.CompareExchange(ref state, current + WriterCountIncrementer, current) == current) { //increase count by writer incrementer
                        break; //break out of the loop to the spinner
                    }
                    EnterWriterLoop(); //failed to increase, so start spinning
                    break;
                }
                if(lastWriteThreadID == Thread.CurrentThread.ManagedThreadId) { //we're actually already holding the write lock! so we can enter the reader - or just exit it instantly
                    if(Interlocked.CompareExchange(ref state, current + WriterCountIncrementer, current) == current) { //increase count by writer incrementer
                        return;
                    }
                } else { //another thread holds the writer lock, so start spinning
                    EnterWriterLoop();
                    break;
                }
            } while(true);

            //successful exit means we have the writer lock on but we're still waiting on a reader to exit so spin until that's done
            SpinWait spinner = default;
            current = state;
            while((current & ReaderCountMask) != 0) { //so while we have readers, keep spinning. new readers won't attempt to access since the writer lock is active
                spinner.SpinOnce();
                current = state;
            }

            //we actually have the good stuff, write down the thread id since we re-enter the writer lock on this thread
            lastWriteThreadID = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Releases a reading lock, allowing other threads to either read or write this data. Preferably wrap this in a try-finally block to prevent deadlocks.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ExitReader() {
            for(int current = state; Interlocked.CompareExchange(ref state, current - 1, current) != current; current = state);
        }

        /// <summary>
        /// Releases a writing lock, allowing other threads to either read or write this data. Preferably wrap this in a try-finally block to prevent deadlocks.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ExitWriter() {
            int current;
            do {
                current = state;
                if(current == WriterCountIncrementer) { //no actual readers entered, thus reset the thread entered too
                    lastWriteThreadID = -1;
                }
            } while(Interlocked.CompareExchange(ref state, current - WriterCountIncrementer, current) != current);
        }

        /// <summary>
        /// The spinning only section of EnterReader; see that function for comment explanation
        /// </summary>
        private void EnterReaderSpinning() {
            SpinWait spinner = default;
            uint startTimeMS = (uint)Environment.TickCount;
            for(int current = state; current >= WriterCountIncrementer || Interlocked.CompareExchange(ref state, current + 1, current) != current; current = state) {
                if(spinner.NextSpinWillYield && (uint)(Environment.TickCount - (int)startTimeMS) > TIMEOUT_MS) {
                    throw new TimeoutException("Locking took too long; probably deadlocking!");
                }
                spinner.SpinOnce();
            }
        }

        /// <summary>
        /// The spinning only section of EnterWriter; see that function for comment explanation
        /// </summary>
        private void EnterWriterLoop() {
            SpinWait spinner = default;
            uint startTimeMS = (uint)Environment.TickCount;
            do {
                int current = state;
                if(current >= WriterCountIncrementer) { //a writer is already entered; might be us
                    if(lastWriteThreadID == Thread.CurrentThread.ManagedThreadId) { //it is us! recursively enter thanks
                        if (Interlocked.CompareExchange(ref state, current + WriterCountIncrementer, current) == current) { //increase count by writer incrementer
                            return;
                        }
                        continue;
                    }
                } else { //no writer nor readers entered
                    if(Interlocked.CompareExchange(ref state, current + WriterCountIncrementer, current) == current) { //increase count by writer incrementer
                        return;
                    }
                }

                if (spinner.NextSpinWillYield && (uint)(Environment.TickCount - (int)startTimeMS) > TIMEOUT_MS) {
                    throw new TimeoutException("Locking took too long; probably deadlocking!");
                }
                spinner.SpinOnce();
            } while (true);
        }
    }

    /// <summary>
    /// A spinning lock with 4 bytes of variables
    /// </summary>
    public struct SpinLock {
        /// <summary>
        /// Spinning doesn't immediately throw an exception; this locking system happens very frequently which leads
        /// to a long period between GC collections and thus tools like the Unity Profiler heap size counter are useless.
        /// </summary>
        private const uint TIMEOUT_MS = 2500u;

        private int state;

        public bool IsLocked {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => state != 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Enter() {
            if(Interlocked.CompareExchange(ref state, 1, 0) != 0) {
                EnterSpin();
                return;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryEnterNoSpin() {
            return Interlocked.CompareExchange(ref state, 1, 0) == 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Exit() {
            Volatile.Write(ref state, 0);
        }

        private void EnterSpin() {
            SpinWait spinner = default;
            uint startTimeMS = (uint)Environment.TickCount;
            while (Interlocked.CompareExchange(ref state, 1, 0) != 0) {
                if (spinner.NextSpinWillYield && (uint)(Environment.TickCount - (int)startTimeMS) > TIMEOUT_MS) {
                    throw new TimeoutException("Locking took too long; probably deadlocking!");
                }
                spinner.SpinOnce();
            }
        }
    }

    /// <summary>
    /// A wrapper for threads that automatically handles joining threads on the shutdown callback.
    /// Only supplies your function with a single argument, which is not (yet) thread-safe to read or write to!
    /// Safe to destroy wrappers by dereferencing
    /// </summary>
    [ModLoader.ModManager]
    public class ThreadSafeQuitWrapper {
        public enum EQuitType {
            /// <summary>
            /// This thread will automatically be joined when the game quits. Prefer always using this type if you wish to quit the thread whenever the game quits it free.
            /// </summary>
            Automatic,
            /// <summary>
            /// This thread will _NOT_ automatically be joined when the game quits. It is of your ownership to join the thread, preferably whenever you clean up e.g. world data.
            /// </summary>
            Manual
        }

        public Thread ActiveThread;

        public int ThreadID {
            get; private set;
        }

        public Func<ThreadSafeQuitWrapper, bool> ActiveFunction;

        public bool KeepAlive {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => keepAlive && (quitType != EQuitType.Automatic || !Application.IsQuiting);
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => keepAlive = value;
        }

        public bool IsAlive {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ActiveThread?.IsAlive ?? false;
        }

        public string ThreadName;
        public AutoResetEvent AutoResetEvent;

        static List<WeakReference<ThreadSafeQuitWrapper>> QuitWrappers = new List<WeakReference<ThreadSafeQuitWrapper>>();

        EQuitType quitType;
        bool keepAlive;

        public ThreadSafeQuitWrapper(string threadName, Func<ThreadSafeQuitWrapper, bool> func, EQuitType quitType = EQuitType.Automatic, ThreadPriority priority = ThreadPriority.Normal) {
            this.quitType = quitType;
            
            //since the getter checks whether it's alive or if it's available, just cleanup the ones that were 'freed'
            QuitWrappers = QuitWrappers.Where(weakref => weakref.TryGetTarget(out _)).ToList();

            QuitWrappers.Add(new WeakReference<ThreadSafeQuitWrapper>(this));
            KeepAlive = true;
            AutoResetEvent = new AutoResetEvent(false);
            ThreadName = threadName;
            ActiveFunction = func;
            ActiveThread = new Thread(ActionWrapper);
            ActiveThread.IsBackground = true;
            ActiveThread.Priority = priority;
            ActiveThread.Start();
            ThreadID = ActiveThread.ManagedThreadId;
        }

        public void Join() {
            if (ActiveThread.IsAlive) {
                keepAlive = false;
                AutoResetEvent.Set();
                if (!ActiveThread.Join(10000)) {
                    Log.WriteWarning("Could not join thread " + ThreadName + " within 10 seconds! Aborting thread");
                    ActiveThread.Abort();
                }
            }
        }

        void ActionWrapper() {
            while (KeepAlive) {
                try {
                    Log.Write("Thread " + ThreadName + " (Re)started");
                    while (KeepAlive && ActiveFunction(this)); //yes, this is empty
                }
                catch (NullReferenceException ex) {
                    if (GameManager.WorldContext.World != null) {
                        Log.WriteException("Exception in thread " + ThreadName, ex);
                    }
                }
                catch (ThreadAbortException) {
                    //abortion is good!
                }
                catch (Exception ex) {
                    Log.WriteException("Exception in thread " + ThreadName, ex);
                }
                finally {
                    //Or else you'll get 20+ threads idling in the profiler ._.
                    Profiler.EndThreadProfiling();
                }
            }
            Log.Write("Thread " + ThreadName + " stopped");
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuit, "welremex.jointhreads", 500f)]
        static void JoinThread() {
            for (int i = 0; i < QuitWrappers.Count; i++) {
                if (QuitWrappers[i].TryGetTarget(out var wrapper)) {
                    wrapper.AutoResetEvent.Set();
                }
            }
            for (int i = 0; i < QuitWrappers.Count; i++) {
                if (QuitWrappers[i].TryGetTarget(out var wrapper) && wrapper.quitType == EQuitType.Automatic) {
                    wrapper.Join();
                }
            }
            QuitWrappers.Clear(); //can't be 100% sure
        }
    }

    /// <summary>
    /// A simple object that has two methods for taking ownership of something.
    /// Upon debug assertions, these functions get called to check if the calling thread is still the one that owns it.
    /// Structs have 0 byte structural overhead; these will be removed in non-assertions builds entirely.
    /// </summary>
    public struct SoloAccessDebugLock {
        [Conditional("UNITY_ASSERTIONS")]
        public void TakeOwnership() {
        }

        [Conditional("UNITY_ASSERTIONS")]
        public void ReturnOwnership() {
        }

        [Conditional("UNITY_ASSERTIONS")]
        public void AssertCanTakeOwnership() {
        }
    }
}
