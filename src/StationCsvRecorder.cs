using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Writes CSV rows on a background thread, so a slow disk never holds up the receiving side.
    /// Samples wait in a bounded queue in arrival order; a full queue refuses the sample and
    /// reports the refusal as a failure instead of silently dropping rows. Stop writes what was
    /// accepted, flushes and closes the writer. The first error is kept in Failure and passed once
    /// to the failure callback (on the writer thread, or on the caller's for a refusal).
    /// </summary>
    public class StationCsvRecorder
    {
        private readonly StreamWriter writer;
        private readonly Func<Sample, string> format;
        private readonly Action<Exception> failed;
        private readonly BlockingCollection<Sample> queue;
        private readonly Task worker;
        private int written;
        private Exception failure;

        public StationCsvRecorder(StreamWriter writer, Func<Sample, string> format, Action<Exception> failed, int capacity = 65536)
        {
            this.writer = writer;
            this.format = format;
            this.failed = failed;
            queue = new BlockingCollection<Sample>(new ConcurrentQueue<Sample>(), Math.Max(1, capacity));
            worker = Task.Factory.StartNew(Drain, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>Rows written to the file so far.</summary>
        public int Written { get { return Volatile.Read(ref written); } }

        /// <summary>The first error (write, close or refused row), or null.</summary>
        public Exception Failure { get { return Volatile.Read(ref failure); } }

        /// <summary>Queues a sample for writing; false when the queue is full or the recorder stopped.</summary>
        public bool Enqueue(Sample sample)
        {
            bool accepted;
            try { accepted = queue.TryAdd(sample); }
            catch (InvalidOperationException) { accepted = false; }
            if (!accepted) Fail(new IOException("CSV 写入队列已满，磁盘写入跟不上数据速度，记录已停止。"));
            return accepted;
        }

        /// <summary>Stops taking samples, writes the queued ones, then flushes and closes the file.</summary>
        public Task Stop()
        {
            try { queue.CompleteAdding(); } catch (ObjectDisposedException) { }
            return worker;
        }

        private void Drain()
        {
            bool writing = true;
            foreach (Sample sample in queue.GetConsumingEnumerable())
            {
                if (!writing) continue;
                try
                {
                    writer.WriteLine(format(sample));
                    Interlocked.Increment(ref written);
                    // Rows are committed whenever the queue runs empty, so a crash loses little.
                    if (queue.Count == 0) writer.Flush();
                }
                catch (Exception ex)
                {
                    writing = false;
                    Fail(ex);
                }
            }
            try { writer.Flush(); }
            catch (Exception ex) { Fail(ex); }
            try { writer.Dispose(); }
            catch (Exception ex) { Fail(ex); }
        }

        private void Fail(Exception error)
        {
            // Only the first error is reported; later ones follow from it.
            if (Interlocked.CompareExchange(ref failure, error, null) == null && failed != null) failed(error);
        }
    }
}
