/*
 * Reads the map HUD's building and floor labels from a grayscale frame by template matching, and
 * maps a reading to a catalog view. Detect calls Measure, which scores each label template inside
 * fixed right-edge slots at candidate HUD scales and keeps the winning scale for later frames of
 * the same size. Detect turns the passing labels into at most one MapFloorHint and passes it
 * through a time-based evidence gate, which Reset clears.
 */
using System.IO;
using System.Reflection;
using OpenCvSharp;

namespace BrineVel.App;

/// <summary>
/// Floor 0 stands for the surface; Building is Unspecified when only a floor label passed.
/// </summary>
internal sealed record MapFloorHint(
    MapBuildingHint Building,
    int Floor,
    bool Confirmed = false)
{
    internal bool TemporarilyMissing { get; init; }
}

/// <summary>Building and floor labels of the HUD are matched against image
/// templates scaled to the layout's own text scale.</summary>
internal sealed class MapFloorHintDetector : IDisposable
{
    /// <summary>
    /// Holds ten templates; Floor1 to Floor3 appear twice, once from each resource set.
    /// </summary>
    private readonly List<Hint> hints = new();
    private readonly MapEvidenceGate<MapFloorHint> presence = new(
        TimeSpan.FromMilliseconds(900), false);
    /// <summary>
    /// Cleared when the frame size changes, and set to whatever the last full search found,
    /// possibly null.
    /// </summary>
    private MapHudScale? preferredLayout;
    private Size layoutSize;

    internal DateTimeOffset EvidenceAt => presence.Current?.EvidenceAt ?? default;

    internal MapFloorHintDetector()
    {
        var names = new[] { "Reactor", "Science", "Surface", "Floor1", "Floor2", "Floor3" }
            .Select(name => (name, resource: $"BrineVel.Az3{name}.png"))
            .Concat(Enumerable.Range(1, 4)
                .Select(n => ($"Floor{n}", $"BrineVel.PrisonFloor{n}.png")));
        foreach (var (name, resource) in names)
        {
            using var resourceStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(resource)!;
            using var image = new MemoryStream();
            resourceStream.CopyTo(image);
            var template = Cv2.ImDecode(image.ToArray(), ImreadModes.Grayscale);
            // The mask keeps pixels above 72% of the template's own range; for values spanning 20
            // to 220 the cut is 164.
            Cv2.MinMaxLoc(template, out double floor, out double ceiling);
            var mask = new Mat();
            Cv2.Threshold(template, mask, floor + (ceiling - floor) * 0.72, 255,
                ThresholdTypes.Binary);
            hints.Add(new(name, template, mask));
        }
    }

    /// <summary>
    /// A stored scale is reused only while some label still passes all three thresholds under it;
    /// otherwise every candidate scale is searched again.
    /// </summary>
    internal Dictionary<string, (double Score, double Level, double Contrast)> Measure(Mat gray)
    { if (layoutSize != gray.Size()) { preferredLayout = null; layoutSize = gray.Size(); }
        // A responsive HUD normally has one scale; retain it rather than
        // repeating the entire search over all candidate scales.
        if (preferredLayout is { } preferred)
        {
            var exact = MeasureLayouts(gray, new[] { preferred }, out _);
            if (exact.Values.Any(scores => scores is { Score: >= 0.86,
                    Level: >= 155, Contrast: >= 60 }))
                return exact;
        }
        var measurements = MeasureLayouts(gray, MapHudScale.Candidates(gray.Width,
            gray.Height), out var layout);
        preferredLayout = layout;
        return measurements;
    }

    private Dictionary<string, (double Score, double Level, double Contrast)> MeasureLayouts(Mat gray,
        MapHudScale[] layouts, out MapHudScale? found)
    { found = null;
        var confirmed = 0.0;
        var scores = new Dictionary<string, (double Score, double Level, double Contrast)>();
        foreach (var hint in hints)
        {
            var floor = hint.Name.StartsWith("Floor");
            // On a 1920x1080 frame a floor slot starts at (1843, 324) and is 77x378; a building
            // slot starts at (1766, 129) and is 154x183.
            var x = (int)(gray.Width * (floor ? 0.96 : 0.92));
            var y = (int)(gray.Height * (floor ? 0.30 : 0.12));
            using var slot = new Mat(gray, new Rect(x, y, gray.Width - x,
                (int)(gray.Height * (floor ? 0.35 : 0.17))));
            var best = (Score: -1.0, Level: 0.0, Contrast: 0.0);
            foreach (var layout in layouts)
                // Tolerate slight resampling drift around each candidate scale.
                foreach (var drift in new[] { 1.0, 0.95, 1.05 })
                {
                    using var text = new Mat();
                    using var lit = new Mat();
                    Cv2.Resize(hint.Image, text, new Size(),
                        layout.X * drift, layout.Y * drift,
                        InterpolationFlags.Linear);
                    Cv2.MinMaxLoc(text, out double floorMetric, out double ceiling);
                    // Floor digits use a stricter 85% cut than building names.
                    Cv2.Threshold(text, lit, floorMetric + (ceiling - floorMetric) *
                        (floor ? 0.85 : 0.72), 255, ThresholdTypes.Binary);
                    // MatchTemplate needs the template to fit inside the slot, so oversized scales
                    // are skipped.
                    if (text.Width >= slot.Width || text.Height >= slot.Height) continue;
                    using var response = new Mat();
                    Cv2.MatchTemplate(slot, text, response,
                        TemplateMatchModes.CCoeffNormed);
                    Cv2.MinMaxLoc(response, out _, out var score, out _,
                        out var place);
                    using var crop = new Mat(slot, new Rect(place,
                        text.Size()));
                    // Level is the mean brightness under the lit strokes at the best position, and
                    // contrast is how far it exceeds the crop's overall mean; level 200 over a
                    // mean of 130 gives contrast 70, which passes.
                    var level = Cv2.Mean(crop, lit).Val0;
                    var contrast = level - Cv2.Mean(crop).Val0;
                    if (score > best.Score) best = (score, level, contrast);
                    // The scale with the highest passing score over all labels is reported to
                    // Measure.
                    if (score >=.86 && level >= 155 && contrast >= 60 && score > confirmed)
                    { confirmed = score; found = layout; }
                    // This ends only the drift loop; the remaining scales are still tried.
                    if (score >= .97) break;
                }
            // Templates sharing a name keep the higher score.
            if (!scores.TryGetValue(hint.Name, out var previous) || best.Score > previous.Score)
                scores[hint.Name] = best;
        }
        return scores;
    }

    internal MapFloorHint? Detect(Mat gray, DateTimeOffset at)
    {
        var scores = Measure(gray);
        var buildings = new[] { "Reactor", "Science", "Surface" }
            .Where(name => scores[name] is { Score: >= 0.86, Level: >= 155, Contrast: >= 60 })
            .ToArray();
        var floors = new[] { 1, 2, 3, 4 }
            .Where(number => scores[$"Floor{number}"] is
                { Score: >= 0.86, Level: >= 155, Contrast: >= 60 })
            .ToArray();
        // Two passing buildings or two passing floors contradict each other, so the gate is
        // cleared and nothing is reported.
        if (buildings.Length > 1 || floors.Length > 1) { Reset(); return null; }
        MapFloorHint? candidate = null;
        // && binds before ||, so a Surface label alone yields floor 0; otherwise exactly one floor
        // label is required. A lone Reactor or Science label gives no candidate and clears the
        // gate only when it differs from the held building.
        if (buildings.Length > 0 && buildings[0] == "Surface" || floors.Length == 1)
            candidate = new(buildings.Length == 0 ? MapBuildingHint.Unspecified
                : Enum.Parse<MapBuildingHint>(buildings[0]),
                buildings.Length > 0 && buildings[0] == "Surface" ? 0 : floors[0]);
        else if (buildings.Length == 1 &&
                 presence.Current?.Value.Building.ToString() is { } shown &&
                 shown != buildings[0]) Reset();
        // A null candidate still reaches the gate.
        return Observe(candidate, at);
    }

    private MapFloorHint? Observe(MapFloorHint? hint, DateTimeOffset at)
    {
        var evidence = presence.Observe(hint, at);
        return evidence == null
            ? null : evidence.Value with { Confirmed = evidence.Confirmed,
                TemporarilyMissing = evidence.Holding };
    }

    internal void Reset() => presence.Reset();

    internal static string? Resolve(MapFloorHint hint, MapCatalog catalog,
        MapCatalogView current)
    {
        // Outside az3 the building is ignored: floor 2 matches 2F or a label ending in a space
        // plus 2F, and the id is returned only when exactly one view qualifies.
        if (current.MapId != "az3")
        {
            var views = catalog.Views.Where(v => v.MapId == current.MapId &&
                v.Mode == current.Mode && v.Image != null &&
                (hint.Floor == 0 ? v.Floor == "地表" :
                 v.Floor == $"{hint.Floor}F" || v.Floor.EndsWith($" {hint.Floor}F")))
                .ToArray();
            return views.Length == 1 ? views[0].Id : null;
        }
        if (hint.Building == MapBuildingHint.Unspecified) return null;
        // Surface and any other building map to the floor-0 label whatever Floor holds; the first
        // matching view wins.
        string floor = hint.Building switch
        {
            MapBuildingHint.Reactor => $"RBMK反应堆 {hint.Floor}F",
            MapBuildingHint.Science => $"老科学院 {hint.Floor}F",
            _ => "地表"
        };
        return catalog.Views.FirstOrDefault(v => v.MapId == current.MapId &&
            v.Mode == current.Mode && v.Floor == floor && v.Image != null)?.Id;
    }

    /// <summary>
    /// A map mode is supported when it has an imaged view labelled 1F or ending in a space plus 1F.
    /// </summary>
    internal static bool Supports(MapCatalog catalog, MapCatalogView current) =>
        catalog.Views.Any(v => v.MapId == current.MapId && v.Mode == current.Mode &&
            v.Image != null && (v.Floor == "1F" || v.Floor.EndsWith(" 1F")));

    public void Dispose()
    {
        foreach (var hint in hints) { hint.Image.Dispose(); hint.Mask.Dispose(); }
    }

    private sealed record Hint(string Name, Mat Image, Mat Mask);
}
