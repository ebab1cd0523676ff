/*
 * Runs OnlineSeasonProgressSession against a stub AccountServer, with each session keeping its
 * outbox in its own folder as the user id plus .json. The tests cover several cases: edits reach
 * the server, conflicts with another device are settled either way, and a second session or a
 * malformed outbox blocks use. An outbox written while offline is sent by the next session on that
 * folder.
 */
using System.IO;
using BrineVel.App.SeasonChat;
using BrineVel.Auth;
using BrineVel.Stubs;
using Xunit;

namespace BrineVel.App.Tests;

public sealed class SeasonProgressSessionTests : IDisposable
{
    /// <summary>
    /// The first catalog task with exactly two goals, so Goals reads all of them.
    /// </summary>
    private static readonly SeasonTask Task2 = SeasonTaskCatalog.Tasks.First(t => t.Goals.Length == 2);
    private readonly AccountServer _server = new(0);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly List<IDisposable> _owned = [];

    private async Task<ProductAccountSession> SignIn(AccountServer server)
    {
        ProductAccountSession account = new(server.BaseAddress);
        _owned.Add(account);
        await account.SignInAsync("amy", "secret", CancellationToken.None);
        return account;
    }

    private OnlineSeasonProgressSession Open(ProductAccountSession account, string folder)
    {
        OnlineSeasonProgressSession session = new(account, account.Snapshot.Profile!.UserId, Path.Combine(_root, folder));
        _owned.Add(session);
        return session;
    }

    // Edit raises Changed once when the write is saved and once when the refresh it starts ends.
    private static async Task EditAsync(OnlineSeasonProgressSession session, int? goal, bool completed)
    {
        int raised = 0;
        // Continuations run asynchronously, so the awaiting test does not resume inside the
        // Changed handler.
        TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler count = (_, _) => { if (++raised == 2) ended.TrySetResult(); };
        session.Changed += count;
        try { session.Edit(Task2, goal, completed); await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)); }
        finally { session.Changed -= count; }
    }

    private static bool?[] Goals(OnlineSeasonProgressSession session) => [session.Completed(Task2, 0), session.Completed(Task2, 1)];

    [Fact]
    public async Task EditReachesServerAndNewSessionReadsItBack()
    {
        ProductAccountSession account = await SignIn(_server);
        OnlineSeasonProgressSession first = Open(account, "a");
        await first.RefreshAsync();
        await EditAsync(first, 0, true);
        // The accepted write leaves the outbox, so no later session sends it again.
        Assert.DoesNotContain("OperationId", File.ReadAllText(Path.Combine(_root, "a", account.Snapshot.Profile!.UserId + ".json")));
        // Folder b has no shared outbox, so [true, false] can only come from the server.
        OnlineSeasonProgressSession second = Open(account, "b");
        await second.RefreshAsync();
        Assert.Equal<bool?>([true, false], Goals(second));
    }

    [Fact]
    public async Task ConflictIsResolvedByTakingCloudOrKeepingLocal()
    {
        ProductAccountSession account = await SignIn(_server);
        OnlineSeasonProgressSession local = Open(account, "a"), other = Open(account, "b");
        await local.RefreshAsync();
        await other.RefreshAsync();
        // The other device ticks goal 1 while this one, not knowing, clears the task.
        await EditAsync(other, 1, true);
        await EditAsync(local, null, false);
        Assert.True(local.HasConflict);
        // Passing false takes the cloud: the local clear is dropped and goal 1 stays ticked from
        // the other device.
        await local.ResolveAsync(false);
        Assert.Equal<bool?>([false, true], Goals(local));
        // The other device unticks goal 1 while this one ticks the whole task.
        await EditAsync(other, 1, false);
        await EditAsync(local, null, true);
        Assert.True(local.HasConflict);
        // Passing true keeps the local whole-task tick, which the other device then reads as both
        // goals ticked.
        await local.ResolveAsync(true);
        await other.RefreshAsync();
        Assert.False(local.HasConflict || local.Pending(Task2));
        Assert.Equal<bool?>([true, true], Goals(other));
    }

    [Fact]
    public async Task SecondSessionOnSameFolderIsReadOnly()
    {
        ProductAccountSession account = await SignIn(_server);
        OnlineSeasonProgressSession first = Open(account, "a"), second = Open(account, "a");
        await first.RefreshAsync();
        await second.RefreshAsync();
        Assert.True(first.CanEdit(Task2, 0));
        // Only the first session on a folder may edit; the second gets a status with the same
        // prefix as the malformed-outbox test.
        Assert.False(second.CanEdit(Task2, 0));
        Assert.StartsWith("待同步记录暂不可用", second.Status);
    }

    [Fact]
    public async Task OutboxWithRepeatedPropertyIsNotUsed()
    {
        ProductAccountSession account = await SignIn(_server);
        string folder = Directory.CreateDirectory(Path.Combine(_root, "a")).FullName;
        // With $$, only double braces interpolate, so single braces stay literal JSON; the one
        // change repeats its Seen property.
        File.WriteAllText(Path.Combine(folder, account.Snapshot.Profile!.UserId + ".json"), $$"""
            {"UserId":"{{account.Snapshot.Profile.UserId}}","Operations":[{"OperationId":"o","CatalogId":"{{SeasonTaskCatalog.CatalogId}}",
            "CatalogRevision":{{SeasonTaskCatalog.CatalogRevision}},"Changes":[{"TaskId":"{{Task2.Id}}","GoalId":"{{Task2.GoalIds[0]}}",
            "Completed":true,"Seen":false,"Seen":false}]}]}
            """);
        OnlineSeasonProgressSession session = Open(account, "a");
        // The repeated property makes the session reject the outbox instead of reading its change
        // as pending.
        Assert.False(session.Pending(Task2));
        Assert.StartsWith("待同步记录暂不可用", session.Status);
    }

    [Fact]
    public async Task OutboxOfUnreachableSessionIsSentByNextOne()
    {
        AccountServer gone = new(0);
        ProductAccountSession offline = await SignIn(gone);
        // The account was signed in, but its server is now gone, so the refresh that the edit
        // starts cannot reach it.
        gone.Dispose();
        OnlineSeasonProgressSession first = Open(offline, "a");
        await EditAsync(first, 0, true);
        Assert.StartsWith("待同步 · 连接未确认", first.Status);
        // The first session is disposed before the next opens folder a, since a second live
        // session on one folder cannot edit, as the read-only test shows.
        first.Dispose();
        OnlineSeasonProgressSession next = Open(await SignIn(_server), "a");
        await next.RefreshAsync();
        // After the refresh, the stored write is no longer pending and the server returns goal 0
        // ticked.
        Assert.False(next.Pending(Task2));
        Assert.Equal<bool?>([true, false], Goals(next));
    }

    public void Dispose()
    {
        // Sessions were added after the accounts they use, so reversing the list disposes each
        // session before its account.
        foreach (IDisposable owned in Enumerable.Reverse(_owned)) owned.Dispose();
        _server.Dispose();
        Directory.Delete(_root, true);
    }
}
