using System;
using System.Threading;

namespace CynoZo
{
    /// <summary>
    /// The thread that runs one sync job and when the job was registered, kept in the work set
    /// under the job's work id.
    /// </summary>
    class ThreadWorkData
    {
        public Thread th;
        public DateTime startTime;

        /// <summary>
        /// Registers a job now, with its thread if it already has one.
        /// </summary>
        public ThreadWorkData(Thread th)
            : this(DateTime.Now, th)
        {
        }

        /// <summary>
        /// Keeps the original start time when the thread is attached later.
        /// </summary>
        public ThreadWorkData(DateTime startTime, Thread th)
        {
            this.startTime = startTime;
            this.th = th;
        }
    }
}
