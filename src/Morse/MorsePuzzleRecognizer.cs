/*
 * Reads a three-digit answer written in Morse digits from a puzzle screenshot. The image is turned
 * gray, shrunk to at most 1280 px wide, top-hat filtered and thresholded at four levels; each
 * level's dot- and dash-shaped blobs go into a GlyphIndex. FindAnswers looks for three five-symbol
 * groups in a row and accepts them only when some level also shows a clue table of digits below.
 * Recognize returns null unless every hit from every level agrees on the digits and lies within
 * one pitch of the others.
 */
using OpenCvSharp;
namespace BrineVel.App.Morse;
internal static class MorsePuzzleRecognizer
{
    /// <summary>
    /// The position in the array is the digit that each five-symbol International Morse code
    /// spells.
    /// </summary>
    private static readonly string[] Codes = { "-----", ".----", "..---", "...--", "....-", ".....", "-....", "--...", "---..", "----." };

    internal static MorseAnswer? Recognize(Mat image)
    {
        // Images that are empty or smaller than 320×220 are rejected outright.
        if (image.Empty() || image.Width < 320 || image.Height < 220) return null;
        using var gray = new Mat();
        if (image.Channels() == 1) image.CopyTo(gray); else Cv2.CvtColor(image, gray, image.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        using var resized = new Mat();
        // Caps the working width at 1280 px and never upscales; a 2560 px capture gives scale 0.5,
        // and the answer is divided by it to return to capture coordinates.
        double scale = Math.Min(1, 1280.0 / gray.Width);
        if (scale < 1) Cv2.Resize(gray, resized, new(), scale, scale, InterpolationFlags.Area);
        var working = scale < 1 ? resized : gray;
        // A top-hat keeps bright marks smaller than this 17×15 kernel and flattens larger bright
        // areas.
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(17, 15));
        using var tophat = new Mat();
        using var binary = new Mat();
        Cv2.MorphologyEx(working, tophat, MorphTypes.TopHat, kernel);
        var indexes = new List<GlyphIndex>();
        foreach (int threshold in new[] { 28, 38, 20, 12 })
        {
            Cv2.Threshold(tophat, binary, threshold, 255, ThresholdTypes.Binary);
            Cv2.FindContours(binary, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            // Boxes outside 2–38 px wide or 2–15 px tall, or shaped like neither a dot nor a dash,
            // are dropped.
            var glyphs = contours.Select(Cv2.BoundingRect)
                .Where(r => r.Width is >= 2 and <= 38 && r.Height is >= 2 and <= 15)
                .Select(r => new Glyph(r.X + r.Width / 2.0, r.Y + r.Height / 2.0, r.Width, r.Height))
                .Where(g => g.Symbol != '\0').ToArray();
            // A level with more than 3500 glyphs is skipped; if every level is skipped, the result
            // is null.
            if (glyphs.Length <= 3500) indexes.Add(new GlyphIndex(glyphs));
        }
        MorseAnswer? best = null;
        foreach (var index in indexes)
        foreach (var answer in FindAnswers(index, indexes))
        {
            // Any disagreement ends the search with null rather than choosing between answers.
            if (best is { } b && (answer.Digits != b.Digits || Math.Abs(answer.X - b.X) > answer.Pitch || Math.Abs(answer.Y - b.Y) > answer.Pitch)) return null;
            best = answer;
        }
        // Coordinates and pitch are divided by the scale to map back to capture pixels.
        return best is not { } found ? null : found with { X = found.X / scale, Y = found.Y / scale, Pitch = found.Pitch / scale };
    }

    private static IEnumerable<MorseAnswer> FindAnswers(GlyphIndex index, List<GlyphIndex> indexes)
    {
        foreach (var first in index.Glyphs)
        foreach (var second in index.Within(first.X + 24, first.Y, 16, 3))
        {
            double pitch = second.X - first.X;
            var d1 = ReadGroup(index, first.X, first.Y, pitch, .28);
            // The pitch is refined from the first group's span of four gaps: a first glyph at 100
            // and a fifth at 180 give 20. Pitches below 8 are rejected.
            if (d1 is null || (pitch = (d1.Value.Last.X - first.X) / 4) < 8) continue;
            // The second and third groups start 7.15 and 14.3 pitches along, with looser
            // horizontal tolerances.
            var d2 = ReadGroup(index, first.X + 7.15 * pitch, first.Y, pitch, .42);
            var d3 = ReadGroup(index, first.X + 14.3 * pitch, first.Y, pitch, .48);
            if (d2 is null || d3 is null || !indexes.Any(clues => HasClueTable(clues, first, pitch))) continue;
            // The answer point sits midway across the three groups and 1.25 pitches below the row.
            yield return new(string.Concat(d1.Value.Digit, d2.Value.Digit, d3.Value.Digit), (first.X + d3.Value.Last.X) / 2, first.Y + pitch * 1.25, pitch);
        }
    }

    /// <summary>
    /// Expects five clue rows starting 4.3 pitches below, 1.93 apart: the left column reads
    /// 1,3,5,7,9 and the right column, 11.13 pitches over, reads 2,4,6,8,0. At least 6 of the 10
    /// must read correctly, with at least 2 per column.
    /// </summary>
    private static bool HasClueTable(GlyphIndex index, Glyph first, double pitch)
    {
        int left = 0, right = 0;
        for (int i = 0; i < 5; i++)
        {
            double y = first.Y + (4.3 + 1.93 * i) * pitch;
            if (ReadGroup(index, first.X + .15 * pitch, y, 1.25 * pitch, .42)?.Digit == 2 * i + 1) left++;
            if (ReadGroup(index, first.X + 11.13 * pitch, y, 1.25 * pitch, .42)?.Digit == (2 * i + 2) % 10) right++;
        }
        return left >= 2 && right >= 2 && left + right >= 6;
    }

    private static (int Digit, Glyph Last)? ReadGroup(GlyphIndex index, double x, double y, double pitch, double tolerance)
    {
        Span<char> symbols = stackalloc char[5];
        Glyph previous = default;
        for (int i = 0; i < symbols.Length; i++)
        {
            double cellX = x + i * pitch;
            Glyph? best = null;
            double bestScore = double.PositiveInfinity;
            // Each cell is searched within tolerance × pitch horizontally and 0.23 pitch
            // vertically.
            foreach (var candidate in index.Within(cellX, y, pitch * tolerance, pitch * .23))
            {
                // Glyphs too big for a cell, or dashes narrower than 0.35 pitch, cannot fill it.
                if (candidate.Width > pitch * .92 || candidate.Height > pitch * .55 || (candidate.Symbol == '-' && candidate.Width < pitch * .35)) continue;
                // Vertical offset counts double, so glyphs on the row's baseline win.
                var score = Math.Abs(candidate.X - cellX) + 2 * Math.Abs(candidate.Y - y);
                if (score >= bestScore) continue;
                bestScore = score;
                best = candidate;
            }
            // A missing symbol or two symbols closer than 0.55 pitch fails the whole group.
            if (best is not { } glyph || (i > 0 && glyph.X - previous.X < pitch * .55)) return null;
            symbols[i] = glyph.Symbol;
            previous = glyph;
        }
        // The last glyph is returned so callers can measure the group's span.
        for (int code = 0; code < Codes.Length; code++) if (symbols.SequenceEqual(Codes[code].AsSpan())) return (code, previous);
        return null;
    }

    private readonly record struct Glyph(double X, double Y, int Width, int Height)
    {
        /// <summary>
        /// 12×4 is a dash (ratio 3), 5×5 is a dot, and 8×4 (ratio 2) is neither and gets filtered
        /// out.
        /// </summary>
        internal char Symbol => Width >= 2.1 * Height ? '-' : Width >= .65 * Height && Width <= 1.6 * Height ? '.' : '\0';
    }

    private sealed class GlyphIndex
    {
        /// <summary>
        /// Glyphs are bucketed into 12 px cells so that Within scans only the cells overlapping the
        /// query box, then checks exact distances.
        /// </summary>
        private const int CellSize = 12;
        internal Glyph[] Glyphs { get; }
        private readonly Dictionary<(int X, int Y), List<Glyph>> cells = new();
        internal IEnumerable<Glyph> Within(double x, double y, double dx, double dy)
        {
            for (int row = Cell(y - dy); row <= Cell(y + dy); row++)
            for (int column = Cell(x - dx); column <= Cell(x + dx); column++)
                if (cells.TryGetValue((column, row), out var bucket))
                    foreach (var glyph in bucket) if (Math.Abs(glyph.X - x) <= dx && Math.Abs(glyph.Y - y) <= dy) yield return glyph;
        }
        internal GlyphIndex(Glyph[] glyphs)
        {
            Glyphs = glyphs;
            foreach (var glyph in glyphs)
            {
                var key = (Cell(glyph.X), Cell(glyph.Y));
                if (!cells.TryGetValue(key, out var bucket)) cells[key] = bucket = new();
                bucket.Add(glyph);
            }
        }
        /// <summary>
        /// Floor rather than truncation keeps negative coordinates in the correct cell, so -1 maps
        /// to cell -1.
        /// </summary>
        private static int Cell(double value) => (int)Math.Floor(value / CellSize);
    }
}
