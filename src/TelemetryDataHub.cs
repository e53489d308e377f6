using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Where a published sample came from. The parser's live samples are published as LiveSerial;
    /// RealSerial is the same value under the name the receiving side tests for, so a live sample
    /// always passes the "real serial link" check.
    /// </summary>
    public enum TelemetrySourceKind
    {
        LiveSerial = 0,
        RealSerial = LiveSerial,
        ReplayFile = 1
    }

    /// <summary>One published sample with its source kind and the port name or file path.</summary>
    public class TelemetrySourceEventArgs : EventArgs
    {
        public TelemetrySourceEventArgs(Sample sample, TelemetrySourceKind source, string sourceName)
        {
            Sample = sample;
            Source = source;
            SourceName = sourceName;
        }

        public Sample Sample { get; private set; }
        public TelemetrySourceKind Source { get; private set; }
        public string SourceName { get; private set; }
    }

    /// <summary>
    /// The one path by which samples from the live port, replays and other sources reach the
    /// screen. Subscribers are called on the publishing thread, in publishing order, before
    /// Publish returns, so a caller that feeds the parser sees the effect at once. After
    /// DisposeAsync nothing more is delivered.
    /// </summary>
    public class TelemetryDataHub
    {
        private readonly object gate = new object();
        private int activePublishers;
        private bool disposed;
        private TaskCompletionSource<bool> drained;

        public event EventHandler<TelemetrySourceEventArgs> SamplePublished;

        public void Publish(Sample sample, TelemetrySourceKind source, string sourceName)
        {
            if (!Enter()) return;
            try { Deliver(sample, source, sourceName); }
            finally { Exit(); }
        }

        /// <summary>
        /// Publishes the samples one by one, in list order. Disposing in the middle stops the
        /// delivery only after the whole range has gone out, because the range counts as one
        /// publish.
        /// </summary>
        public void PublishRange(IEnumerable<Sample> samples, TelemetrySourceKind source, string sourceName)
        {
            if (!Enter()) return;
            try { foreach (Sample sample in samples) Deliver(sample, source, sourceName); }
            finally { Exit(); }
        }

        /// <summary>
        /// Stops accepting samples and completes once every publish already in progress has
        /// returned. Calling it again returns the same task.
        /// </summary>
        public Task DisposeAsync()
        {
            lock (gate)
            {
                if (!disposed)
                {
                    disposed = true;
                    drained = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    if (activePublishers == 0) drained.TrySetResult(true);
                }
                return drained.Task;
            }
        }

        private void Deliver(Sample sample, TelemetrySourceKind source, string sourceName)
        {
            EventHandler<TelemetrySourceEventArgs> handler = SamplePublished;
            if (handler != null) handler(this, new TelemetrySourceEventArgs(sample, source, sourceName));
        }

        private bool Enter()
        {
            lock (gate)
            {
                if (disposed) return false;
                activePublishers++;
                return true;
            }
        }

        private void Exit()
        {
            lock (gate)
            {
                activePublishers--;
                if (disposed && activePublishers == 0) drained.TrySetResult(true);
            }
        }
    }

    /// <summary>
    /// Two samples kept together, as the recording pairs' final snapshot: First is the earlier
    /// sample of the pair and Second the later one.
    /// </summary>
    public class SamplePair
    {
        public SamplePair(Sample first, Sample second)
        {
            First = first;
            Second = second;
        }

        public Sample First { get; private set; }
        public Sample Second { get; private set; }
    }
}
