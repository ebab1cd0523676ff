/*
 * Tests the minimap pipeline on seeded synthetic textures. MinimapTracker recovers the pose of a
 * rotated, scaled 350 px crop of a map, so Projection puts map points within 3 px of their crop
 * places. It gives no pose for an unrelated crop. MinimapGeometry.Locate finds only a drawn
 * circular rim, and MinimapFloorProbe names the floor image the crop was cut from on its third
 * comparison.
 */
using System.IO;
using BrineVel.App;
using BrineVel.App.Minimap;
using OpenCvSharp;
using Xunit;

[Trait("Needs", "OpenCvSharpExtern")]
public class MinimapTrackingTests
{
    static Mat Texture(int seed, int w, int h)
    {
        // Draws w * h / 800 shapes, alternating filled circles and rectangles, on a grey 120 base.
        // The same seed gives the same image, so Texture(5, 900, 900) equals the upper view below.
        var rng = new Random(seed); var m = new Mat(h, w, MatType.CV_8UC3, Scalar.All(120));
        for (int i = 0; i < w * h / 800; i++)
        {
            var p = new Point(rng.Next(w), rng.Next(h)); var s = rng.Next(4, 30); var c = Scalar.All(rng.Next(256));
            if (i % 2 == 0) Cv2.Circle(m, p, s, c, -1); else Cv2.Rectangle(m, new Rect(p.X, p.Y, s, rng.Next(4, 30)), c, -1);
        }
        return m;
    }

    // The map pixel (cx,cy) lands on the crop centre, turned by angle and scaled.
    static Mat Crop(Mat map, float cx, float cy, double angle, double scale, out Mat toCrop)
    {
        // Rotating about (cx,cy) keeps that point fixed. Adding 175 - cx and 175 - cy then moves
        // it to the crop centre, so cx = 480 shifts x by -305.
        toCrop = Cv2.GetRotationMatrix2D(new Point2f(cx, cy), angle, scale);
        toCrop.At<double>(0, 2) += 175 - cx; toCrop.At<double>(1, 2) += 175 - cy;
        var crop = new Mat(); Cv2.WarpAffine(map, crop, toCrop, new Size(350, 350)); return crop;
    }

    [Theory]
    [InlineData(480, 420, 0, 1, 0)]
    [InlineData(560, 500, 35, .8, 250)] // features of the region from (250,250) only
    public void ProjectionOfThePosePutsMapPointsAtTheirCropPlaces(float cx, float cy, double angle, double scale, int region)
    {
        using var map = Texture(1, 1000, 1000);
        using var crop = Crop(map, cx, cy, angle, scale, out var toCrop);
        // The inverse maps crop pixels to map pixels. back holds its 2x3 matrix row by row for
        // Transform, and each point's Category keeps its index into places.
        using var toMap = new Mat(); Cv2.InvertAffineTransform(toCrop, toMap);
        toMap.GetArray(out double[] back);
        Point2f[] places = [new(80, 175), new(175, 60), new(270, 210), new(130, 260)];
        var points = places.Select((q, i) => { var p = MinimapTracker.Transform(back, q); return new MapCatalogPoint(p.X, p.Y, $"{i}", "placed"); }).ToArray();
        // In the second case the centre (560,500) lies inside the 600x600 region from (250,250).
        using var tracker = new MinimapTracker(map, region > 0 ? new Rect(region, region, 600, 600) : null);
        var markers = Projection.Project(points, tracker.Process(crop, 0).Pose);
        Assert.Equal(places.Length, markers.Length);
        // Each projected marker must lie under 3 px from the crop place it was made from.
        foreach (var m in markers) Assert.True(MinimapTracker.Distance(new((float)m.X, (float)m.Y), places[int.Parse(m.Category)]) < 3);
    }

    [Fact]
    public void PoseIsNullForAnUnrelatedCrop()
    {
        using var map = Texture(1, 1000, 1000);
        using var other = Texture(2, 350, 350);
        using var tracker = new MinimapTracker(map, null);
        // A different seed gives a texture that shares no layout with the map.
        Assert.Null(tracker.Process(other, 0).Pose);
    }

    [Fact]
    public void LocateFindsTheDrawnRimOnly()
    {
        using var frame = Texture(3, 2560, 1440);
        // The texture alone has no rim, so Locate gives null.
        Assert.Null(new MinimapGeometry().Locate(frame));
        // A rim of radius 175 around (218,246) has the bounding box x 43, y 71, size 350, as
        // expected below.
        Cv2.Circle(frame, 218, 246, 175, Scalar.All(255), 3);
        Assert.Equal(new Rect(43, 71, 350, 350), new MinimapGeometry().Locate(frame));
    }

    [Fact]
    public void CompareNamesTheFloorTheCropWasCutFrom()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        MapCatalogView View(string id, string floor, int seed)
        {
            // Each view's image is written into the temp folder as {id}.png, 900x900, and its
            // catalog entry points there.
            using var image = Texture(seed, 900, 900); Cv2.ImWrite(Path.Combine(dir, id + ".png"), image);
            return new(id, "m", "M", "mode", floor, id + ".png", 900, 900, "p", "l", ["x"], []);
        }
        MapCatalogView[] views = [View("ground", "地表", 4), View("upper", "1F", 5)];
        using var upper = Texture(5, 900, 900);
        // The crop comes from the upper floor's texture, while the probe is told the current view
        // is ground.
        using var crop = Crop(upper, 400, 450, 20, .9, out _);
        using var probe = new MinimapFloorProbe(dir, new MapCatalog(views), views[0]);
        var seen = Enumerable.Range(0, 3).Select(_ => probe.Compare(crop, "ground", default)).ToArray();
        // The first two comparisons are not ready; the third names upper.
        Assert.Equal([false, false, true], seen.Select(o => o.Ready));
        Assert.Equal("upper", seen[2].ViewId);
        Directory.Delete(dir, true);
    }
}
