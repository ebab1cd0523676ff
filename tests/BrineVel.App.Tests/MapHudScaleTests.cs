/*
 * Candidates lists height / 1440 first, then width / 2560 when it differs: 1920x1080 gives only
 * 0.75, and 3440x1440 gives 1 then 1.34375.
 */
using Xunit;

namespace BrineVel.App.Tests;

public class MapHudScaleTests
{
    [Theory]
    [InlineData(1920, 1080, 0.75)]
    [InlineData(3440, 1440, 1.0, 1.34375)]
    [InlineData(1600, 1200, 1200 / 1440d, 0.625)]
    public void OffersTheScaleByHeightThenByWidth(int width, int height, params double[] expected)
        => Assert.Equal(expected.Select(s => new MapHudScale(s, s)), MapHudScale.Candidates(width, height));
}
