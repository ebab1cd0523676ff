using BrineVel.Core;
using BrineVel.Platform.Windows;

namespace BrineVel.App;

/// <summary>
/// One shared capture per window, with a lease per caller. Every frame goes to each lease's slot;
/// a page is read off a frame at most every 300 ms, one read at a time, off the capture thread, and
/// set on every lease. TargetClosed is set on every lease once the window is gone. The last lease's
/// Dispose stops the capture.
/// </summary>
internal static class MapGameCapture
{
    private static readonly object gate = new();
    private static readonly Dictionary<nint, SharedCapture> captures = [];

    /// <summary>Throws when the window cannot be captured (e.g. it has closed).</summary>
    internal static MapCaptureLease Acquire(nint window, MapCapturePurpose purpose)
    {
        lock (gate)
        {
            if (!captures.TryGetValue(window, out var shared)) captures[window] = shared = new SharedCapture(window);
            return shared.Add();
        }
    }

    private sealed class SharedCapture
    {
        private readonly object sync = new();
        private readonly nint window;
        private readonly MapPageReader reader = new();
        private readonly WgcCaptureSession session;
        private MapCaptureLease[] leases = [];
        private Task reading = Task.CompletedTask;
        private DateTimeOffset nextRead;
        private bool closed, stopped;

        internal SharedCapture(nint window)
        {
            this.window = window;
            try { session = new WgcCaptureSession(window, Offer, Close); }
            catch { reader.Dispose(); throw; }
        }

        internal MapCaptureLease Add()
        {
            var lease = new MapCaptureLease(Release);
            lock (sync) { leases = [.. leases, lease]; lease.Statistics.TargetClosed = closed; }
            return lease;
        }

        /// <summary>
        /// Runs on the capture thread: each lease gets its own hold on the frame, then the
        /// capture's hold is dropped.
        /// </summary>
        private void Offer(CapturedFrame frame)
        {
            using (frame)
            lock (sync)
            {
                if (stopped) return;
                foreach (var lease in leases)
                {
                    if (lease.Geometry?.Revision != frame.CaptureGeometryRevision)
                        lease.Geometry = new(frame.CaptureGeometryRevision);
                    lease.Frames.Publish(frame.Retain());
                }
                if (!reading.IsCompleted || frame.Timestamp < nextRead) return;
                nextRead = frame.Timestamp.AddMilliseconds(300);
                var held = frame.Retain();
                reading = Task.Run(() =>
                {
                    using (held)
                    {
                        var page = reader.Read(held);
                        foreach (var lease in Volatile.Read(ref leases)) lease.Page = page;
                    }
                });
            }
        }

        private void Close()
        {
            lock (sync)
            {
                closed = true;
                foreach (var lease in leases) lease.Statistics.TargetClosed = true;
            }
        }

        /// <summary>
        /// A capture once stopped stays stopped. The capture is disposed outside sync: its Dispose
        /// waits for a frame in Offer. The reader is disposed once a running read ends.
        /// </summary>
        private void Release(MapCaptureLease lease)
        {
            lock (gate)
            {
                lock (sync)
                {
                    if (stopped) return;
                    leases = leases.Where(l => l != lease).ToArray();
                    stopped = leases.Length == 0;
                }
                if (!stopped) return;
                captures.Remove(window);
                session.Dispose();
                reading.ContinueWith(_ => reader.Dispose(), TaskScheduler.Default);
            }
        }
    }
}
