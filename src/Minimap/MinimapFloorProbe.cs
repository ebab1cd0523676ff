/*
 * Works out which floor view of a map the minimap shows by matching SIFT features of the minimap
 * against reference images of sibling views, then steadies that per-frame verdict over time.
 * MinimapFloorProbe builds one reference per Compare call until every eligible view has one, then
 * scores each view against features cropped once from the minimap. MinimapFloorVotes takes the
 * resulting view ids with timestamps and yields one only after a streak of at least two sightings
 * spanning 600 ms, with no gap over 2.5 s.
 */
using OpenCvSharp;
using OpenCvSharp.Features2D;
using System.Text.RegularExpressions;
using BrineVel.Recognition;
namespace BrineVel.App.Minimap;
internal sealed record MinimapFloorObservation(bool Ready, string? ViewId, int Matches);
internal sealed class MinimapFloorProbe : IDisposable
{
    private string directory;
    private readonly MapCatalogView[] views;
    private readonly Dictionary<string, MinimapTracker> references;
    private readonly SIFT sift;
    private MapCatalog catalog;
    public MinimapFloorProbe(string directory, MapCatalog catalog, MapCatalogView selected)
    {
        // References start empty and are filled by Compare, one view per call.
        this.directory = directory; this.catalog = catalog; views = Eligible(catalog, selected); references = new(); sift = SIFT.Create(25000, 3, .015, 10, 1.6);
    }
    internal int PreparedCount => references.Count;
    internal static MapCatalogView[] Eligible(MapCatalog catalog, MapCatalogView selected)
    {
        // A view is a sibling only if its place, line and whole parameter sequence match the
        // selected view.
        var values = catalog.Views.Where(v => v.Place == selected.Place && v.Line == selected.Line && v.Parameters.SequenceEqual(selected.Parameters)).ToArray();
        // An empty array means this group is not probed: fewer than 2 or more than 8 siblings, or
        // none with the "地表" floor. Compare then returns Ready at once with a null ViewId and 0
        // matches.
        return values.Length is < 2 or > 8 || !values.Any(v => v.Floor == "地表") ? [] : values;
    }
    private static (string Base, int Number)? Parse(string name)
    {
        var match = Regex.Match(name, @"^(.*?)(B?)(\d+)F$"); return match.Success ? (match.Groups[1].Value.Trim(), int.Parse(match.Groups[3].Value) * (match.Groups[2].Length > 0 ? -1 : 1)) : null;
    }
    /// <summary>
    /// Sorting descending on a bool puts true first, and the sort is stable, so the current view
    /// leads and the rest keep catalog order.
    /// </summary>
    private MapCatalogView[] Candidates(string currentId) => views.OrderByDescending(v => v.Id == currentId).ToArray();
    /// <summary>
    /// Each call before all views are prepared prepares one more and is not Ready. Then the view with
    /// the most agreeing matches wins, the earlier candidate on a tie (so the current view keeps a
    /// draw); ViewId is null below MinimapTracker.Agreement.
    /// </summary>
    internal MinimapFloorObservation Compare(Mat minimap350, string? currentId, CancellationToken token)
    {
        // Loading and building only one missing reference per call spreads the image work over
        // several frames.
        if (views.FirstOrDefault(v => !references.ContainsKey(v.Id)) is { } missing)
        {
            using var image = Cv2.ImRead(MapCatalog.LoadImage(directory, missing), ImreadModes.Color);
            references[missing.Id] = new MinimapTracker(image, null);
            return new(false, null, 0);
        }
        // Minimap features are extracted once and reused for every candidate fit.
        using var crop = MinimapTracker.CropFeatures(sift, minimap350);
        (string? Id, int Matches) best = (null, 0);
        foreach (var view in Candidates(currentId ?? ""))
        {
            // Cancellation is checked between views and surfaces as an OperationCanceledException.
            token.ThrowIfCancellationRequested();
            var matches = references[view.Id].Fit(crop).Matches;
            if (matches > best.Matches) best = (view.Id, matches);
        }
        return new(true, best.Matches >= MinimapTracker.Agreement ? best.Id : null, best.Matches);
    }
    public void Dispose()
    {
        foreach (var reference in references.Values) reference.Dispose();
        references.Clear(); sift.Dispose();
    }
}
/// <summary>
/// Turns noisy per-frame view ids into a stable floor decision for one streak at a time.
/// </summary>
internal sealed class MinimapFloorVotes
{
    private string? candidate;
    private DateTimeOffset first;
    private DateTimeOffset last;
    private int hits;
    internal void Reset() { candidate = null; last = first = default; hits = 0; }
    internal string? Observe(string? viewId, DateTimeOffset at)
    {
        // A null id or a timestamp not later than the last one clears the streak, so one failed
        // frame or an out-of-order time starts over.
        if (viewId is null || at <= last) { Reset(); return null; }
        // For "A" seen at 0.0 s, 0.4 s and 0.7 s, the second call has 2 hits but only 400 ms of
        // span and returns null; the third spans 700 ms and returns "A". A gap over 2.5 s restarts
        // the count at the current frame.
        if (candidate != viewId || at - last > TimeSpan.FromSeconds(2.5)) { candidate = viewId; first = at; hits = 0; }
        last = at; hits++;
        return hits >= 2 && at - first >= TimeSpan.FromMilliseconds(600) ? candidate : null;
    }
    /// <summary>
    /// True only while the current id holds a finished streak whose last hit is no more than 2.5 s
    /// before now.
    /// </summary>
    internal bool Confirmed(string currentId, DateTimeOffset now) => candidate == currentId && hits >= 2 && last - first >= TimeSpan.FromMilliseconds(600) && now >= last && now - last <= TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// Reports that another id is building a recent streak, whether or not it has reached two hits
    /// yet.
    /// </summary>
    internal bool PendingDifferentFloor(string currentId, DateTimeOffset now) => candidate is not null && candidate != currentId && now >= last && now - last <= TimeSpan.FromSeconds(2.5);
}
