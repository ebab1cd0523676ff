using OpenCvSharp;

namespace BrineVel.Recognition;

/// <summary>
/// SIFT keypoints and descriptors of a gray image. Offset moves the keypoints into the coordinates
/// of the image a region was cut from: a region at (100,40) turns keypoint (5,5) into (105,45).
/// </summary>
internal sealed class Features : IDisposable
{
    internal Point2f[] Points { get; }
    internal Mat Descriptors { get; } = new();
    internal Features(Feature2D sift, Mat gray, InputArray? mask = null, Point offset = default)
    {
        sift.DetectAndCompute(gray, mask, out var keypoints, Descriptors);
        Points = keypoints.Select(k => new Point2f(k.Pt.X + offset.X, k.Pt.Y + offset.Y)).ToArray();
    }
    public void Dispose() => Descriptors.Dispose();
}

/// <summary>
/// A reference's features, indexed once. A query feature matches when its nearest reference
/// descriptor is closer than 0.75 of the second nearest; the matches then fit by RANSAC a similarity
/// (rotation, uniform scale, shift) from reference to query points, and those within 3 px agree.
/// </summary>
internal sealed class FeatureMatcher : IDisposable
{
    private readonly Point2f[] points;
    private readonly FlannBasedMatcher matcher = new();
    internal FeatureMatcher(Features reference)
    {
        points = reference.Points;
        // A reference without features (a blank image) trains nothing and matches nothing.
        if (points.Length > 0) { matcher.Add([reference.Descriptors]); matcher.Train(); }
    }
    /// <summary>
    /// The transform as [a, b, tx, c, d, ty] (x' = a x + b y + tx, y' = c x + d y + ty) and the
    /// agreeing count; (null, 0) when fewer than two features match.
    /// </summary>
    internal (double[]? Transform, int Agreeing) Fit(Features query)
    {
        if (query.Points.Length < 2 || points.Length == 0) return (null, 0);
        var pairs = matcher.KnnMatch(query.Descriptors, 2).Where(m => m.Length == 2 && m[0].Distance < .75 * m[1].Distance).ToArray();
        if (pairs.Length < 2) return (null, 0);
        using var from = Mat.FromArray(pairs.Select(m => points[m[0].TrainIdx]));
        using var to = Mat.FromArray(pairs.Select(m => query.Points[m[0].QueryIdx]));
        using var inliers = new Mat();
        using var transform = Cv2.EstimateAffinePartial2D(from, to, inliers, RobustEstimationAlgorithms.RANSAC, 3);
        if (transform is null || transform.Empty()) return (null, 0);
        transform.GetArray(out double[] values);
        return (values, Cv2.CountNonZero(inliers));
    }
    public void Dispose() => matcher.Dispose();
}
