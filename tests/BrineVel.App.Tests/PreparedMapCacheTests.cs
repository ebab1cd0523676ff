/*
 * Tests that PreparedMapCache makes a take wait for the entry's pending task before it resets and
 * returns the engine. They also check that storing a third engine disposes the oldest, and that a
 * scope change or Clear disposes held engines, but only after their pending task ends.
 */
using Xunit;

namespace BrineVel.App.Tests;

public class PreparedMapCacheTests
{
    private sealed class Engine : IDisposable
    {
        public int Resets;
        /// <summary>
        /// SetResult throws if the task has already completed, so disposing one engine twice would
        /// throw.
        /// </summary>
        public readonly TaskCompletionSource Disposed = new();
        public void Dispose() => Disposed.SetResult();
    }

    /// <summary>
    /// Keys differ only in view, so "a" and "b" name separate entries.
    /// </summary>
    private static MapTracking.PreparedMapKey Key(string view) => new("map.png", 1, default, view, null);

    private static Task Reset(Engine engine) { engine.Resets++; return Task.CompletedTask; }

    [Fact]
    public async Task TakeWaitsForPendingTaskThenResets()
    {
        var cache = new MapTracking.PreparedMapCache<Engine>(2);
        var engine = new Engine();
        var pending = new TaskCompletionSource();
        cache.Store(Key("a"), engine, pending.Task, Reset, true);
        Assert.Null(await cache.TakeAsync(Key("b")));
        var take = cache.TakeAsync(Key("a"));
        Assert.False(take.IsCompleted);
        // A canceled pending task still lets the waiting take finish.
        pending.SetCanceled();
        Assert.Same(engine, await take);
        Assert.Equal(1, engine.Resets);
        Assert.Null(await cache.TakeAsync(Key("a")));
        // A taken engine belongs to the caller, and the cache does not dispose it.
        Assert.False(engine.Disposed.Task.IsCompleted);
    }

    [Fact]
    public void EvictionAndScopeChangeDispose()
    {
        var cache = new MapTracking.PreparedMapCache<Engine>(2);
        var engines = new[] { new Engine(), new Engine(), new Engine() };
        cache.SetScope("x");
        // The third store goes past two entries and disposes the first engine.
        for (int i = 0; i < 3; i++) cache.Store(Key($"{i}"), engines[i], null, Reset, false);
        Assert.Equal(new[] { true, false, false }, engines.Select(e => e.Disposed.Task.IsCompleted));
        cache.SetScope("x");
        Assert.False(engines[2].Disposed.Task.IsCompleted);
        cache.SetScope("y");
        Assert.All(engines, e => Assert.True(e.Disposed.Task.IsCompleted));
    }

    [Fact]
    public async Task DisposesOnlyAfterPendingTaskEnds()
    {
        var cache = new MapTracking.PreparedMapCache<Engine>(2);
        var engine = new Engine();
        var pending = new TaskCompletionSource();
        cache.Store(Key("a"), engine, pending.Task, Reset, false);
        cache.Clear();
        Assert.False(engine.Disposed.Task.IsCompleted);
        pending.SetResult();
        // Disposal may finish after SetResult returns, so the test waits for it with a timeout.
        await engine.Disposed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
