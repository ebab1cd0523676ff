using BrineVel.App.Minimap;
using OpenCvSharp;
using Xunit;

namespace BrineVel.App.Tests;

[Trait("Needs", "OpenCvSharpExtern")]
public class MinimapHudDetectorTests
{
    [Fact]
    public void ReturnsTheAnchorOfTheDrawnPlate()
    {
        using var frame = Drawn.Noise(2560, 1440);
        using var detector = new MinimapHudDetector();
        Assert.Equal(MinimapHudAnchor.None, detector.Detect(frame));
        // The squad voice plate is tried last, so the operator and team templates must pass it by.
        using var hud = Drawn.Embedded("MinimapHudReference");
        using var plate = new Mat(hud, new Rect(289, 12, 56, 25));
        Drawn.Paste(frame, plate, 200, 1380);
        Assert.Equal(MinimapHudAnchor.SquadVoice, detector.Detect(frame));
    }
}
