using System.Buffers;
using System.Drawing;

namespace BrineVel.Core;

/// <summary>
/// One captured BGRA frame over a pooled array, Stride bytes a row. Each holder calls Retain once
/// and Dispose once; the last Dispose returns the array to the pool.
/// </summary>
internal sealed class CapturedFrame : IDisposable
{
    private readonly byte[] pooled;
    private int holders = 1;

    /// <summary>
    /// Takes over <paramref name="pooled"/>, rented from ArrayPool&lt;byte&gt;.Shared.
    /// </summary>
    internal CapturedFrame(byte[] pooled, int width, int height, int stride, Rectangle targetRect, int dpi,
        long captureGeometryRevision, DateTimeOffset timestamp)
    {
        this.pooled = pooled; Width = width; Height = height; Stride = stride; TargetRect = targetRect;
        Dpi = dpi; CaptureGeometryRevision = captureGeometryRevision; Timestamp = timestamp;
    }

    internal int Width { get; }
    internal int Height { get; }
    internal int Stride { get; }
    internal ReadOnlyMemory<byte> Pixels => new(pooled, 0, Stride * Height);
    /// <summary>The captured window's physical bounds on the screen.</summary>
    internal Rectangle TargetRect { get; }
    internal int Dpi { get; }
    internal long CaptureGeometryRevision { get; }
    internal DateTimeOffset Timestamp { get; }

    internal CapturedFrame Retain()
    {
        Interlocked.Increment(ref holders);
        return this;
    }

    public void Dispose()
    {
        if (Interlocked.Decrement(ref holders) == 0) ArrayPool<byte>.Shared.Return(pooled);
    }
}
