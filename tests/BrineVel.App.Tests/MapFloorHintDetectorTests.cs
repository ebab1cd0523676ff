/*
 * Tests MapFloorHintDetector in two ways. Detect runs on noise frames with embedded building and
 * floor labels pasted in, checked over a timed sequence of readings. The static Resolve and
 * Supports map a building-and-floor hint to a view of a MapCatalog.
 */
using OpenCvSharp;
using Xunit;

namespace BrineVel.App.Tests;

[Trait("Needs", "OpenCvSharpExtern")]
public class MapFloorHintDetectorTests
{
    [Fact]
    public void HoldsAndConfirmsTheDrawnBuildingAndFloor()
    {
        var t0 = DateTimeOffset.UnixEpoch;
        using var detector = new MapFloorHintDetector();
        // Each call draws fresh noise and pastes floor labels at (2480,600) and other labels at
        // (2400,250). The same detector instance carries its state from one call to the next.
        MapFloorHint? At(int ms, params string[] labels)
        {
            using var frame = Drawn.Noise(2560, 1440);
            foreach (var label in labels)
            {
                using var image = Drawn.Embedded(label);
                Drawn.Paste(frame, image, label.Contains("Floor") ? 2480 : 2400, label.Contains("Floor") ? 600 : 250);
            }
            return detector.Detect(frame, t0.AddMilliseconds(ms));
        }
        Assert.Equal(new MapFloorHint(MapBuildingHint.Reactor, 2), At(0, "Az3Reactor", "Az3Floor2"));
        // A second matching reading 100 ms later marks the hint confirmed.
        Assert.Equal(new MapFloorHint(MapBuildingHint.Reactor, 2, true), At(100, "Az3Reactor", "Az3Floor2"));
        // A frame with no labels keeps the confirmed hint, flagged TemporarilyMissing.
        Assert.Equal(new MapFloorHint(MapBuildingHint.Reactor, 2, true) { TemporarilyMissing = true }, At(500));
        // A floor label with no building label gives Unspecified and replaces the held hint.
        Assert.Equal(new MapFloorHint(MapBuildingHint.Unspecified, 3), At(600, "PrisonFloor3"));
        Assert.Equal(new MapFloorHint(MapBuildingHint.Surface, 0), At(700, "Az3Surface", "Az3Floor1"));
        // 901 ms after the last labelled frame at 700 ms, nothing is held.
        Assert.Null(At(1601));
    }
}

public class MapFloorHintResolveTests
{
    private static MapCatalogView View(string id, string mapId, string floor, string? image = "v.png", string mode = "烽火地带")
        => new(id, mapId, "地图", mode, floor, image, 1024, 1024, "", "", [], []);

    [Fact]
    public void Az3PicksTheBuildingsFloor()
    {
        // On az3 the building picks between views of the same floor number, so Unspecified
        // resolves to no view.
        var catalog = new MapCatalog([View("top", "az3", "地表"), View("r2", "az3", "RBMK反应堆 2F"), View("s2", "az3", "老科学院 2F")]);
        string? Resolve(MapBuildingHint building, int floor) => MapFloorHintDetector.Resolve(new(building, floor), catalog, catalog.Views[0]);
        Assert.Equal("r2", Resolve(MapBuildingHint.Reactor, 2));
        Assert.Equal("s2", Resolve(MapBuildingHint.Science, 2));
        Assert.Equal("top", Resolve(MapBuildingHint.Surface, 0));
        Assert.Null(Resolve(MapBuildingHint.Unspecified, 2));
        Assert.False(MapFloorHintDetector.Supports(catalog, catalog.Views[0]));
    }

    [Fact]
    public void OtherMapsTakeTheOneViewNamedNFOrSurface()
    {
        // Only views of the same map and mode with an image count, so o1, n2 and z1 drop out. B2F
        // does not answer floor 2, leaving h2. Floor 3 matches both x3 and y3 and resolves to
        // null.
        var catalog = new MapCatalog([View("g", "m", "地表"), View("f1", "m", "1F"), View("o1", "m", "1F", mode: "全面战场"),
            View("b2", "m", "B2F"), View("h2", "m", "Hall 2F"), View("n2", "m", "2F", image: null),
            View("x3", "m", "3F"), View("y3", "m", "Lab 3F"), View("z1", "z", "1F")]);
        string? Resolve(int floor) => MapFloorHintDetector.Resolve(new(MapBuildingHint.Unspecified, floor), catalog, catalog.Views[0]);
        Assert.Equal("g", Resolve(0));
        Assert.Equal("f1", Resolve(1));
        Assert.Equal("h2", Resolve(2));
        Assert.Null(Resolve(3));
        Assert.True(MapFloorHintDetector.Supports(catalog, catalog.Views[0]));
    }
}
