using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dazzle.DB;

namespace Dazzle
{
    /// <summary>
    /// Jobs run one at a time on a low-priority background thread, the most recently asked for
    /// first.
    /// </summary>
    public sealed class BackgroundJobList
    {
        public static BackgroundJobList Instance { get; } = new BackgroundJobList();

        readonly LinkedList<KeyValuePair<string, Action>> jobs = new LinkedList<KeyValuePair<string, Action>>();
        Thread worker;

        /// <summary>
        /// Queues job under key; a job already queued under that key is replaced and moves to the
        /// front.
        /// </summary>
        public void AddToLowPriorityQueueOrReorder(string key, Action job)
        {
            lock (jobs)
            {
                var queued = jobs.FirstOrDefault(j => j.Key == key);
                if (queued.Key != null)
                    jobs.Remove(queued);
                jobs.AddFirst(new KeyValuePair<string, Action>(key, job));
                if (worker == null)
                {
                    worker = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "BackgroundJobList" };
                    worker.Start();
                }
                Monitor.Pulse(jobs);
            }
        }

        void Run()
        {
            while (true)
            {
                KeyValuePair<string, Action> job;
                lock (jobs)
                {
                    while (jobs.Count == 0)
                        Monitor.Wait(jobs);
                    job = jobs.First.Value;
                    jobs.RemoveFirst();
                }
                try
                {
                    job.Value();
                }
                catch (Exception e)
                {
                    Tracer.Misc.Error(e, "Background job {0} failed", job.Key);
                }
            }
        }
    }
}
