/*
 * Finds a fixed map-footer element in the bottom-right part of a capture by OpenCV template
 * matching. Each grayscale reference image gives a key crop and a phrase crop beside it. A hit
 * needs the key to correlate and then the phrase to match at the key's scaled offset. Templates
 * exist at 63 fixed scales, plus layout scales rebuilt for each capture size, and PrepareSearch
 * orders them so the likeliest scales come first. DetectRegion tries the last hit's neighbourhood,
 * then the last action pair, then fresh templates, spreading a bounded search over several calls
 * with a cursor and a time budget.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BrineVel.Core;
using OpenCvSharp;

namespace BrineVel.App;

/// <summary>
/// Owns every Mat held in templates, layoutTemplates and references; Dispose releases them.
/// </summary>
internal sealed class MapFooterDetector : IDisposable
{
    /// <summary>
    /// Frame size that searchOrder and layoutTemplates were last built for; a change triggers a
    /// rebuild in PrepareSearch.
    /// </summary>
    private OpenCvSharp.Size captureSize;
    /// <summary>
    /// Last template that matched, re-checked first in a small window around previousAt.
    /// </summary>
    private HintPair? previous;
    private OpenCvSharp.Point previousAt;
    /// <summary>
    /// Size of the searched region, not the whole frame, when previous was set; a different region
    /// size drops the cached hit.
    /// </summary>
    private OpenCvSharp.Size previousSize;
    /// <summary>
    /// Round-robin index into searchOrder, so bounded calls resume where the previous call stopped.
    /// </summary>
    private int searchCursor;
    /// <summary>
    /// Rotates the cancel candidate tried by the single-pair action search.
    /// </summary>
    private int actionCursor;
    private HintPair? previousCancel, previousZoom;
    private OpenCvSharp.Point previousCancelAt;
    /// <summary>
    /// One entry per AddReference call, in call order, so its index equals its Family.
    /// </summary>
    private readonly List<Reference> references = [];
    private readonly List<HintPair> layoutTemplates = [];
    /// <summary>
    /// Exactly 63 scaled hints per reference; after the constructor they are interleaved by scale
    /// rather than grouped by family.
    /// </summary>
    private readonly List<HintPair> templates = [];
    private HintPair[] searchOrder = [];

    internal MapFooterDetector()
    {
        AddReference("BrineVel.MapFooter1440Reference.png",
            new Rect(202, 9, 43, 32), new Rect(23, 12, 84, 25));
        AddReference("BrineVel.MapFooterReference.png",
            new Rect(138, 109, 22, 17), new Rect(42, 110, 48, 16), 0);
        AddReference("BrineVel.MapFooterHdReference.png",
            new Rect(682, 70, 39, 29), new Rect(502, 72, 85, 23), 1440);
        AddReference("BrineVel.MapFooterHdReference.png",
            new Rect(109, 72, 44, 24), new Rect(73, 74, 24, 24), action: true);
        AddReference("BrineVel.MapFooterHdReference.png",
            new Rect(285, 72, 85, 24), new Rect(248, 74, 24, 24), action: true);
        AddReference("BrineVel.MapFooterHdReference.png",
            new Rect(502, 72, 85, 24), new Rect(466, 71, 26, 29), action: true);
        AddReference("BrineVel.MapFooter1080Reference.png",
            new Rect(509, 15, 31, 24), new Rect(373, 15, 66, 24), 1080);
        AddReference("BrineVel.MapFooterHdReference.png",
            new Rect(682, 70, 92, 29), new Rect(682, 70, 39, 29), 1440, false);
        AddReference("BrineVel.PrisonExit.png",
            new Rect(10, 7, 82, 27), new Rect(10, 7, 36, 27));
        // Index % 63 is the scale rank and index / 63 the family. Sorting this way yields every
        // family's closest-to-1 scale first, then the next scale, and so on. Family numbers are
        // fixed at creation, so reordering does not change them.
        var ordered = templates.Select((hint, index) => (hint, index)).OrderBy(x => x.index % 63).ThenBy(x => x.index / 63).Select(x => x.hint).ToArray();
        templates.Clear();
        templates.AddRange(ordered);
    }

    /// <summary>
    /// Height 0 excludes a reference from layout templates and makes its fixed templates expect
    /// scale 1. Action references supply the cancel (family 4) and zoom (family 5) pair.
    /// </summary>
    private void AddReference(string resource, Rect key, Rect phrase, double referenceHeight = 1440,
        bool action = false)
    {
        // Reference captures are read from the assembly's embedded resources.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)!;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        using var source = Cv2.ImDecode(memory.ToArray(), ImreadModes.Grayscale);
        using var exit = new Mat(source, key);
        using var zoom = new Mat(source, phrase);
        // Family is taken before this reference's 63 templates are added, so the n-th call gets
        // family n (0 to 8).
        int family = templates.Count / 63;
        var reference = new Reference(exit.Clone(), zoom.Clone(), key, phrase, family,
            referenceHeight, action);
        references.Add(reference);
        // Scales 0.50 to 3.60 in steps of 0.05, nearest to 1.0 first: 1.00, then 0.95 and 1.05,
        // and so on.
        var scales = Enumerable.Range(10, 63).Select(i => i * 0.05).OrderBy(s => Math.Abs(s - 1));
        foreach (var scale in scales)
            templates.Add(CreateHint(reference, new MapHudScale(scale, scale)));
    }

    /// <summary>
    /// Builds matching templates for one scale. Exit is the full key, ExitCore the key with a
    /// border trimmed off, and Zoom and ZoomMask are the phrase and its bright-text mask. Gap and
    /// OffsetY place the phrase relative to the key's top-left corner.
    /// </summary>
    private static HintPair CreateHint(Reference reference, MapHudScale scale)
    {
        var (sourceExit, sourceZoom, key, zoomRect, family, referenceHeight, action) = reference;
        // Border to trim, from the unscaled key, e.g. a 43x32 key gives max(2, 32/8) = 4 pixels.
        int inset = Math.Max(2, Math.Min(key.Width, key.Height) / 8);
        var exit = new Mat();
        var zoom = new Mat();
        Cv2.Resize(sourceExit, exit, default, scale.X, scale.Y,
            InterpolationFlags.Linear);
        Cv2.Resize(sourceZoom, zoom, default, scale.X, scale.Y,
            InterpolationFlags.Linear);
        Cv2.GaussianBlur(exit, exit, new Size(3, 3), 0.65);
        Cv2.GaussianBlur(zoom, zoom, new Size(3, 3), 0.65);
        // Family 7 templates get a second blur; Match applies the matching extra blur to the
        // region before comparing.
        if (family == 7)
        {
            Cv2.GaussianBlur(exit, exit, new Size(3, 3), 1);
            Cv2.GaussianBlur(zoom, zoom, new Size(3, 3), 1);
        }
        // The trim is scaled and kept at least 1 pixel, e.g. inset 4 at scale 0.75 gives 3.
        int exitInset = Math.Max(1, (int)Math.Round(inset * scale.X));
        int exitInsetY = Math.Max(1, (int)Math.Round(inset * scale.Y));
        var exitCore = new Mat(exit, new Rect(exitInset, exitInsetY, exit.Width - 2 * exitInset, exit.Height - 2 * exitInsetY));
        Mat coreCopy; double maxima;
        try
        {
            coreCopy = exitCore.Clone();
            // Keep bright title text while tolerating a translucent map fill/border.
            Cv2.MinMaxLoc(zoom, out _, out maxima);
            var brightText = new Mat();
            Cv2.Threshold(zoom, brightText, maxima * .78, 255, ThresholdTypes.Binary);
            using var textKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
            // Widen the text mask so resampled strokes still fall inside it.
            Cv2.Dilate(brightText, brightText, textKernel);
            return new HintPair(exit, coreCopy, exitInset,
                zoom, brightText, (key.X - zoomRect.X) * scale.X,
                (zoomRect.Y - key.Y) * scale.Y, scale.Y, family, referenceHeight, action)
            {
                InsetY = exitInsetY,
                ScaleX = scale.X,
            };
        }
        finally { exitCore.Dispose(); }
    }

    /// <summary>
    /// Bounded search: at most maximumTemplates fresh templates per call, so a full scan spans
    /// several frames. Returns false without searching when the pixel memory is not backed by an
    /// array.
    /// </summary>
    internal bool Detect(CapturedFrame frame, int maximumTemplates = 8)
    {
        PrepareSearch(new Size(frame.Width, frame.Height));
        if (!MemoryMarshal.TryGetArray(frame.Pixels, out var segment)) return false;
        // Frame assets expose a segment of a retained array, so pin that whole array.
        var handle = GCHandle.Alloc(segment.Array, GCHandleType.Pinned);
        try
        {
            // Wraps the pinned BGRA pixels with the frame's stride, so no copy is made before
            // cropping.
            using var full = Mat.FromPixelData(frame.Height, frame.Width, MatType.CV_8UC4,
                handle.AddrOfPinnedObject() + segment.Offset, frame.Stride);
            using var region = new Mat(full, SearchRegion(frame.Width, frame.Height));
            using var gray = new Mat();
            Cv2.CvtColor(region, gray, ColorConversionCodes.BGRA2GRAY);
            // Same blur as the templates get in CreateHint, so both sides are compared at the same
            // softness.
            Cv2.GaussianBlur(gray, gray, new Size(3, 3), 0.65);
            return DetectRegion(gray, maximumTemplates);
        }
        finally { handle.Free(); }
    }

    /// <summary>
    /// Unbounded search over an already-grayscale image: every template and the full action-row
    /// check are tried.
    /// </summary>
    internal bool Detect(Mat gray)
    {
        PrepareSearch(gray.Size());
        using var region = new Mat(gray, SearchRegion(gray.Width, gray.Height));
        using var blurred = new Mat();
        Cv2.GaussianBlur(region, blurred, new Size(3, 3), 0.65);
        return DetectRegion(blurred);
    }

    /// <summary>
    /// Rebuilds layoutTemplates and searchOrder only when the capture size changes, and resets
    /// every cursor and cache, since old positions and scales no longer apply.
    /// </summary>
    private void PrepareSearch(Size size)
    {
        if (captureSize == size && searchOrder.Length > 0) return;
        captureSize = size;
        searchCursor = actionCursor = 0;
        previous = null;
        previousCancel = previousZoom = null;
        foreach (var hint in layoutTemplates) DisposeHint(hint);
        layoutTemplates.Clear();
        // Uses layout scales from MapHudScale.Candidates; each is rescaled by 1440 / reference
        // height, so a 1080-high reference at candidate 0.75 is used at 1.0.
        foreach (var scale in MapHudScale.Candidates(size.Width, size.Height))
        foreach (var reference in references.Where(r => r.Height > 0)
                     .OrderBy(r => r.Family == 7 ? -2 : r.Family == 8 ? -1 : r.Family))
        {
            // One HUD scalar applies to every icon/text in a reference capture.
            layoutTemplates.Add(CreateHint(reference,
                new MapHudScale(scale.X * 1440 / reference.Height, scale.Y * 1440 / reference.Height)));
        }
        // Ranks fixed templates by log-distance between their scale and the expected one,
        // size.Height / ReferenceHeight. For a 1080 capture, a 1440 reference at 0.75 scores 0 and
        // comes first. Ties put family 7, then 8, then the rest by number.
        var ordered = templates.OrderBy(h => Math.Abs(Math.Log(h.Scale / (h.ReferenceHeight > 0 ? size.Height / h.ReferenceHeight : 1))))
            .ThenBy(h => h.Family == 7 ? -2 : h.Family == 8 ? -1 : h.Family).ToArray();
        // The three best fixed templates come first, then every layout template, then the
        // remaining fixed ones.
        searchOrder = ordered.Take(3)
            .Concat(layoutTemplates).Concat(ordered.Skip(3)).ToArray();
    }

    /// <summary>
    /// Bottom-right area of the frame: the right half and the bottom eighth, e.g. 1920x1080 gives x
    /// 960, y 945, 960x135.
    /// </summary>
    private static Rect SearchRegion(int width, int height)
        => new(width / 2, height * 7 / 8, width - width / 2, height - height * 7 / 8);

    /// <summary>
    /// Order: the cached hit in a small window, then the cached action pair, then the full action
    /// row (unbounded calls only), then templates from searchOrder. A new hit is cached for the
    /// next call.
    /// </summary>
    private bool DetectRegion(Mat region, int maximumTemplates = int.MaxValue)
    {
        var cheapTimer = Stopwatch.StartNew();
        if (previousSize != region.Size())
        {
            searchCursor = 0;
            previous = null;
            previousSize = region.Size();
        }
        var cached = previous;
        if (cached is not null && previousSize == region.Size())
        {
            // Window of 8 pixels either side horizontally and 6 vertically around the last hit,
            // clipped to the region.
            var search = Clip(new Rect(previousAt.X - 8, previousAt.Y - 6,
                cached.Exit.Width + 16, cached.Exit.Height + 12), region.Size());
            if (Match(region, cached, search, out var at)) { previousAt = at; return true; }
        }
        previous = null;
        if (previousCancel is { } cachedCancel && previousZoom is { } cachedZoom)
        {
            var search = Clip(new Rect(
                previousCancelAt.X - 8, previousCancelAt.Y - 6,
                cachedCancel.Exit.Width + 16, cachedCancel.Exit.Height + 12), region.Size());
            if (MatchActionPair(region, cachedCancel, cachedZoom, search)) return true;
            previousCancel = previousZoom = null;
        }
        if (maximumTemplates == int.MaxValue && MatchActionRow(region)) return true;
        for (int probe = 0; probe < Math.Min(maximumTemplates, searchOrder.Length); probe++)
        {
            // Bounded calls stop after 20 ms, but always try at least one template.
            if (probe > 0 && maximumTemplates != int.MaxValue && cheapTimer.ElapsedMilliseconds >= 20) break;
            // maximumTemplates == 3 probes the first three searchOrder entries directly without
            // moving searchCursor; other bounded calls skip those three in the rotation.
            var fromStart = maximumTemplates == 3;
            if (!fromStart && maximumTemplates != int.MaxValue && searchCursor < 3) searchCursor = 3;
            var hint = searchOrder[fromStart ? probe : searchCursor];
            if (!fromStart) searchCursor = (searchCursor + 1) % searchOrder.Length;
            if (Match(region, hint, new Rect(0, 0, region.Width, region.Height), out var at))
            {
                previous = hint;
                previousAt = at;
                previousSize = region.Size();
                return true;
            }
        }
        // In the three-template mode, a miss ends with one action pair from the rotation.
        return maximumTemplates == 3 && MatchActionRows(region, 1);
    }

    private bool MatchActionRow(Mat region) => MatchActionRows(region, int.MaxValue);

    /// <summary>
    /// Considers layout templates plus fixed templates within 0.026 of height / 1440. Cancel
    /// candidates are deduplicated by scale. Each cancel is paired with a zoom template of exactly
    /// the same scales, which exists because both families are built over the same scale lists.
    /// </summary>
    private bool MatchActionRows(Mat region, int maximumPairs)
    {
        double expected = captureSize.Height / 1440.0;
        var all = layoutTemplates.Concat(templates.Where(h => Math.Abs(h.Scale - expected) <= .026)).ToArray();
        var cancels = all.Where(h => h.Family == 4)
            .DistinctBy(h => (h.ScaleX, h.Scale)).ToArray();
        for (int probe = 0; probe < Math.Min(maximumPairs, cancels.Length); probe++)
        {
            var cancel = cancels[maximumPairs == int.MaxValue ? probe : actionCursor++ % cancels.Length];
            var zoom = all.First(h => h.Family == 5 && h.Scale == cancel.Scale && h.ScaleX == cancel.ScaleX);
            if (MatchActionPair(region, cancel, zoom, new Rect(0, 0, region.Width, region.Height))) return true;
        }
        return false;
    }

    private bool MatchActionPair(Mat region, HintPair cancel, HintPair zoom, Rect cancelSearch)
    {
        if (!MatchAction(region, cancel, cancelSearch, out var cancelAt)) return false;
        // The zoom key is expected 217 reference pixels to the right of the cancel key, at the
        // same height, with a pad of at least 3 pixels.
        int pad = Math.Max(3, (int)Math.Ceiling(4 * cancel.Scale));
        var zoomSearch = Clip(new Rect((int)Math.Round(cancelAt.X + 217 * cancel.ScaleX) - pad, cancelAt.Y - pad,
            zoom.Exit.Width + pad * 2, zoom.Exit.Height + pad * 2), region.Size());
        if (!MatchAction(region, zoom, zoomSearch, out var zoomAt)) return false;
        previousCancel = cancel; previousZoom = zoom;
        previousCancelAt = cancelAt;
        return true;
    }

    /// <summary>
    /// Tries the full key, then its trimmed core, each with up to three peaks at 0.78 or more;
    /// every peak also has to pass the phrase check.
    /// </summary>
    private static bool MatchAction(Mat region, HintPair hint, Rect search, out OpenCvSharp.Point at)
    {
        at = default;
        if (search.Width < hint.Exit.Width || search.Height < hint.Exit.Height) return false;
        using var haystack = new Mat(region, search);
        using var score = new Mat();
        foreach (bool core in new[] { false, true })
        {
            var template = core ? hint.ExitCore : hint.Exit;
            Cv2.MatchTemplate(haystack, template, score, TemplateMatchModes.CCoeffNormed);
            // A hover/label overlay can occlude the most accurate key peak, so search a
            // few independent peaks.

            for (int peak = 0; peak < 3; peak++)
            {
                Cv2.MinMaxLoc(score, out _, out double value, out _, out OpenCvSharp.Point best);
                if (!double.IsFinite(value) || value < 0.78) break;
                // A core hit is shifted back by the insets so the position always refers to the
                // untrimmed key's top-left.
                at = new(best.X + search.X - (core ? hint.Inset : 0), best.Y + search.Y - (core ? hint.InsetY : 0));
                if (MatchPhrase(region, hint, at))
                    return true;
                // Fills a template-sized box around the peak with -1, below any threshold, so the
                // next MinMaxLoc finds a different peak.
                var suppress = Clip(new Rect(best.X - template.Width / 2, best.Y - template.Height / 2, template.Width, template.Height), score.Size());
                Cv2.Rectangle(score, suppress, Scalar.All(-1), -1);
            }
        }
        return false;
    }

    private static bool Match(Mat region, HintPair hint, Rect search, out OpenCvSharp.Point at)
    {
        if (hint.Family != 7) return MatchPrepared(region, hint, search, out at);
        using var blurred = new Mat();
        Cv2.GaussianBlur(region, blurred, new Size(3, 3), 1);
        return MatchPrepared(blurred, hint, search, out at);
    }

    /// <summary>
    /// Non-action templates take one peak at 0.84. Action templates take up to three peaks at 0.80,
    /// and a score between 0.80 and 0.84 needs a stricter 0.92 phrase match.
    /// </summary>
    private static bool MatchPrepared(Mat region, HintPair hint, Rect search, out OpenCvSharp.Point at)
    {
        at = default;
        if (search.Width < hint.Exit.Width || search.Height < hint.Exit.Height) return false;
        using var haystack = new Mat(region, search);
        using var score = new Mat();
        foreach (bool core in new[] { false, true })
        {
            var template = core ? hint.ExitCore : hint.Exit;
            Cv2.MatchTemplate(haystack, template, score, TemplateMatchModes.CCoeffNormed);
            for (int peak = 0; peak < (hint.Action ? 3 : 1); peak++)
            {
                Cv2.MinMaxLoc(score, out _, out double value, out _, out OpenCvSharp.Point best);
                if (!double.IsFinite(value)) break;
                double threshold = hint.Action ? 0.80 : 0.84;
                if (value < threshold) break;
                at = new(best.X + search.X - (core ? hint.Inset : 0), best.Y + search.Y - (core ? hint.InsetY : 0));
                if (value >= 0.84 && MatchPhrase(region, hint, at) ||
                    hint.Action && value >= 0.80 && MatchPhrase(region, hint, at, 0.92))
                    return true;
                // If the phrase beside this peak does not match, suppress the peak and
                // continue with the next one.
                var suppress = Clip(new Rect(best.X - template.Width / 2, best.Y - template.Height / 2, template.Width, template.Height), score.Size());
                Cv2.Rectangle(score, suppress, Scalar.All(-1), -1);
            }
        }
        return false;
    }

    /// <summary>
    /// Looks for the phrase at the key position minus Gap and plus OffsetY, within a pad of at
    /// least 3 pixels. Masked matching with ZoomMask compares only the bright text.
    /// </summary>
    private static bool MatchPhrase(Mat region, HintPair hint, OpenCvSharp.Point at,
        double threshold = 0.80)
    {
        int expectedX = (int)Math.Round(at.X - hint.Gap);
        int y = (int)Math.Round(at.Y + hint.OffsetY);
        int pad = Math.Max(3, (int)Math.Ceiling(5 * hint.Scale));
        var search = Clip(new Rect(expectedX - pad, y - pad, hint.Zoom.Width + 2 * pad, hint.Zoom.Height + 2 * pad), region.Size());
        if (search.Width < hint.Zoom.Width || search.Height < hint.Zoom.Height) return false;
        using var haystack = new Mat(region, search);
        using var score = new Mat();
        Cv2.MatchTemplate(haystack, hint.Zoom, score, TemplateMatchModes.CCoeffNormed, hint.ZoomMask);
        for (int row = 0; row < score.Rows; row++)
            for (int column = 0; column < score.Cols; column++)
            {
                float value = score.At<float>(row, column);
                // Accepts any position in the window, but ignores non-finite scores and those
                // above 1 plus a small tolerance, since a correlation coefficient cannot exceed 1.
                if (float.IsFinite(value) && value >= threshold && value <= 1.00001f) return true;
            }
        return false;
    }

    /// <summary>
    /// Intersects rect with the image bounds and yields zero size when they do not overlap, e.g.
    /// (-5,-3,20,10) in 100x50 gives (0,0,15,7).
    /// </summary>
    private static Rect Clip(Rect rect, Size size)
    {
        int x = Math.Clamp(rect.X, 0, size.Width), y = Math.Clamp(rect.Y, 0, size.Height);
        return new(x, y, Math.Max(0, Math.Min(rect.Right, size.Width) - x),
            Math.Max(0, Math.Min(rect.Bottom, size.Height) - y));
    }

    private static void DisposeHint(HintPair hint)
    {
        hint.Exit.Dispose();
        hint.ExitCore.Dispose();
        hint.Zoom.Dispose();
        hint.ZoomMask.Dispose();
    }

    public void Dispose()
    {
        // Fixed and layout hints own separate Mats, while references keep the original crops, so
        // all three sets are released.
        foreach (var hint in templates.Concat(layoutTemplates)) DisposeHint(hint);
        foreach (var reference in references) { reference.Exit.Dispose(); reference.Zoom.Dispose(); }
    }

    /// <summary>
    /// InsetY and ScaleX default to Inset and Scale, so creators that set only the uniform values
    /// still get consistent horizontal and vertical fields.
    /// </summary>
    private sealed record HintPair(Mat Exit, Mat ExitCore, int Inset, Mat Zoom,
        Mat ZoomMask, double Gap, double OffsetY, double Scale, int Family,
        double ReferenceHeight, bool Action)
    { public int InsetY { get; init; } = Inset; public double ScaleX { get; init; } = Scale; }
    private sealed record Reference(Mat Exit, Mat Zoom, Rect Key, Rect Phrase,
        int Family, double Height, bool Action);
}
