using System;
using System.Collections.Generic;
using System.Threading;
using ModLoaderInterfaces;
using Welremex;

/// <summary>
/// Knows the main thread and runs actions on it: InvokeOnMainThread queues an action from any thread, and
/// the main thread runs due actions during its update (the mod OnUpdate callback), after at least the given
/// delay in seconds. An action queued while the queue runs waits for the next frame.
/// </summary>
public static class ThreadManager
{
    struct QueuedAction
    {
        public Action Action;
        public double DueSeconds;
    }

    static int mainThreadId = -1;
    static readonly List<QueuedAction> queued = new List<QueuedAction>();
    static readonly List<QueuedAction> due = new List<QueuedAction>();

    public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;

    public static void SetMainThread()
    {
        mainThreadId = Thread.CurrentThread.ManagedThreadId;
    }

    public static void InvokeOnMainThread(Action action)
    {
        InvokeOnMainThread(action, 0.0);
    }

    public static void InvokeOnMainThread(Action action, double delaySeconds)
    {
        lock (queued)
        {
            queued.Add(new QueuedAction { Action = action, DueSeconds = Welremex.Time.SecondsSinceStartDouble + delaySeconds });
        }
    }

    /// <summary>
    /// Runs the actions that are due, in the order they were queued; one that throws is logged.
    /// </summary>
    static void RunDue()
    {
        double now = Welremex.Time.SecondsSinceStartDouble;
        lock (queued)
        {
            for (int i = 0; i < queued.Count; i++)
            {
                if (queued[i].DueSeconds <= now)
                {
                    due.Add(queued[i]);
                    queued.RemoveAt(i--);
                }
            }
        }
        foreach (QueuedAction entry in due)
        {
            try
            {
                entry.Action();
            }
            catch (Exception e)
            {
                Log.WriteException("Exception in action invoked on the main thread", e);
            }
        }
        due.Clear();
    }

    class Callbacks : IOnUpdate
    {
        [ModLoader.ModCallback("threadmanager.invokeonmainthread")]
        public void OnUpdate()
        {
            RunDue();
        }
    }
}
