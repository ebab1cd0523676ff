using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using BrineVel.Core;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Security.Authorization.AppCapabilityAccess;
using WinRT;

namespace BrineVel.Platform.Windows;

/// <summary>
/// Windows.Graphics.Capture of one window. Each frame is copied to BGRA8 rows (Width * 4 bytes each)
/// in an array rented from ArrayPool&lt;byte&gt;.Shared and handed to frameArrived, which owns it; frames
/// come on a capture thread, one at a time. The geometry revision moves whenever the captured size
/// changes. closed runs once the window is gone. Capture starts in the constructor.
/// </summary>
internal sealed class WgcCaptureSession : IDisposable
{
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, in Guid iid);
        nint CreateForMonitor(nint monitor, in Guid iid);
    }

    private static readonly Guid GraphicsCaptureItemId = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid DxgiDeviceId = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
    private static volatile bool borderless;
    private readonly object gate = new();
    private readonly nint window;
    private readonly Action<CapturedFrame> frameArrived;
    private readonly IDirect3DDevice device;
    private readonly GraphicsCaptureItem item;
    private readonly Direct3D11CaptureFramePool pool;
    private readonly GraphicsCaptureSession session;
    private SizeInt32 size;
    private long revision;
    private bool disposed;

    internal WgcCaptureSession(nint window, Action<CapturedFrame> frameArrived, Action closed)
    {
        this.window = window; this.frameArrived = frameArrived;
        device = CreateDevice();
        var interop = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem").AsInterface<IGraphicsCaptureItemInterop>();
        var pointer = interop.CreateForWindow(window, GraphicsCaptureItemId);
        try { item = GraphicsCaptureItem.FromAbi(pointer); }
        finally { Marshal.Release(pointer); }
        item.Closed += (_, _) => { if (!disposed) closed(); };
        size = item.Size;
        pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
        pool.FrameArrived += OnFrameArrived;
        session = pool.CreateCaptureSession(item);
        if (borderless) session.IsBorderRequired = false;
        session.StartCapture();
    }

    /// <summary>
    /// Asks for capture without the yellow border where the system offers it (Windows 11); once
    /// allowed, it asks no more and the sessions started afterwards go borderless. Elsewhere it
    /// does nothing.
    /// </summary>
    internal static async Task RequestBorderlessCaptureAccessAsync(CancellationToken cancellation)
    {
        if (borderless || !global::Windows.Foundation.Metadata.ApiInformation.IsMethodPresent("Windows.Graphics.Capture.GraphicsCaptureAccess", "RequestAccessAsync")) return;
        var status = await GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask(cancellation);
        borderless = status == AppCapabilityAccessStatus.Allowed;
    }

    /// <summary>A hardware D3D11 device with BGRA support, as the WinRT IDirect3DDevice the pool needs.</summary>
    private static IDirect3DDevice CreateDevice()
    {
        Marshal.ThrowExceptionForHR(NativeMethods.D3D11CreateDevice(0, 1 /* D3D_DRIVER_TYPE_HARDWARE */, 0,
            0x20 /* D3D11_CREATE_DEVICE_BGRA_SUPPORT */, 0, 0, 7 /* D3D11_SDK_VERSION */, out var d3d, 0, 0));
        try
        {
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(d3d, in DxgiDeviceId, out var dxgi));
            try
            {
                Marshal.ThrowExceptionForHR(NativeMethods.CreateDirect3D11DeviceFromDXGIDevice(dxgi, out var inspectable));
                try { return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable); }
                finally { Marshal.Release(inspectable); }
            }
            finally { Marshal.Release(dxgi); }
        }
        finally { Marshal.Release(d3d); }
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        lock (gate)
        {
            if (disposed) return;
            using var frame = sender.TryGetNextFrame();
            if (frame == null) return;
            if (frame.ContentSize.Width <= 0 || frame.ContentSize.Height <= 0) return;
            // A frame of a new size is dropped: the pool is remade at that size and the next frame
            // carries the new revision.
            if (frame.ContentSize.Width != size.Width || frame.ContentSize.Height != size.Height)
            {
                size = frame.ContentSize; revision++;
                sender.Recreate(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                return;
            }
            using var bitmap = SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface, BitmapAlphaMode.Premultiplied)
                .AsTask().GetAwaiter().GetResult();
            int stride = bitmap.PixelWidth * 4, length = stride * bitmap.PixelHeight;
            var pooled = ArrayPool<byte>.Shared.Rent(length);
            bitmap.CopyToBuffer(pooled.AsBuffer(0, length));
            frameArrived(new CapturedFrame(pooled, bitmap.PixelWidth, bitmap.PixelHeight, stride,
                NativeMethods.WindowBounds(window), (int)NativeMethods.GetDpiForWindow(window), revision, DateTimeOffset.UtcNow));
        }
    }

    /// <summary>Stops the capture; waits for a frame being copied, and no frame follows.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        session.Dispose(); pool.Dispose(); device.Dispose();
    }
}
