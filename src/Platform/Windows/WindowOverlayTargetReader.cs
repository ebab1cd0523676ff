using System.Drawing;

namespace BrineVel.Platform.Windows;

/// <summary>Names the overlay that reads a window, e.g. "minimap".</summary>
internal sealed record WindowOverlayClient(string Name);

/// <summary>
/// CanPresent: the window is visible, not minimised and has a size. PhysicalBounds are in physical
/// pixels (the rectangle the capture covers); Dpi is the window's (96 = 100%).
/// </summary>
internal sealed record WindowOverlayTarget(bool CanPresent, Rectangle PhysicalBounds, int Dpi);

internal static class WindowOverlayTargetReader
{
    internal static WindowOverlayTarget Read(nint window, WindowOverlayClient client)
    {
        var bounds = NativeMethods.WindowBounds(window);
        return new(NativeMethods.IsWindowVisible(window) && !NativeMethods.IsIconic(window) && bounds.Width > 0 && bounds.Height > 0,
            bounds, (int)NativeMethods.GetDpiForWindow(window));
    }
}
