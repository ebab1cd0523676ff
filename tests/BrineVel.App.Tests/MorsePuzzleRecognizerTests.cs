using BrineVel.App.Morse;
using OpenCvSharp;
using Xunit;

namespace BrineVel.App.Tests;

[Trait("Needs", "OpenCvSharpExtern")]
public class MorsePuzzleRecognizerTests
{
    // Drawn at 2560 px wide, as a 1440p capture: read at half size and mapped back.
    const double P = 32, X = 80, Y = 60;

    // The five symbols of `digit` one pitch apart: a dot is .3p square, a dash .75p by .3p.
    static void Group(Mat image, double x, double y, double p, int digit)
    {
        int n = digit == 0 ? 10 : digit;
        for (int i = 0; i < 5; i++)
        {
            double w = (n <= 5 ? i < n : i >= n - 5) ? .3 * p : .75 * p, h = .3 * p;
            Cv2.Rectangle(image, new Rect((int)(x + i * p - w / 2), (int)(y - h / 2), (int)w, (int)h), Scalar.All(220), -1);
        }
    }

    [Fact]
    public void ReadsTheAnswerRowOnlyAboveItsClueTable()
    {
        using var image = new Mat(520, 2560, MatType.CV_8UC3, Scalar.All(30));
        int[] digits = [0, 7, 2];
        for (int g = 0; g < 3; g++) Group(image, X + 7.15 * g * P, Y, P, digits[g]);
        Assert.Null(MorsePuzzleRecognizer.Recognize(image));

        for (int i = 0; i < 5; i++)
        {
            double y = Y + (4.3 + 1.93 * i) * P;
            Group(image, X + .15 * P, y, 1.25 * P, 2 * i + 1);
            Group(image, X + 11.13 * P, y, 1.25 * P, (2 * i + 2) % 10);
        }
        var answer = MorsePuzzleRecognizer.Recognize(image);
        Assert.Equal("072", answer?.Digits);
        Assert.Equal(X + 9.15 * P, answer!.Value.X, tolerance: P / 4);
        Assert.Equal(Y + 1.25 * P, answer.Value.Y, tolerance: P / 4);
    }
}
