using System;
using System.Collections.Concurrent;
using System.Threading;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Raises event handlers off the caller's thread. The handlers run one after another on one
    /// background thread, in the order they were queued.
    /// </summary>
    public static class AsyncHelper
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly BlockingCollection<Action> s_Queue = new BlockingCollection<Action>();
        private static readonly Thread s_Worker = StartWorker();

        private static Thread StartWorker()
        {
            Thread worker = new Thread(() =>
            {
                foreach (Action action in s_Queue.GetConsumingEnumerable())
                    action();
            });
            worker.IsBackground = true;
            worker.Name = "MTB events";
            worker.Start();
            return worker;
        }

        /// <summary>
        /// Queues one call of handler with args. A handler that throws is logged.
        /// </summary>
        public static void FireAndForget(string source, Delegate handler, params object[] args)
        {
            s_Queue.Add(() =>
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (Exception ex)
                {
                    log.Error("Event handler of " + source + " failed", ex);
                }
            });
        }

        /// <summary>
        /// Queues one call of every handler of an event.
        /// </summary>
        public static void FireEvent(string source, Delegate handlers, params object[] args)
        {
            if (handlers == null)
                return;
            foreach (Delegate del in handlers.GetInvocationList())
                FireAndForget(source, del, args);
        }

        /// <summary>
        /// Logs a subscriber that could not be called.
        /// </summary>
        public static void TraceEventException(Exception ex, Delegate eventDelegate)
        {
            log.Error("Event subscriber removed", ex);
        }
    }
}
