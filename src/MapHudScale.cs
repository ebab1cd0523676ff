namespace BrineVel.App;

/// <summary>
/// The scale of a HUD laid out for a 2560x1440 frame; a 1920x1080 frame gives 0.75.
/// </summary>
internal sealed record MapHudScale(double X, double Y)
{
    /// <summary>
    /// A 16:9 frame offers one scale; a wider or narrower frame offers the scale by height, then
    /// the one by width.
    /// </summary>
    internal static MapHudScale[] Candidates(int width, int height)
    {
        double byHeight = height / 1440d, byWidth = width / 2560d;
        return Math.Abs(byHeight - byWidth) < 1e-6
            ? [new(byHeight, byHeight)]
            : [new(byHeight, byHeight), new(byWidth, byWidth)];
    }
}
