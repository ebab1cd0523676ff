using System.Runtime.InteropServices;
using BrineVel.Core;
using OpenCvSharp;

namespace BrineVel.App;

/// <summary>
/// A BGRA Mat over a retained frame's pixels, pinned for its life. Dispose releases the frame, so
/// pass it <c>frame.Retain()</c> to keep the caller's own hold.
/// </summary>
internal sealed class CapturedFrameMat : IDisposable
{
    private readonly CapturedFrame frame;
    private GCHandle handle;

    internal CapturedFrameMat(CapturedFrame retained)
    {
        frame = retained;
        MemoryMarshal.TryGetArray(retained.Pixels, out var segment);
        handle = GCHandle.Alloc(segment.Array, GCHandleType.Pinned);
        Image = Mat.FromPixelData(retained.Height, retained.Width, MatType.CV_8UC4,
            handle.AddrOfPinnedObject() + segment.Offset, retained.Stride);
    }

    internal Mat Image { get; }

    public void Dispose()
    {
        Image.Dispose();
        handle.Free();
        frame.Dispose();
    }
}
