using BrineVel.App.Minimap;
using Xunit;

public class MinimapFloorVotesTests
{
    [Fact]
    public void ObserveConfirmsASteadyRunAndRestartsOnBreaks()
    {
        var votes = new MinimapFloorVotes(); var zero = DateTimeOffset.UnixEpoch;
        // Each break (a missing reading, a repeated time, another view, a 2.6 s gap) leaves null a
        // reading that would confirm without it.
        (string? Id, int Ms, string? Expected)[] readings = [
            ("a", 0, null), ("a", 300, null), ("a", 700, "a"),
            (null, 800, null), ("a", 900, null), ("a", 1600, "a"),
            ("a", 1600, null), ("a", 1700, null),
            ("b", 2400, null),
            ("b", 5000, null)];
        foreach (var r in readings) Assert.Equal(r.Expected, votes.Observe(r.Id, zero.AddMilliseconds(r.Ms)));
    }
}
