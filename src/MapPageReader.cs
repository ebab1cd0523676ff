using BrineVel.App.Minimap;
using BrineVel.Core;

namespace BrineVel.App;

/// <summary>
/// Reads a frame into a MapPage: the big map's footer, the minimap HUD anchor and, while the big
/// map is up, its floor hint (the hint's evidence is reset while it is not).
/// </summary>
internal sealed class MapPageReader : IDisposable
{
    private readonly MapFooterDetector footer = new();
    private readonly MinimapHudDetector hud = new();
    private readonly MapFloorHintDetector floors = new();

    internal MapPage Read(CapturedFrame frame)
    {
        using var mapped = new CapturedFrameMat(frame.Retain());
        // The three best templates first (bounded calls never probe them), then the round robin.
        bool bigMap = footer.Detect(frame, 3) || footer.Detect(frame);
        MapFloorHint? hint = null;
        if (bigMap)
        {
            using var gray = MinimapTracker.Gray(mapped.Image);
            hint = floors.Detect(gray, frame.Timestamp);
        }
        else floors.Reset();
        return new(frame.Timestamp, bigMap, hud.Detect(mapped.Image), hint);
    }

    public void Dispose()
    {
        footer.Dispose();
        hud.Dispose();
        floors.Dispose();
    }
}
