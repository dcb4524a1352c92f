using System;
using System.Collections.Generic;

namespace Welremex
{
    /// <summary>
    /// The game's side of the application lifetime. Shutdown work is registered with OnQuit and runs once,
    /// by ascending order, when Kill is called (from GameManager's OnApplicationQuit, or its Update after
    /// QueueKill). Each action is logged and guarded, so one failing action doesn't stop the rest.
    /// </summary>
    public static class Application
    {
        /// <summary>
        /// Common orders for OnQuit; lower runs earlier.
        /// </summary>
        public static class ExecutionOrder
        {
            public const int Early = -100000;
        }

        struct QuitAction
        {
            public int Order;
            public int Sequence;
            public Action Action;
            public string Name;
        }

        static readonly List<QuitAction> quitActions = new List<QuitAction>();
        static volatile bool isQuiting;
        static volatile bool isQuitQueued;
        static volatile bool isKilled;

        /// <summary>
        /// True from the moment Kill starts.
        /// </summary>
        public static bool IsQuiting => isQuiting;

        /// <summary>
        /// True once QueueKill asked for a shutdown on the next frame.
        /// </summary>
        public static bool IsQuitQueued => isQuitQueued;

        /// <summary>
        /// True until Kill has run the quit actions.
        /// </summary>
        public static bool IsAlive => !isKilled;

        public static void OnQuit(int order, Action action, string name)
        {
            lock (quitActions)
            {
                quitActions.Add(new QuitAction { Order = order, Sequence = quitActions.Count, Action = action, Name = name });
            }
        }

        /// <summary>
        /// Asks for a shutdown; GameManager's Update then kills and quits on the main thread.
        /// </summary>
        public static void QueueKill()
        {
            isQuitQueued = true;
        }

        /// <summary>
        /// Runs the quit actions once, lowest order first (equal orders in registration order); later
        /// calls do nothing.
        /// </summary>
        public static void Kill()
        {
            QuitAction[] actions;
            lock (quitActions)
            {
                if (isQuiting)
                {
                    return;
                }
                isQuiting = true;
                quitActions.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Sequence.CompareTo(b.Sequence));
                actions = quitActions.ToArray();
            }
            Log.Write("Quitting");
            foreach (QuitAction quit in actions)
            {
                try
                {
                    Log.Write("Quit: " + quit.Name);
                    quit.Action?.Invoke();
                }
                catch (Exception e)
                {
                    Log.WriteException("Exception in quit action " + quit.Name, e);
                }
            }
            isKilled = true;
        }
    }
}
