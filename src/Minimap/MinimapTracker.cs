using System.Diagnostics;
using OpenCvSharp;
using OpenCvSharp.Features2D;
using BrineVel.Recognition;

namespace BrineVel.App.Minimap;

/// <summary>
/// Pose maps map pixels to minimap pixels (see MinimapTracker.Transform), or is null with State
/// "lost" when too few matches agree; State is "located" otherwise.
/// </summary>
internal sealed record MinimapTrackResult(double[]? Pose, string State, double Milliseconds);

/// <summary>
/// Finds where a 350x350 minimap crop lies on a map image.
/// </summary>
internal sealed class MinimapTracker : IDisposable
{
    /// <summary>
    /// The fewest agreeing matches that give a pose, or let the floor probe name a view.
    /// </summary>
    internal const int Agreement = 12;
    private readonly SIFT sift = SIFT.Create(25000, 3, .015, 10, 1.6);
    private readonly FeatureMatcher matcher;
    /// <summary>
    /// Prepares the features of the reference, or of its region with keypoints in full-image
    /// coordinates; the caller may dispose the reference afterwards.
    /// </summary>
    internal MinimapTracker(Mat reference, Rect? referenceRegion)
    {
        var region = referenceRegion ?? new Rect(0, 0, reference.Width, reference.Height);
        using var part = new Mat(reference, region);
        using var gray = Gray(part);
        using var features = new Features(sift, gray, null, region.Location);
        matcher = new(features);
    }
    /// <summary>
    /// Features of a 350x350 crop, kept within 160 of the centre (175,175), inside the rim.
    /// </summary>
    internal static Features CropFeatures(Feature2D sift, Mat minimap350)
    {
        using var gray = Gray(minimap350);
        using var mask = new Mat(350, 350, MatType.CV_8UC1, Scalar.Black);
        Cv2.Circle(mask, 175, 175, 160, Scalar.White, -1);
        return new(sift, gray, mask);
    }
    /// <summary>
    /// The agreeing matches of the crop's features, and the pose when they reach Agreement.
    /// </summary>
    internal (double[]? Pose, int Matches) Fit(Features crop)
    {
        var (pose, agreeing) = matcher.Fit(crop);
        return (agreeing >= Agreement ? pose : null, agreeing);
    }
    internal MinimapTrackResult Process(Mat minimap350, double seconds)
    {
        var clock = Stopwatch.StartNew();
        using var crop = CropFeatures(sift, minimap350);
        var pose = Fit(crop).Pose;
        return new(pose, pose is null ? "lost" : "located", clock.Elapsed.TotalMilliseconds);
    }
    /// <summary>
    /// Each frame is located on its own, so nothing carries over to forget.
    /// </summary>
    internal void Reset() { }
    public void Dispose() { matcher.Dispose(); sift.Dispose(); }
    /// <summary>
    /// Seen when the brightest mean ring of radius 165 to 174 about (175,175) is at least 40 above
    /// the mean of rings 140 to 155: a rim at 255 over a map averaging 120 passes, a bare map does not.
    /// </summary>
    internal static bool RimVisible(Mat gray350)
    {
        double Ring(int r) => Enumerable.Range(0, 360).Average(a => (double)gray350.At<byte>(
            (int)Math.Round(175 + r * Math.Sin(a * Math.PI / 180)), (int)Math.Round(175 + r * Math.Cos(a * Math.PI / 180))));
        return Enumerable.Range(165, 10).Max(Ring) - Enumerable.Range(140, 16).Average(Ring) >= 40;
    }
    /// <summary>
    /// Applies a pose [a, b, tx, c, d, ty]: (x,y) goes to (a x + b y + tx, c x + d y + ty).
    /// </summary>
    internal static Point2f Transform(double[] pose, Point2f p)
        => new((float)(pose[0] * p.X + pose[1] * p.Y + pose[2]), (float)(pose[3] * p.X + pose[4] * p.Y + pose[5]));
    /// <summary>
    /// Within radius of the minimap centre (175,175); (175,326) is inside 151.
    /// </summary>
    internal static bool Inside(Point2f p, double radius) => Distance(p, new(175, 175)) <= radius;
    internal static double Distance(Point2f a, Point2f b) => a.DistanceTo(b);
    /// <summary>
    /// A single-channel copy of a gray, BGR or BGRA image; the caller disposes it.
    /// </summary>
    internal static Mat Gray(Mat image)
    {
        var gray = new Mat();
        if (image.Channels() == 1) image.CopyTo(gray);
        else Cv2.CvtColor(image, gray, image.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        return gray;
    }
}
