/*
 * Checks that MapCaptureFrames keeps only the newest published frame and returns each pooled pixel
 * array to ArrayPool only when its last holder disposes. Also checks that
 * MapSceneContinuity.Evaluate pauses, resets or tracks from the age, big-map flag and HUD anchor
 * of the last page read.
 */
using System.Buffers;
using BrineVel.App.Minimap;
using BrineVel.Core;
using Xunit;

namespace BrineVel.App.Tests;

public class MapCaptureTests
{
    // The shared pool hands the array returned last on this thread to the next Rent of its size,
    // so Rent tells whether a frame's array went back.
    private static byte[] Rent() => ArrayPool<byte>.Shared.Rent(3000);

    private static CapturedFrame Frame(byte[] pixels) => new(pixels, 1, 1, 4, default, 96, 0, DateTimeOffset.UtcNow);

    [Fact]
    public void FrameSlotKeepsLatestAndBufferReturnsWithLastHolder()
    {
        var slot = new MapCaptureFrames();
        byte[] replaced = Rent(), latest = Rent(), cleared = Rent();
        slot.Publish(Frame(replaced));
        slot.Publish(Frame(latest));
        // Publishing latest released the replaced frame, so its array is back in the pool.
        Assert.Same(replaced, Rent());
        Assert.True(slot.TryTakeLatest(out var taken));
        Assert.False(slot.TryTakeLatest(out _));
        var held = taken!.Retain();
        taken.Dispose();
        // taken is disposed, but held still retains the array, so it is not back yet.
        Assert.NotSame(latest, Rent());
        held.Dispose();
        Assert.Same(latest, Rent());
        slot.Publish(Frame(cleared));
        slot.Clear();
        Assert.Same(cleared, Rent());
    }

    /// <summary>
    /// A missing page, a 1500 ms old page or an open big map pause. A fresh page with no anchor
    /// gives Changed, and a 200 ms page with an anchor tracks.
    /// </summary>
    [Theory]
    [InlineData(null, false, "Operator", "Pause")]
    [InlineData(1500, false, "None", "Pause")]
    [InlineData(0, true, "None", "Pause")]
    [InlineData(0, false, "None", "Changed")]
    [InlineData(200, false, "TeamVoice", "Track")]
    public void EvaluatePausesResetsOrTracks(int? ageMs, bool bigMap, string anchor, string expected)
    {
        var now = DateTimeOffset.UtcNow;
        var page = ageMs is { } age
            ? new MapPage(now.AddMilliseconds(-age), bigMap, Enum.Parse<MinimapHudAnchor>(anchor), null) : null;
        Assert.Equal(Enum.Parse<MapSceneAdmission>(expected), MapSceneContinuity.Evaluate(MapCapturePurpose.Minimap, page, now));
    }
}
