using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrineVel.App.Minimap;

/// <summary>
/// A transparent, click-through, topmost window laid over the game window, showing the loot markers.
/// Present places it on the window's physical bounds and redraws it; Clear empties and hides it.
/// Use it on the UI thread.
/// </summary>
internal sealed class MiniOverlay : Window
{
    private const int ExtendedStyle = -20; // GWL_EXSTYLE
    // WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
    private const nint ClickThrough = 0x20 | 0x80000 | 0x80 | 0x08000000;
    private const double MarkerSize = 12;
    private static readonly Brush Fill = Frozen(Color.FromRgb(0xFF, 0xD5, 0x4F));
    private static readonly Brush Outline = Frozen(Color.FromArgb(0xCC, 0x20, 0x20, 0x20));
    private readonly Canvas canvas = new();

    [DllImport("user32.dll")] private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll")] private static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint window);

    internal MiniOverlay()
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize; Topmost = true; ShowInTaskbar = false; ShowActivated = false;
        Title = "小地图物资点"; Content = canvas;
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            SetWindowLongPtr(handle, ExtendedStyle, GetWindowLongPtr(handle, ExtendedStyle) | ClickThrough);
        };
    }

    /// <summary>
    /// Covers <paramref name="bounds"/> (the game window, physical pixels) and draws the markers. A
    /// marker's X/Y are in the 350x350 minimap, which is <paramref name="crop"/> of the
    /// <paramref name="width"/> x <paramref name="height"/> frame, and the frame spans the bounds.
    /// A Count above 1 is written beside the marker; an Approximate marker is hollow.
    /// </summary>
    internal void Present(System.Drawing.Rectangle bounds, int width, int height, OpenCvSharp.Rect crop, Marker[] markers)
    {
        var handle = new WindowInteropHelper(this).EnsureHandle();
        var dpi = GetDpiForWindow(handle);
        Place(handle, bounds);
        // Moving onto a monitor of another DPI lets WPF rescale the window: it is sized back.
        if (GetDpiForWindow(handle) != dpi) { dpi = GetDpiForWindow(handle); Place(handle, bounds); }
        double toX = bounds.Width / (double)width * 96 / dpi, toY = bounds.Height / (double)height * 96 / dpi;
        canvas.Children.Clear();
        foreach (var marker in markers)
        {
            double x = (crop.X + marker.X * crop.Width / 350) * toX, y = (crop.Y + marker.Y * crop.Height / 350) * toY;
            var dot = new Ellipse
            {
                Width = MarkerSize, Height = MarkerSize, StrokeThickness = 2,
                Fill = marker.Approximate ? null : Fill, Stroke = marker.Approximate ? Fill : Outline
            };
            Canvas.SetLeft(dot, x - MarkerSize / 2); Canvas.SetTop(dot, y - MarkerSize / 2);
            canvas.Children.Add(dot);
            if (marker.Count <= 1) continue;
            var count = new TextBlock { Text = marker.Count.ToString(), Foreground = Fill, Background = Outline, FontSize = 11, FontWeight = FontWeights.Bold };
            Canvas.SetLeft(count, x + MarkerSize / 2); Canvas.SetTop(count, y - MarkerSize);
            canvas.Children.Add(count);
        }
        if (!IsVisible) Show();
    }

    internal void Clear()
    {
        canvas.Children.Clear();
        Hide();
    }

    /// <summary>Topmost over <paramref name="bounds"/>, without activating.</summary>
    private static void Place(nint handle, System.Drawing.Rectangle bounds) =>
        SetWindowPos(handle, -1 /* HWND_TOPMOST */, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0010 /* SWP_NOACTIVATE */);

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
