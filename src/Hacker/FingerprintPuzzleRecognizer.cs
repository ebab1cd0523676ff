/*
 * Finds a fingerprint-matching puzzle in a screenshot and returns, for each numbered marker, the
 * tile in a 3×3 grid that matches it. Recognize turns the image to grayscale and shrinks it.
 * FindReferencePanels then proposes square panels, built from pairs of long horizontal edges and
 * confirmed by vertical edges. Solve tries each panel with each Layout: FindMarker detects the
 * markers, HasCheck sorts the grid tiles to the panel's right, CompareTile scores every marker
 * against every unchecked tile on RidgeFeatures maps, and Resolve picks the assignment. The first
 * panel and layout pair that gives a clear answer wins, and its coordinates are mapped back to the
 * input image.
 */
using OpenCvSharp;

namespace BrineVel.App.Hacker;

internal static class FingerprintPuzzleRecognizer
{
    /// <summary>
    /// Values are fractions of the panel. Cell and step X are multiples of panel width, Cell and
    /// step Y and both sizes are multiples of panel height, and marker points use width for X and
    /// height for Y. The layouts are tried in this order.
    /// </summary>
    private static readonly Layout[] Layouts =
    [
        new(CellX: 1.136, CellY: 0.150, CellSize: 0.216, StepX: 0.252, StepY: 0.252, MarkerSize: 0.145,
            Markers: [(0.302, 0.247), (0.553, 0.174), (0.756, 0.320), (0.376, 0.461), (0.574, 0.497),
                (0.246, 0.669), (0.500, 0.860), (0.750, 0.690)]),
        new(CellX: 1.205, CellY: 0.075, CellSize: 0.189, StepX: 0.230, StepY: 0.239, MarkerSize: 0.123,
            Markers: [(0.288, 0.216), (0.581, 0.134), (0.761, 0.329), (0.384, 0.487), (0.594, 0.520),
                (0.261, 0.689), (0.496, 0.865), (0.753, 0.688)]),
    ];

    /// <summary>
    /// Returns null when the image is under 500×300, when no panel is found, or when no layout
    /// yields a clear assignment.
    /// </summary>
    internal static FingerprintMark[]? Recognize(Mat image)
    {
        if (image.Empty() || image.Width < 500 || image.Height < 300) return null;
        using var original = new Mat();
        if (image.Channels() == 1) image.CopyTo(original);
        else Cv2.CvtColor(image, original, image.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        // The pixel thresholds below assume a width of at most 1280. A 2560-wide capture gets
        // scale 0.5, and a found X of 640 is mapped back to 1280.
        var scale = Math.Min(1d, 1280d / original.Width);
        if (scale < 1) Cv2.Resize(original, original, new Size(), scale, scale, InterpolationFlags.Area);
        // Panels come in order of edge score and layouts in array order, so the first combination
        // that Solve accepts wins.
        foreach (var panel in FindReferencePanels(original))
        foreach (var layout in Layouts)
        if (Solve(original, panel, layout) is { } marks)
        return marks.Select(mark => mark with { X = mark.X / scale, Y = mark.Y / scale, Size = mark.Size / scale })
            .ToArray();
        return null;
    }

    private static IEnumerable<Rect> FindReferencePanels(Mat gray)
    {
        using var blurred = new Mat();
        using var gradient = new Mat();
        using var magnitude = new Mat();
        using var edges = new Mat();
        Cv2.GaussianBlur(gray, blurred, new Size(3, 3), 0.6);
        // The y-derivative responds to horizontal edges, which is where the panel's top and bottom
        // borders are sought.
        Cv2.Sobel(blurred, gradient, MatType.CV_16S, 0, 1, ksize: 3);
        Cv2.ConvertScaleAbs(gradient, magnitude);
        Cv2.Threshold(magnitude, edges, 10, 255, ThresholdTypes.Binary);
        using var joinX = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(9, 1));
        using var dropShort = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(35, 1));
        // Closing with a 9×1 bar joins gaps in a line. Opening with a 35×1 bar then removes any
        // run shorter than 35 pixels, so only long horizontal segments survive.
        Cv2.MorphologyEx(edges, edges, MorphTypes.Close, joinX);
        Cv2.MorphologyEx(edges, edges, MorphTypes.Open, dropShort);
        Cv2.FindContours(edges, out var contours, out _, RetrievalModes.List,
            ContourApproximationModes.ApproxSimple);
        // Keeps flat lines (at most 12 tall) spanning 13–50% of the image width, limited to the 70
        // widest to bound the quadratic pairing below.
        var outlines = contours.Select(Cv2.BoundingRect)
            .Where(r => r.Width >= gray.Width * 0.13 && r.Width <= gray.Width * 0.50 && r.Height <= 12)
            .OrderByDescending(r => r.Width)
            .Take(70)
            .ToArray();

        // The buffers are reused for the x-derivative, thresholded to 0/1. Its integral image lets
        // FindVerticalEdge count edge pixels in any column span in constant time.
        Cv2.Sobel(blurred, gradient, MatType.CV_16S, 1, 0, ksize: 3);
        Cv2.ConvertScaleAbs(gradient, magnitude);
        Cv2.Threshold(magnitude, magnitude, 9, 1, ThresholdTypes.Binary);
        using var vertical = new Mat();
        Cv2.Integral(magnitude, vertical, MatType.CV_32S);

        var candidates = new List<(Rect Panel, double Score)>();
        foreach (var top in outlines)
            foreach (var bottom in outlines)
            {
                // Side is the vertical distance between the two lines' centre rows. Pairs with
                // themselves, or with a lower line as top, give side ≤ 0 and fail the 170 check.
                var centre = top.Y + top.Height / 2;
                var side = bottom.Y + bottom.Height / 2 - centre;
                // Both lines must be roughly side long (90–113%) and start within 7% of side of
                // each other, so the pair outlines a near-square.
                if (side < 170 || top.Width < .9 * side || bottom.Width < .9 * side ||
                    top.Width > 1.13 * side || bottom.Width > 1.13 * side ||
                    Math.Abs(top.X - bottom.X) > .07 * side) continue;
                var centreX = (top.X + bottom.X) / 2;
                // The grid lies to the right of the panel at up to about 1.84 panel widths, so
                // panels too close to the right edge are dropped.
                if (centreX + 1.84 * side >= gray.Width) continue;
                var left = FindVerticalEdge(vertical, centreX, centre, side);
                var right = FindVerticalEdge(vertical, centreX + side, centre, side);
                // Each side must have vertical edge pixels on at least 62% of its rows, and the
                // measured width must stay within 6.5% of side.
                if (left.Score < .62 || right.Score < .62 || Math.Abs(right.Edge - left.Edge - side) > .065 * side)
                    continue;
                var panel = new Rect(left.Edge, centre, right.Edge - left.Edge, side);
                candidates.Add((panel, left.Score + right.Score));
            }

        // Candidates are taken strongest first. One whose X, Y and height all lie near an accepted
        // panel counts as a duplicate, and at most 8 are kept.
        var accepted = new List<Rect>();
        foreach (var candidate in candidates.OrderByDescending(candidate => candidate.Score))
        {
            var panel = candidate.Panel;
            if (!accepted.Any(prior => Math.Abs(panel.X - prior.X) < 7 &&
                                       Math.Abs(panel.Y - prior.Y) < 7 &&
                                       Math.Abs(panel.Height - prior.Height) < 12))
            {
                accepted.Add(panel);
                if (accepted.Count == 8) break;
            }
        }
        return accepted;
    }

    /// <summary>
    /// Scans columns within a small window around center. For each, it takes the fraction of rows
    /// between y+6 and y+side−6 that hold a vertical edge, minus 0.002 per pixel of distance from
    /// center. The best column and its score are returned.
    /// </summary>
    private static (int Edge, double Score) FindVerticalEdge(Mat sum, int center, int y, int side)
    {
        var best = (Edge: center, Score: 0d);
        // Side 200 gives max(6, 7) = 7, so columns center−7 through center+7 are checked.
        var search = Math.Max(6, (int)(side * .038));
        var top = y + 6;
        var bottom = y + side - 6;
        for (var x = Math.Max(0, center - search); x < Math.Min(sum.Width - 1, center + search + 1); x++)
        {
            // The integral is one row and column larger than the image. This four-corner
            // difference counts the ones in column x for rows top through bottom−1, and dividing
            // by the row count gives a value from 0 to 1.
            var score = (double)(sum.At<int>(bottom, x + 1) - sum.At<int>(top, x + 1) -
                                 sum.At<int>(bottom, x) + sum.At<int>(top, x)) / (bottom - top) -
                        Math.Abs(x - center) * .002;
            // Only a strictly higher score replaces the best, so ties keep the leftmost column. If
            // nothing scores above 0, center is returned with score 0, which fails the caller's
            // 0.62 check.
            if (score > best.Score) best = (x, score);
        }
        return best;
    }

    private static FingerprintMark[]? Solve(Mat gray, Rect panel, Layout layout)
    {
        var side = panel.Height;
        var markers = layout.Markers
            .Select((point, i) => FindMarker(gray, panel, point, i + 1, layout.MarkerSize))
            .OfType<FingerprintMark>()
            .ToArray();
        // Markers are numbered 1–8 by layout index. The found ones must form one gap-free run
        // ending at 4, 6 or 8, and top is the first visible number.
        if (markers.Length == 0) return null;
        var top = markers[0].Number;
        var bottom = markers[^1].Number;
        if (bottom is not (4 or 6 or 8) || markers.Length != bottom - top + 1) return null;

        var tiles = new List<(Rect Rect, bool Check)>();
        var cell = (int)Math.Round(side * layout.CellSize);
        // Tile i sits in column i % 3 and row i / 3. Tiles with index above bottom must be blank
        // (deviation ≤ 11), so bottom 6 keeps tiles 0–6, and bottom 4 keeps tiles 0–4.
        for (var i = 0; i < 9; i++)
        {
            var tile = new Rect((int)Math.Round(panel.X + panel.Width * (layout.CellX + i % 3 * layout.StepX)),
                (int)Math.Round(panel.Y + side * (layout.CellY + i / 3 * layout.StepY)), cell, cell);
            if (!Contains(gray, tile)) return null;
            var inner = Inset(tile, Math.Max(2, cell / 20));
            using var innerImage = new Mat(gray, inner);
            Cv2.MeanStdDev(innerImage, out _, out var innerDeviation);
            if (i > bottom)
            {
                if (innerDeviation.Val0 > 11) return null;
                continue;
            }
            tiles.Add((tile, HasCheck(innerImage)));
        }
        // Exactly top−1 kept tiles must carry a check. That leaves bottom+2−top unchecked tiles,
        // one more than there are markers.
        if (tiles.Count(tile => tile.Check) != top - 1) return null;
        var uncheckedTiles = tiles.Where(tile => !tile.Check).Select(tile => tile.Rect).ToArray();
        using var panelImage = new Mat(gray, panel);
        using var features = RidgeFeatures(panelImage);
        // The table has a row per marker and a column per unchecked tile, and each cell holds the
        // best correlation over all scales.
        var scores = new double[markers.Length, uncheckedTiles.Length];
        for (var tile = 0; tile < uncheckedTiles.Length; tile++)
        {
            using var tileImage = new Mat(gray, Inset(uncheckedTiles[tile], 2));
            CompareTile(features, panel, markers, tileImage, scores, tile);
        }
        return Resolve(markers, uncheckedTiles, scores);
    }

    private static FingerprintMark? FindMarker(Mat gray, Rect panel, (double X, double Y) position, int number,
        double markerSize)
    {
        var side = panel.Height;
        var centreX = panel.X + position.X * panel.Width;
        var centreY = panel.Y + position.Y * side;
        var radius = (int)(side * .062);
        // The probe is a square of 12.4% of side centred on the layout point. Bright pixels above
        // 157 form the ring candidates, and the tallest are tried first.
        var region = new Rect((int)centreX - radius, (int)centreY - radius, 2 * radius, 2 * radius);
        using var probe = new Mat(gray, region);
        using var ringMask = new Mat();
        Cv2.Threshold(probe, ringMask, 157, byte.MaxValue, ThresholdTypes.Binary);
        Cv2.FindContours(ringMask, out var rings, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var expected = markerSize * side;
        foreach (var ring in rings.Select(Cv2.BoundingRect).OrderByDescending(rect => rect.Height))
        {
            // With side 200 and marker size 0.145, expected is 29, so ring height must fall
            // between about 7.8 and 15.4 pixels.
            if (ring.Height < .27 * expected || ring.Height > .53 * expected || ring.Width < .11 * expected ||
                ring.Width > .40 * expected) continue;
            var ringCentreX = region.X + ring.X + ring.Width / 2.0;
            var ringCentreY = region.Y + ring.Y + ring.Height / 2.0;
            if (Math.Abs(ringCentreX - centreX) > side * .043 ||
                Math.Abs(ringCentreY - centreY) > side * .043) continue;
            // Two bars, each 52% of expected tall, are sampled left and right of the ring. Both
            // must be dark (mean below 146), even (deviation ≤ 12) and close to each other in
            // brightness (means within 18).
            var y = (int)(ringCentreY - .26 * expected);
            var barWidth = Math.Max(2, (int)(expected * .13));
            using var left = new Mat(gray, new Rect((int)(ringCentreX - .39 * expected), y, barWidth,
                (int)(.52 * expected)));
            using var right = new Mat(gray, new Rect((int)(ringCentreX + .26 * expected), y, barWidth,
                (int)(.52 * expected)));
            Cv2.MeanStdDev(left, out var leftMean, out var leftDeviation);
            Cv2.MeanStdDev(right, out var rightMean, out var rightDeviation);
            if (leftDeviation.Val0 > 12 || rightDeviation.Val0 > 12 || Math.Abs(leftMean.Val0 - rightMean.Val0) > 18 ||
                leftMean.Val0 >= 146 || rightMean.Val0 >= 146) continue;
            // Size is the expected marker size from the layout, not the measured ring size.
            return new FingerprintMark(number, ringCentreX, ringCentreY, expected);
        }
        return null;
    }

    private static bool HasCheck(Mat tile)
    {
        using var mask = new Mat();
        Cv2.Threshold(tile, mask, 180, 255, ThresholdTypes.Binary);
        using var keepStroke = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(7, 5));
        // Closing with a 7×5 block joins broken parts of a bright stroke into one contour. A check
        // needs a blob at least 25% wide and 14% tall whose centre lies within 18% of the tile
        // centre.
        Cv2.MorphologyEx(mask, mask, MorphTypes.Close, keepStroke);
        Cv2.FindContours(mask, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        return contours.Any(contour =>
        {
            var bounds = Cv2.BoundingRect(contour);
            return bounds.Width >= tile.Width * .25 && bounds.Height >= tile.Height * .14 &&
                   Math.Abs(bounds.X + bounds.Width / 2.0 - tile.Width / 2.0) < tile.Width * .18 &&
                   Math.Abs(bounds.Y + bounds.Height / 2.0 - tile.Height / 2.0) < tile.Height * .18;
        });
    }

    /// <summary>
    /// Fills one column of scores by matching a resized tile against the panel features around each
    /// marker.
    /// </summary>
    private static void CompareTile(Mat features, Rect panel, FingerprintMark[] markers, Mat tile, double[,] scores,
        int column)
    {
        // Each marker from FindMarker carries the same expected size, so the first one sets the
        // window for all.
        var size = (int)Math.Round(markers[0].Size);
        var edgeBandWidth = Math.Max(2, size / 12);
        var window = size + 2 * edgeBandWidth + 4;
        for (var scale = 0; scale <= 9; scale++)
        {
            // Ten template sizes span 91% to 122.5% of the tile width in 3.5% steps. Sizes too
            // small to surround the excluded window are skipped.
            var templateSize = (int)Math.Round(tile.Width * (.910 + .035 * scale));
            if (templateSize < window + 6) continue;
            using var scaledTile = new Mat();
            Cv2.Resize(tile, scaledTile, new Size(templateSize, templateSize), 0, 0, InterpolationFlags.Linear);
            using var templateFeatures = RidgeFeatures(scaledTile);
            // MatchTemplate ignores mask pixels set to zero. This mask removes a centre square of
            // window size and four corner squares of pad size, so only a band between them is
            // compared.
            using var template = new Mat(templateSize, templateSize, MatType.CV_8UC1, Scalar.All(255));
            Cv2.Rectangle(template, new Rect((templateSize - window) / 2, (templateSize - window) / 2, window, window),
                Scalar.All(0), -1);
            var pad = (templateSize - size) / 2 + 5;
            foreach (var ty in new[] { 0, templateSize - pad })
            foreach (var tx in new[] { 0, templateSize - pad })
                Cv2.Rectangle(template, new Rect(tx, ty, pad, pad), Scalar.All(0), -1);
            for (var i = 0; i < markers.Length; i++)
            {
                var marker = markers[i];
                // The search region is centred on the marker in panel coordinates and is
                // edgeBandWidth larger on each side. This lets the template shift by up to that
                // many pixels in each direction.
                var region = new Rect((int)Math.Round(marker.X) - panel.X - templateSize / 2 - edgeBandWidth,
                    (int)Math.Round(marker.Y) - panel.Y - templateSize / 2 - edgeBandWidth,
                    templateSize + 2 * edgeBandWidth, templateSize + 2 * edgeBandWidth);
                if (!Contains(features, region)) continue;
                using var roi = new Mat(features, region);
                using var result = new Mat();
                Cv2.MatchTemplate(roi, templateFeatures, result, TemplateMatchModes.CCorrNormed, template);
                Cv2.MinMaxLoc(result, out double _, out double value);
                // Non-finite correlations are skipped. The cell keeps the highest value over all
                // scales.
                if (double.IsFinite(value)) scores[i, column] = Math.Max(scores[i, column], value);
            }
        }
    }

    /// <summary>
    /// Returns a new two-channel float Mat that the caller must dispose. It holds a smoothed
    /// structure tensor (gx²−gy², 2gxgy) divided by local gradient energy, which encodes ridge
    /// orientation as a doubled angle so that opposite gradient directions agree.
    /// </summary>
    private static Mat RidgeFeatures(Mat image)
    {
        using var floatImage = new Mat();
        image.ConvertTo(floatImage, MatType.CV_32FC1, 1 / 255.0);
        using var dx = new Mat();
        using var dy = new Mat();
        Cv2.Sobel(floatImage, dx, MatType.CV_32F, 1, 0, ksize: 3);
        Cv2.Sobel(floatImage, dy, MatType.CV_32F, 0, 1, ksize: 3);
        using var xx = dx.Mul(dx).ToMat();
        using var yy = dy.Mul(dy).ToMat();
        using var xy = new Mat();
        using var sum = new Mat();
        using var magnitude = new Mat();
        using var difference = new Mat();
        using var product = new Mat();
        Cv2.Subtract(xx, yy, difference);
        Cv2.Multiply(dx, dy, product, 2);
        Cv2.Add(xx, yy, sum);
        Cv2.GaussianBlur(difference, difference, new Size(), 2);
        Cv2.GaussianBlur(product, product, new Size(), 2);
        Cv2.GaussianBlur(sum, sum, new Size(), 2);
        Cv2.Sqrt(sum, sum);
        // Adding 0.03 keeps the divisor above zero in flat areas, where both channels then tend to
        // zero.
        Cv2.Add(sum, Scalar.All(.03), sum);
        // The xx buffer is overwritten with the normalised difference, and that buffer is what
        // gets merged as the first channel.
        Cv2.Divide(difference, sum, xx);
        Cv2.Divide(product, sum, xy);
        var channels = new Mat();
        Cv2.Merge([xx, xy], channels);
        return channels;
    }

    /// <summary>
    /// Exhaustively assigns each marker a distinct tile and tracks the best and runner-up totals.
    /// Returns null when no full assignment exists or the best beats the runner-up by less than
    /// 0.05.
    /// </summary>
    private static FingerprintMark[]? Resolve(FingerprintMark[] markers, Rect[] tiles, double[,] scores)
    {
        var choice = new int[markers.Length];
        var best = new int[markers.Length];
        var bestScore = double.NegativeInfinity;
        var nextScore = double.NegativeInfinity;
        void Search(int row, int used, double total)
        {
            if (row == markers.Length)
            {
                if (total > bestScore)
                {
                    // A new best pushes the old best down to runner-up. Any other complete total
                    // only raises the runner-up.
                    nextScore = bestScore;
                    bestScore = total;
                    Array.Copy(choice, best, choice.Length);
                }
                else if (total > nextScore) nextScore = total;
                return;
            }
            for (var column = 0; column < tiles.Length; column++)
            {
                var bit = 1 << column;
                // Used tiles are tracked as bits in an int, which is enough for the at most nine
                // tiles. Pairs scoring below 0.48 are pruned, so a marker with no such tile ends
                // its branch.
                if ((used & bit) != 0 || scores[row, column] < 0.48) continue;
                choice[row] = column;
                Search(row + 1, used | bit, total + scores[row, column]);
            }
        }
        Search(0, 0, 0);
        // If only one complete assignment exists, the runner-up stays negative infinity, so the
        // margin is infinite and the result is accepted. Each marker is then moved to the centre
        // of its chosen tile, sized to the tile width.
        return !double.IsFinite(bestScore) || bestScore - nextScore < .05
            ? null
            : markers.Select((marker, row) =>
                {
                    var tile = tiles[best[row]];
                    return marker with { X = tile.X + tile.Width / 2d, Y = tile.Y + tile.Height / 2d, Size = tile.Width };
                })
                .ToArray();
    }

    /// <summary>
    /// Shrinks the rectangle by padding on every side, so width and height drop by twice padding.
    /// </summary>
    private static Rect Inset(Rect rect, int padding) =>
        new(rect.X + padding, rect.Y + padding, rect.Width - 2 * padding, rect.Height - 2 * padding);

    /// <summary>
    /// True only when the rectangle lies wholly within the image bounds.
    /// </summary>
    private static bool Contains(Mat image, Rect rect) =>
        rect.X >= 0 && rect.Y >= 0 && rect.Right <= image.Width && rect.Bottom <= image.Height;

    private sealed record Layout(double CellX, double CellY, double CellSize, double StepX, double StepY,
        double MarkerSize, (double X, double Y)[] Markers);
}
