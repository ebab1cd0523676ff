using OpenCvSharp;

namespace BrineVel.App.Minimap;

internal sealed class MinimapTracker
{
    /// <summary>
    /// A single-channel copy of a gray, BGR or BGRA image; the caller disposes it.
    /// </summary>
    internal static Mat Gray(Mat image)
    {
        var gray = new Mat();
        if (image.Channels() == 1) image.CopyTo(gray);
        else Cv2.CvtColor(image, gray, image.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        return gray;
    }
}
