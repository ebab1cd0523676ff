/*
 * Checks MapPageReader.Read on 1440p noise. A pasted map footer makes BigMap true within eight
 * reads, and a pasted minimap HUD plate gives the Operator anchor. Plain noise gives neither.
 * After twenty plain reads, a reopened big map is seen again within two reads. Frames are pooled
 * BGRA CapturedFrames built from gray Mats.
 */
using System.Buffers;
using BrineVel.App.Minimap;
using BrineVel.Core;
using OpenCvSharp;
using Xunit;

namespace BrineVel.App.Tests;

[Trait("Needs", "OpenCvSharpExtern")]
public class MapPageReaderTests
{
    [Fact]
    public void ReadsTheBigMapTheHudAnchorOrNeither()
    {
        using var plain = Drawn.Noise(2560, 1440);
        using var bigMap = BigMap(plain);
        using var hud = plain.Clone();
        using var plate = Drawn.Embedded("MinimapHudReference");
        Drawn.Paste(hud, plate, 60, 1440 - plate.Height - 40);
        using var reader = new MapPageReader();
        using (var frame = Frame(bigMap))
            // The footer detector probes a few templates a frame, so the big map shows within eight.
            Assert.Contains(true, Enumerable.Range(0, 8).Select(_ => reader.Read(frame).BigMap));
        // The same reader that just saw the big map must report false here and find the HUD plate.
        Assert.Equal((false, MinimapHudAnchor.Operator), Read(reader, hud));
        Assert.Equal((false, MinimapHudAnchor.None), Read(reader, plain));
    }

    [Fact]
    public void SeesAReopenedBigMapWithinAFewReads()
    {
        using var plain = Drawn.Noise(2560, 1440);
        using var bigMap = BigMap(plain);
        using var reader = new MapPageReader();
        Assert.Contains(true, Enumerable.Range(0, 8).Select(_ => Read(reader, bigMap).BigMap));
        // While the big map is closed, the round robin walks on past the template that found it.
        Assert.DoesNotContain(true, Enumerable.Range(0, 20).Select(_ => Read(reader, plain).BigMap));
        // Only two reads are allowed here, against eight for the first sighting.
        Assert.Contains(true, Enumerable.Range(0, 2).Select(_ => Read(reader, bigMap).BigMap));
    }

    private static Mat BigMap(Mat plain)
    {
        var bigMap = plain.Clone();
        using var footer = Drawn.Embedded("MapFooter1440Reference");
        // The same placement as in the footer detector test: 60 px from the right, 40 px from the
        // bottom.
        Drawn.Paste(bigMap, footer, 2560 - footer.Width - 60, 1440 - footer.Height - 40);
        return bigMap;
    }

    private static (bool BigMap, MinimapHudAnchor Anchor) Read(MapPageReader reader, Mat gray)
    {
        // The frame is disposed after each read, returning its pooled array.
        using var frame = Frame(gray);
        var page = reader.Read(frame);
        return (page.BigMap, page.Anchor);
    }

    private static CapturedFrame Frame(Mat gray)
    {
        // The rented array can be longer than Width * Height * 4; the stride is set to exactly
        // Width * 4.
        var frame = new CapturedFrame(ArrayPool<byte>.Shared.Rent(gray.Width * gray.Height * 4), gray.Width, gray.Height,
            gray.Width * 4, default, 96, 0, DateTimeOffset.UtcNow);
        // mapped wraps its own retained reference, so disposing it leaves the returned frame
        // holding the BGRA pixels that CvtColor wrote through mapped.Image.
        using var mapped = new CapturedFrameMat(frame.Retain());
        Cv2.CvtColor(gray, mapped.Image, ColorConversionCodes.GRAY2BGRA);
        return frame;
    }
}
