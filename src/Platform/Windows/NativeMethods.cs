/*
 * Declarations shared by the Windows helpers in this namespace: window enumeration and state
 * checks read the game window, the input-desktop calls test whether capture can run, and the D3D11
 * calls build the device the capture pool needs. Only WindowBounds wraps its call; every other
 * entry point is called directly and its raw result checked by the caller.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace BrineVel.Platform.Windows;

/// <summary>
/// The user32, dwmapi and Direct3D entry points the Windows pieces share. Window bounds are read
/// through DWM's extended frame bounds: the rectangle Windows.Graphics.Capture captures, in
/// physical pixels.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Four ints in this order, 16 bytes, matching the RECT layout DWM writes; WindowBounds passes
    /// Marshal.SizeOf of it as the size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Bounds { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Returning true continues the enumeration and false stops it, which lets a search end at its
    /// first hit.
    /// </summary>
    internal delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] internal static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] internal static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] internal static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] internal static extern uint GetDpiForWindow(nint window);
    /// <summary>
    /// Returns zero when the input desktop cannot be opened; SetLastError keeps the cause readable
    /// through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] internal static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] internal static extern bool CloseDesktop(nint desktop);
    /// <summary>
    /// Unicode fills the char array with UTF-16, and length is in bytes, so a 64-char buffer is
    /// passed as 128.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool GetUserObjectInformation(nint handle, int index, char[] info, int length, out int needed);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out Bounds value, int size);

    /// <summary>
    /// Returns an HRESULT; the device comes back as a raw COM pointer the caller must release.
    /// </summary>
    [DllImport("d3d11.dll")]
    internal static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint featureLevels,
        uint featureLevelCount, uint sdkVersion, out nint device, nint featureLevel, nint immediateContext);
    [DllImport("d3d11.dll")] internal static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>The window's physical bounds on the screen; empty when DWM cannot read them.</summary>
    internal static Rectangle WindowBounds(nint window) =>
        DwmGetWindowAttribute(window, 9 /* DWMWA_EXTENDED_FRAME_BOUNDS */, out var b, Marshal.SizeOf<Bounds>()) == 0
            ? Rectangle.FromLTRB(b.Left, b.Top, b.Right, b.Bottom) : Rectangle.Empty;
}
