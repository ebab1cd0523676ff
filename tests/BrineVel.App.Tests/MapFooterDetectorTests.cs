/*
 * Pastes the app's embedded map footer into 1440p and 1080p noise. MapFooterDetector must find it
 * both in a BGRA CapturedFrame with padded rows and in a plain gray Mat. It must not find it in
 * the same noise without the footer. Drawn supplies the noise, the embedded references and the
 * pasting used by the other detector tests.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using BrineVel.Core;
using OpenCvSharp;
using Xunit;

namespace BrineVel.App.Tests;

[Trait("Needs", "OpenCvSharpExtern")]
public class MapFooterDetectorTests
{
    [Theory]
    [InlineData(2560, 1440, "MapFooter1440Reference")]
    [InlineData(1920, 1080, "MapFooter1080Reference")]
    public void FindsTheFooterInTheBottomBand(int width, int height, string reference)
    {
        using var without = Drawn.Noise(width, height);
        using var with = without.Clone();
        using var footer = Drawn.Embedded(reference);
        // Placed 60 px from the right edge and 40 px from the bottom.
        Drawn.Paste(with, footer, width - footer.Width - 60, height - footer.Height - 40);
        using var detector = new MapFooterDetector();
        using (var frame = Captured(with))
            // A bounded call probes a few templates a frame, so the footer shows within eight frames.
            Assert.Contains(true, Enumerable.Range(0, 8).Select(_ => detector.Detect(frame)));
        Assert.True(detector.Detect(with));
        Assert.False(detector.Detect(without));
    }

    // BGRA rows 64 bytes wider than the image, as a capture's stride may be.
    private static CapturedFrame Captured(Mat gray)
    {
        using var bgra = new Mat();
        Cv2.CvtColor(gray, bgra, ColorConversionCodes.GRAY2BGRA);
        // The 16 extra BGRA pixels are the 64 extra bytes per row. The stride passed below is
        // wide.Cols * 4 while the width stays gray.Cols, so the detector must step rows by stride.
        using var wide = new Mat(gray.Rows, gray.Cols + 16, MatType.CV_8UC4, Scalar.All(255));
        Drawn.Paste(wide, bgra, 0, 0);
        // Rent may return a longer array; only the first Total * 4 bytes are filled.
        var pooled = ArrayPool<byte>.Shared.Rent((int)(wide.Total() * 4));
        Marshal.Copy(wide.Data, pooled, 0, (int)(wide.Total() * 4));
        return new CapturedFrame(pooled, gray.Cols, gray.Rows, wide.Cols * 4, default, 96, 0, DateTimeOffset.Now);
    }
}

/// <summary>Frames drawn for the detectors, with the app's embedded references pasted in.</summary>
internal static class Drawn
{
    internal static Mat Noise(int width, int height)
    {
        // One byte per pixel, and seed 7 makes every call produce the same noise.
        var bytes = new byte[width * height];
        new Random(7).NextBytes(bytes);
        var frame = new Mat(height, width, MatType.CV_8UC1);
        frame.SetArray(bytes);
        // Scales each byte v to v * 70 / 255 + 20, so the noise spans 20 to 90.
        frame.ConvertTo(frame, -1, 70 / 255.0, 20);
        return frame;
    }

    internal static Mat Embedded(string name)
    {
        // References are resources named BrineVel.{name}.png in the assembly that holds
        // MapHudScale, decoded as grayscale.
        using var stream = typeof(MapHudScale).Assembly.GetManifestResourceStream($"BrineVel.{name}.png")!;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return Cv2.ImDecode(memory.ToArray(), ImreadModes.Grayscale);
    }

    internal static void Paste(Mat frame, Mat image, int x, int y)
    {
        // The ROI Mat shares frame's data, so CopyTo writes into frame. OpenCV throws if the
        // rectangle leaves the frame.
        using var target = new Mat(frame, new Rect(x, y, image.Width, image.Height));
        image.CopyTo(target);
    }
}
