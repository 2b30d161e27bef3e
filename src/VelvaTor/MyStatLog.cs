/*
 * Message and thread counters, held in public int fields, are written by the base StatLog as one
 * comma-separated line for each Save that opens the file, with WriteHeader called only when Save
 * creates the file. Each field is read and zeroed in one atomic Interlocked step, so counts added
 * while a line is written go to the next line.
 */
using System;
using System.IO;
using System.Threading;

namespace VelvaTor
{
    internal class MyStatLog : NorleRio.StatLog
    {
        public int mesg_pop;
        public int thread_busy;
        public int thread_queued;
        public int thread_max_time;
        public int thread_max_count;

        public MyStatLog(string FileName)
            : base(FileName)
        {
        }

        /// <summary>
        /// Write out our current local data, and reset the data cache for reuse.
        /// </summary>
        /// <param name="tw"></param>
        protected override void WriteDataLine(TextWriter tw)
        {
            // The time is UTC, but the base class picks the day-of-week file from local time.
            tw.Write(DateTime.UtcNow.ToString("HH:mm:ss.fff dd/MM/yy"));
            tw.Write(",");
            tw.Write(Interlocked.Exchange(ref this.mesg_pop, 0));
            tw.Write(",");
            tw.Write(Interlocked.Exchange(ref this.thread_busy, 0));
            tw.Write(",");
            tw.Write(Interlocked.Exchange(ref this.thread_queued, 0));
            tw.Write(",");
            tw.Write(Interlocked.Exchange(ref this.thread_max_time, 0));
            tw.Write(",");
            tw.Write(Interlocked.Exchange(ref this.thread_max_count, 0));
            tw.WriteLine();
        }

        protected override void WriteHeader(TextWriter tw)
        {
            // The column order must match the write order in WriteDataLine.
            tw.WriteLine("Time,Mesg Pop,Thread Busy,Thread Queued,Thread Max Time,Thread Max Count");
        }
    }
}
