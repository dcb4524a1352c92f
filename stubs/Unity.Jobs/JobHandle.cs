// Stand-in for Unity's JobHandle: an id of a thread-pool task; Complete waits for it (and so for its dependencies).
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;

namespace Unity.Jobs
{
    /// <summary>
    /// Holds only an id, so it can live in unmanaged memory (NativeArray&lt;JobHandle&gt;). Running tasks
    /// are kept by id and dropped once they finish; an unknown id counts as completed.
    /// </summary>
    public struct JobHandle
    {
        static readonly ConcurrentDictionary<long, Task> running = new ConcurrentDictionary<long, Task>();
        static long lastId;

        long id;

        static JobHandle Track(Task task)
        {
            var handle = new JobHandle { id = Interlocked.Increment(ref lastId) };
            running[handle.id] = task;
            task.ContinueWith(t => running.TryRemove(handle.id, out _), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return handle;
        }

        /// <summary>The task behind this handle, or null when it has finished (or never existed).</summary>
        Task Task => id != 0 && running.TryGetValue(id, out var task) ? task : null;

        public void Complete() => Task?.Wait();

        public static void CompleteAll(NativeArray<JobHandle> jobs)
        {
            for (int i = 0; i < jobs.Length; i++)
                jobs[i].Complete();
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1)
        {
            Task a = job0.Task, b = job1.Task;
            if (a == null)
                return job1;
            if (b == null)
                return job0;
            return Track(Task.WhenAll(a, b));
        }

        /// <summary>Jobs start as soon as they are scheduled, so there is nothing to flush.</summary>
        public static void ScheduleBatchedJobs()
        {
        }

        /// <summary>
        /// Runs work on the thread pool once dependsOn has finished. As in Unity, an exception in a
        /// job is logged and does not reach Complete.
        /// </summary>
        internal static JobHandle Start(Action work, JobHandle dependsOn)
        {
            void Guarded()
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }

            Task dependency = dependsOn.Task;
            Task task = dependency == null
                ? Task.Run(Guarded)
                : dependency.ContinueWith(_ => Guarded(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return Track(task);
        }
    }
}
