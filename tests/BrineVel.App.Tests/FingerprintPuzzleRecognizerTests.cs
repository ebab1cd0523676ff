using BrineVel.App.Hacker;
using OpenCvSharp;
using Xunit;

namespace BrineVel.App.Tests;

[Trait("Needs", "OpenCvSharpExtern")]
public class FingerprintPuzzleRecognizerTests
{
    // The recognizer's first layout, as fractions of the panel side: positions 1-7, tile grid.
    static readonly (double X, double Y)[] Positions =
        [(.302, .247), (.553, .174), (.756, .320), (.376, .461), (.574, .497), (.246, .669), (.500, .860)];
    const int Side = 300, Left = 20, Top = 40, Cell = 65; // Cell = .216 side

    // A six-marker puzzle with marker 1 solved: tile order[k] holds the ridges around position
    // k + 1; the tile of 1 is checked, markers 2-6 are ringed, position 7's ridges are the spare
    // tile, and tiles 7 and 8 stay blank. Doubled to 1400 px wide, it is read at 1280 and mapped back.
    static Mat Draw(int[] order, bool outline, out Rect[] tiles)
    {
        var image = new Mat(380, 700, MatType.CV_8UC1, Scalar.All(20));
        var random = new Random(3);
        var sets = Enumerable.Range(0, 14).Select(_ => (X: random.Next(Side), Y: random.Next(Side),
            A: random.NextDouble() * Math.PI, P: 7 + random.Next(6))).ToArray();
        for (int y = 8; y < Side - 8; y++)
        for (int x = 8; x < Side - 8; x++)
        {
            var s = sets.MinBy(s => (s.X - x) * (s.X - x) + (s.Y - y) * (s.Y - y));
            var phase = 2 * Math.PI * (x * Math.Cos(s.A) + y * Math.Sin(s.A)) / s.P;
            image.Set(Top + y, Left + x, (byte)(100 + 40 * Math.Sin(phase)));
        }
        if (outline) Cv2.Rectangle(image, new Rect(Left, Top, Side, Side), Scalar.All(200));
        tiles = Enumerable.Range(0, 9).Select(i => new Rect((int)Math.Round(Left + Side * (1.136 + i % 3 * .252)),
            (int)Math.Round(Top + Side * (.150 + i / 3 * .252)), Cell, Cell)).ToArray();
        var centres = Positions.Select(p => new Point(Left + p.X * Side, Top + p.Y * Side)).ToArray();
        for (int k = 0; k < 7; k++)
            image[new Rect(centres[k].X - Cell / 2, centres[k].Y - Cell / 2, Cell, Cell)].CopyTo(image[tiles[order[k]]]);
        for (int k = 1; k < 6; k++)
        {
            // Marker size is .145 side (43.5 px): the bars span .26-.39 of it beside the ring.
            Cv2.Circle(image, centres[k], 6, Scalar.All(230), 2);
            Cv2.Rectangle(image, new Rect(centres[k].X - 18, centres[k].Y - 12, 8, 24), Scalar.All(30), -1);
            Cv2.Rectangle(image, new Rect(centres[k].X + 10, centres[k].Y - 12, 8, 24), Scalar.All(30), -1);
        }
        var t = tiles[order[0]];
        Cv2.Polylines(image, [[new(t.X + 20, t.Y + 32), new(t.X + 29, t.Y + 44), new(t.X + 47, t.Y + 21)]],
            false, Scalar.All(255), 3);
        Cv2.Resize(image, image, new Size(), 2, 2);
        return image;
    }

    [Fact]
    public void PutsEachMarkerOnTheTileHoldingItsRidges()
    {
        int[] order = [4, 0, 6, 2, 5, 1, 3];
        using (var image = Draw(order, outline: false, out _)) Assert.Null(FingerprintPuzzleRecognizer.Recognize(image));

        using var puzzle = Draw(order, outline: true, out var tiles);
        var marks = FingerprintPuzzleRecognizer.Recognize(puzzle);
        Assert.NotNull(marks);
        Assert.Equal([2, 3, 4, 5, 6], marks.Select(m => m.Number));
        Assert.All(marks, m => Assert.True(tiles[order[m.Number - 1]].Contains((int)m.X / 2, (int)m.Y / 2)));
    }
}
