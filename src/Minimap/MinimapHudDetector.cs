/*
 * Identifies which of three reference HUD elements appears near the bottom-left of a frame by
 * template matching against a grayscale image embedded in the assembly. Frames that are exactly
 * 4:3 first go through a separate check that looks for the team and squad voice prompts side by
 * side in a local-contrast image. Other frames are matched against templates that Prepare builds
 * for the current frame size, searching only the bottom strip given by SearchRegion. The last
 * successful template and position are remembered, so the next call first rechecks a small window
 * around that spot before falling back to a full search.
 */
using OpenCvSharp;
using System.IO;
using System.Reflection;

namespace BrineVel.App.Minimap;

internal sealed class MinimapHudDetector : IDisposable
{
    /// <summary>
    /// These rectangles are in reference-image pixels and are used only to crop the reference.
    /// </summary>
    static readonly Rect TeamVoice = new(129, 12, 56, 25);
    static readonly Rect SquadVoice = new(289, 12, 56, 25);
    readonly Mat reference;
    readonly List<(MinimapHudAnchor Anchor, Mat Image)> templates = [];
    Mat? teamVoiceContrast, squadVoiceContrast;
    Size size;
    /// <summary>
    /// Index into templates of the last match, or -1 when no match is being tracked.
    /// </summary>
    int previousIndex = -1;
    /// <summary>
    /// Top-left of the last match, in search-strip coordinates.
    /// </summary>
    Point previousAt;

    internal MinimapHudDetector()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
            "BrineVel.MinimapHudReference.png")!;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The reference is decoded as one grayscale channel so that its crops can be matched
        // against grayscale frames.
        reference = Cv2.ImDecode(memory.ToArray(), ImreadModes.Grayscale);
    }

    internal static Rect SearchRegion(int width, int height)
    {
        // The strip is the bottom 10% of the frame, rounded up, with a minimum of 40 rows. For
        // example, a height of 1080 gives a 108-row strip starting at y 972.
        int top = Math.Max(40, (int)Math.Ceiling(height * 0.1));
        // The strip is wide enough for 600 reference pixels at the largest horizontal candidate
        // scale, capped at the frame width. A scale of 1.5 gives 900 columns.
        double right = MapHudScale.Candidates(width, height).Max(s => s.X);
        return new Rect(0, height - top, Math.Min(width, (int)Math.Ceiling(right * 600)), top);
    }

    internal MinimapHudAnchor Detect(Mat image)
    {
        if (image.Empty() || image.Height < 480)
        {
            return MinimapHudAnchor.None;
        }
        // The product is taken in long so that 3*width cannot overflow. Only an exact 4:3 frame,
        // such as 1920x1440, takes this path.
        if (3L * image.Width == 4L * image.Height && MatchesFourByThreeVoicePair(image))
        {
            return MinimapHudAnchor.VoicePair;
        }
        Prepare(image.Size());
        using var bottom = new Mat(image, SearchRegion(image.Width, image.Height));
        using var gray = MinimapTracker.Gray(bottom);
        Cv2.GaussianBlur(gray, gray, new Size(3, 3), 0.5);
        if (previousIndex >= 0)
        {
            (MinimapHudAnchor anchor, Mat template) = templates[previousIndex];
            // The window adds 6 pixels of padding on each side of the previous hit and is clipped
            // to the strip.
            int x = Math.Max(0, previousAt.X - 6), y = Math.Max(0, previousAt.Y - 6);
            var nearby = new Rect(x, y, Math.Min(gray.Width - x, template.Width + 12),
                Math.Min(gray.Height - y, template.Height + 12));
            // If clipping leaves the window smaller than the template, the quick recheck is
            // skipped and the full search runs.
            if (nearby.Width >= template.Width && nearby.Height >= template.Height)
            {
                using var near = new Mat(gray, nearby);
                using var result = new Mat();
                Cv2.MatchTemplate(near, template, result, TemplateMatchModes.CCoeffNormed);
                Cv2.MinMaxLoc(result, out _, out double score, out _, out Point place);
                if (double.IsFinite(score) && score >= 0.88)
                {
                    // The match position is relative to the window, so the window offset is added
                    // back.
                    previousAt = new Point(place.X + x, place.Y + y);
                    return anchor;
                }
            }
            // A miss drops the tracked template so that the loop below searches every template.
            previousIndex = -1;
        }
        // The first template in Prepare's order (scale, then jitter, then anchor) that reaches
        // 0.88 wins, even if a later template would score higher.
        for (int i = 0; i < templates.Count; i++)
        {
            (MinimapHudAnchor anchor, Mat template) = templates[i];
            if (template.Width > gray.Width || template.Height > gray.Height)
            {
                continue;
            }
            using var result = new Mat();
            Cv2.MatchTemplate(gray, template, result, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(result, out _, out double score, out _, out Point at);
            if (double.IsFinite(score) && score >= 0.88)
            {
                previousIndex = i;
                previousAt = at;
                return anchor;
            }
        }
        return MinimapHudAnchor.None;
    }

    bool MatchesFourByThreeVoicePair(Mat image)
    {
        // Validate both prompts and their 128-pixel separation.
        double scale = image.Height / 1_440.0;
        var clip = new Rect((int)Math.Round(90 * scale), image.Height - (int)Math.Round(72 * scale),
            (int)Math.Round(220 * scale), (int)Math.Round(60 * scale));
        using var native = new Mat(image, clip);
        using var nativeGray = MinimapTracker.Gray(native);
        using var gray = new Mat();
        Cv2.Resize(nativeGray, gray, new Size(220, 60), 0, 0, InterpolationFlags.Area);
        Cv2.GaussianBlur(gray, gray, new Size(3, 3), 0.5);
        using var contrast = LocalContrast(gray);
        // These templates are built once, on first use, and are reused regardless of frame size.
        teamVoiceContrast ??= VoiceContrastTemplate(TeamVoice);
        squadVoiceContrast ??= VoiceContrastTemplate(SquadVoice);
        if (FindVoicePrompt(contrast, teamVoiceContrast, squadVoiceContrast,
                new Rect(10, 12, 72, 45)) is { } team &&
            FindVoicePrompt(contrast, squadVoiceContrast, teamVoiceContrast,
                new Rect(138, 12, 72, 45)) is { } squad)
        {
            // The squad prompt must sit within 3 pixels vertically of the team prompt and 128±10
            // pixels to its right.
            return Math.Abs(squad.Y - team.Y) <= 3 && Math.Abs(squad.X - team.X - 128) <= 10;
        }
        return false;
    }

    Mat VoiceContrastTemplate(Rect bounds)
    {
        using var crop = new Mat(reference, bounds);
        using var small = new Mat();
        // Passing a default size makes Resize compute the output size from the 0.9 factors.
        Cv2.Resize(crop, small, default, 0.9, 0.9, InterpolationFlags.Area);
        Cv2.GaussianBlur(small, small, new Size(3, 3), 0.5);
        return LocalContrast(small);
    }

    static Mat LocalContrast(Mat gray)
    {
        using var floating = new Mat();
        gray.ConvertTo(floating, MatType.CV_32FC1);
        using var blurred = new Mat();
        // Subtracting a sigma-3 blur removes slow brightness changes, so matching follows edges.
        // Float is used so negative differences are kept.
        Cv2.GaussianBlur(floating, blurred, new Size(), 3);
        var result = new Mat();
        Cv2.Subtract(floating, blurred, result);
        return result;
    }

    static Point? FindVoicePrompt(Mat contrast, Mat template, Mat otherPrompt, Rect bounds)
    {
        using var roi = new Mat(contrast, bounds);
        using var result = new Mat();
        Cv2.MatchTemplate(roi, template, result, TemplateMatchModes.CCoeffNormed);
        Cv2.MinMaxLoc(result, out _, out double score, out _, out Point at);
        if (!double.IsFinite(score) || score < 0.68)
        {
            return null;
        }
        Cv2.MatchTemplate(roi, otherPrompt, result, TemplateMatchModes.CCoeffNormed);
        Cv2.MinMaxLoc(result, out _, out double other);
        // A hit must beat the other prompt's template by more than 0.015, so the two look-alike
        // prompts are not confused. The returned point is in contrast-image coordinates.
        return score > other + 0.015 ? new Point(at.X + bounds.X, at.Y + bounds.Y) : null;
    }

    void Prepare(Size nextSize)
    {
        // Templates are rebuilt only when the frame size changes.
        if (size == nextSize)
        {
            return;
        }
        foreach ((_, Mat image) in templates)
        {
            image.Dispose();
        }
        templates.Clear();
        size = nextSize;
        previousIndex = -1;
        (MinimapHudAnchor, Rect)[] rawRegions =
        [
            (MinimapHudAnchor.Operator, new Rect(38, 12, 70, 25)),
            (MinimapHudAnchor.TeamVoice, TeamVoice),
            (MinimapHudAnchor.SquadVoice, SquadVoice)
        ];
        // Each candidate scale adds nine templates: three jitter factors for each of the three
        // anchor regions.
        foreach (MapHudScale scale in MapHudScale.Candidates(size.Width, size.Height))
        {
            foreach (double jitter in new[] { 1.0, 0.96, 1.04 })
            {
                foreach ((MinimapHudAnchor anchor, Rect raw) in rawRegions)
                {
                    using var crop = new Mat(reference, raw);
                    var image = new Mat();
                    Cv2.Resize(crop, image, default, scale.X * jitter, scale.Y * jitter,
                        InterpolationFlags.Area);
                    Cv2.GaussianBlur(image, image, new Size(3, 3), 0.5);
                    templates.Add((anchor, image));
                }
            }
        }
    }

    /// <summary>
    /// Releases the templates, the lazily built contrast templates and the reference image.
    /// </summary>
    public void Dispose()
    {
        foreach ((_, Mat image) in templates)
        {
            image.Dispose();
        }
        teamVoiceContrast?.Dispose();
        squadVoiceContrast?.Dispose();
        reference.Dispose();
    }
}
