using BrineVel.App.Minimap;
using BrineVel.Core;

namespace BrineVel.App;

internal enum MapCapturePurpose { Minimap }

/// <summary>
/// One holder's use of a window capture. The capture fills Frames, Statistics, Geometry and Page;
/// Dispose releases the capture, then the frame still held.
/// </summary>
internal sealed class MapCaptureLease(Action<MapCaptureLease> release) : IDisposable
{
    internal MapCaptureFrames Frames { get; } = new();
    internal MapCaptureStatistics Statistics { get; } = new();
    internal MapCaptureGeometry? Geometry { get; set; }
    internal MapPage? Page { get; set; }

    public void Dispose()
    {
        release(this);
        Frames.Clear();
    }
}

/// <summary>
/// Keeps only the latest frame: Publish takes over the frame and disposes the one it replaces;
/// TryTakeLatest hands the held frame over to the caller, who disposes it.
/// </summary>
internal sealed class MapCaptureFrames
{
    private CapturedFrame? latest;

    internal void Publish(CapturedFrame frame) => Interlocked.Exchange(ref latest, frame)?.Dispose();

    internal bool TryTakeLatest(out CapturedFrame? frame) => (frame = Interlocked.Exchange(ref latest, null)) != null;

    internal void Clear() => Interlocked.Exchange(ref latest, null)?.Dispose();
}

internal sealed class MapCaptureStatistics
{
    /// <summary>Set once the captured window has closed.</summary>
    internal bool TargetClosed { get; set; }
}

/// <summary>
/// The capture's geometry; Revision grows with each change of the captured size or placement.
/// </summary>
internal sealed record MapCaptureGeometry(long Revision);

/// <summary>
/// A reading of the game's screen at At: whether the big map's footer is up, which minimap HUD
/// anchor shows, and the big map's floor hint (null while the big map is not up).
/// </summary>
internal sealed record MapPage(DateTimeOffset At, bool BigMap, MinimapHudAnchor Anchor, MapFloorHint? FloorHint);

internal enum MapSceneAdmission { Track, Pause, Changed }

internal static class MapSceneContinuity
{
    /// <summary>
    /// For the minimap: Pause with no page, a page older than a second or the big map up; Changed
    /// when the page shows neither the big map nor a HUD anchor (menus, loading, a new match);
    /// otherwise Track.
    /// </summary>
    internal static MapSceneAdmission Evaluate(MapCapturePurpose purpose, MapPage? page, DateTimeOffset now)
        => page == null || now - page.At > TimeSpan.FromSeconds(1) || page.BigMap ? MapSceneAdmission.Pause
            : page.Anchor == MinimapHudAnchor.None ? MapSceneAdmission.Changed
            : MapSceneAdmission.Track;
}
