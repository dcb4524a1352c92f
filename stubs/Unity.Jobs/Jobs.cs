// Stand-in for Unity's IJob / IJobParallelFor and their Schedule/Run extensions: Execute runs on the thread pool.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Jobs.LowLevel.Unsafe;

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    /// <summary>Disposes the [DeallocateOnJobCompletion] fields of a finished job.</summary>
    static class JobCompletion<T> where T : struct
    {
        static readonly FieldInfo[] fields = typeof(T)
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => f.IsDefined(typeof(DeallocateOnJobCompletionAttribute)) && typeof(IDisposable).IsAssignableFrom(f.FieldType))
            .ToArray();

        public static void Deallocate(ref T job)
        {
            foreach (var field in fields)
                ((IDisposable)field.GetValue(job))?.Dispose();
        }
    }

    public static class IJobExtensions
    {
        /// <summary>The job is copied here, as Unity copies it; changes made by Execute stay in the copy.</summary>
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
            => JobHandle.Start(() => Run(jobData), dependsOn);

        public static void Run<T>(this T jobData) where T : struct, IJob
        {
            jobData.Execute();
            JobCompletion<T>.Deallocate(ref jobData);
        }
    }

    public static class IJobParallelForExtensions
    {
        /// <summary>Each batch of innerloopBatchCount indices runs on its own copy of the job.</summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelFor
        {
            int batch = Math.Max(1, innerloopBatchCount);
            int batches = (arrayLength + batch - 1) / batch;
            return JobHandle.Start(() =>
            {
                var options = new ParallelOptions { MaxDegreeOfParallelism = JobsUtility.JobWorkerCount + 1 };
                Parallel.For(0, batches, options, b =>
                {
                    T copy = jobData;
                    int end = Math.Min(arrayLength, (b + 1) * batch);
                    for (int i = b * batch; i < end; i++)
                        copy.Execute(i);
                });
                JobCompletion<T>.Deallocate(ref jobData);
            }, dependsOn);
        }

        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++)
                jobData.Execute(i);
            JobCompletion<T>.Deallocate(ref jobData);
        }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        /// <summary>Unity's default: one worker per core beyond the main thread.</summary>
        static readonly int maxWorkers = Math.Max(1, Environment.ProcessorCount - 1);

        static int jobWorkerCount = maxWorkers;

        public static int JobWorkerCount
        {
            get => jobWorkerCount;
            set => jobWorkerCount = Math.Clamp(value, 0, maxWorkers);
        }

        public static void ResetJobWorkerCount() => jobWorkerCount = maxWorkers;
    }
}
