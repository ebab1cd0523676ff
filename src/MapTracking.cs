using System.IO;
using OpenCvSharp;

namespace BrineVel.App;

internal static class MapTracking
{
    /// <summary>
    /// Prepared engines of one scope (directory, map and mode), oldest first. An engine is
    /// disposed only once its pending task has ended, since that task may still be using it.
    /// </summary>
    internal sealed class PreparedMapCache<T>(int capacity) where T : class, IDisposable
    {
        private readonly List<(PreparedMapKey Key, T Engine, Task? Pending, Func<T, Task> Reset, bool ResetBeforeUse)> entries = [];
        private string? scope;

        /// <summary>
        /// Another scope disposes every engine; the same scope keeps them.
        /// </summary>
        internal void SetScope(string next)
        {
            if (next == scope) return;
            Clear();
            scope = next;
        }

        /// <summary>
        /// Removes the key's engine and returns it once its pending task has ended (a fault or a
        /// cancellation counts as ended) and its reset has run if due; null when none is held.
        /// </summary>
        internal async Task<T?> TakeAsync(PreparedMapKey key)
        {
            int index = entries.FindIndex(entry => entry.Key == key);
            if (index < 0) return null;
            var (_, engine, pending, reset, resetBeforeUse) = entries[index];
            entries.RemoveAt(index);
            if (pending != null) await pending.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            if (resetBeforeUse) await reset(engine);
            return engine;
        }

        /// <summary>
        /// Storing a third engine in a cache of two disposes the oldest.
        /// </summary>
        internal void Store(PreparedMapKey key, T engine, Task? pending, Func<T, Task> reset, bool resetBeforeUse)
        {
            entries.Add((key, engine, pending, reset, resetBeforeUse));
            while (entries.Count > capacity)
            {
                Retire(entries[0].Engine, entries[0].Pending);
                entries.RemoveAt(0);
            }
        }

        internal void Clear()
        {
            foreach (var entry in entries) Retire(entry.Engine, entry.Pending);
            entries.Clear();
        }

        private static void Retire(T engine, Task? pending)
        {
            if (pending is { IsCompleted: false }) _ = pending.ContinueWith(_ => engine.Dispose(), TaskScheduler.Default);
            else engine.Dispose();
        }
    }

    /// <summary>
    /// Equal for the same image file (full path, size and last write time), view id and region;
    /// rewriting the image gives another key.
    /// </summary>
    internal sealed record PreparedMapKey(string ImagePath, long Length, DateTime LastWriteUtc, string ViewId, Rect? Region)
    {
        internal static PreparedMapKey Create(string directory, MapCatalogView view, Rect? region)
        {
            var file = new FileInfo(MapCatalog.ResolveImagePath(directory, view.Image!));
            return new(file.FullName, file.Length, file.LastWriteTimeUtc, view.Id, region);
        }
    }

    /// <summary>
    /// What a frame must share with the overlay to be tracked: the session's generation, the
    /// window's physical bounds, its DPI and the capture's geometry revision.
    /// </summary>
    internal readonly record struct MapCaptureIdentity(long Generation, System.Drawing.Rectangle Bounds, int Dpi,
        long GeometryRevision);
}
