/*
 * Keeps a signed-in user's season task progress in sync with the account, alongside an inert
 * variant that reports nothing loaded and ignores edits. Each edit becomes a write that is saved
 * to a per-user JSON outbox file before it is queued in memory. RefreshAsync loads server
 * progress, then sends queued writes one at a time from the head. ResolveAsync settles a conflict
 * by replacing or dropping the head write. A lock file held for the session's life keeps a second
 * session off the same outbox.
 */
using System.IO;
using System.Text.Json;
using BrineVel.Auth;
using BrineVel.GameOptimization;

namespace BrineVel.App.SeasonChat;

internal sealed class UnavailableSeasonProgressSession : ISeasonProgressSession
{
    public event EventHandler? Changed { add { } remove { } }
    public string Status => "登录后可将任务进度保存到账号。";
    public bool Loaded => false;
    public bool HasConflict => false;
    public bool? Completed(SeasonTask task, int goal) => null;
    public bool Pending(SeasonTask task) => false;
    public bool CanEdit(SeasonTask task, int goal) => false;
    public void Edit(SeasonTask task, int? goal, bool completed) { }
    public Task RefreshAsync() => Task.CompletedTask;
    public Task ResolveAsync(bool keepLocal) => Task.CompletedTask;
    public void Dispose() { }
}

internal sealed class OnlineSeasonProgressSession : ISeasonProgressSession
{
    /// <summary>
    /// Shape of the saved outbox; UserId ties the file to one account and is checked on load.
    /// </summary>
    private sealed record Outbox(string UserId, SeasonProgressWrite[] Operations);

    private readonly ProductAccountSession _account;
    private readonly string _userId, _path;
    private readonly SeasonProgressState _state;
    private readonly CancellationTokenSource _lifetime = new();
    private FileStream? _lease;
    private bool _busy, _disposed, _storageFailed;

    public event EventHandler? Changed;
    public string Status { get; private set; } = "正在读取账号进度…";
    public bool Loaded => _state.Loaded;
    public bool HasConflict => _state.HasConflict;
    /// <summary>
    /// False after Dispose, sign-out or an account switch, which stops edits, refreshes and
    /// notifications.
    /// </summary>
    private bool Current => !_disposed && _account.Snapshot.IsAuthenticated
        && _account.Snapshot.Profile?.UserId == _userId;

    public OnlineSeasonProgressSession(
        ProductAccountSession account,
        string userId,
        string? storageRoot = null)
    {
        _account = account; _userId = userId;
        // Tracks every (task id, goal id) pair in the catalog.
        _state = new(userId, SeasonTaskCatalog.CatalogId, SeasonTaskCatalog.CatalogRevision,
            SeasonTaskCatalog.Tasks.SelectMany(t => t.GoalIds.Select(g => (t.Id, g))));
        // A userId that is not a GUID throws here, outside the try; the file name is its D-format
        // form.
        _path = Path.Combine(
            storageRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrineVel", "season-progress"),
            Guid.Parse(userId).ToString("D") + ".json");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Held with FileShare.None until Dispose, so a second session on the same outbox fails
            // here and lands in the catch.
            _lease = new(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            if (!File.Exists(_path)) return;
            byte[] bytes = File.ReadAllBytes(_path);
            StrictJson.ValidateNoDuplicateProperties(bytes);
            var outbox = JsonSerializer.Deserialize<Outbox>(bytes)
                ?? throw new InvalidDataException();
            // Another user's file, duplicate properties or a missing array count as corrupt; the
            // catch disables edits and refresh and leaves the file untouched.
            if (outbox.UserId != userId || outbox.Operations is null) throw new InvalidDataException();
            foreach (SeasonProgressWrite operation in outbox.Operations) _state.EnqueuePersisted(operation);
        }
        catch
        {
            _storageFailed = true;
            Status = "待同步记录暂不可用，请关闭其他助手窗口后重开任务页；本地记录已保留。";
        }
    }

    public bool? Completed(SeasonTask task, int goal)
        => _state.Completed(task.Id, task.GoalIds[goal]);
    public bool Pending(SeasonTask task) => task.GoalIds.Any(goal => _state.IsPending(task.Id, goal));
    public bool CanEdit(SeasonTask task, int goal)
        => Current && !_storageFailed && _state.CanEdit(task.Id, task.GoalIds[goal]);
    private void Notify() { if (Current) Changed?.Invoke(this, EventArgs.Empty); }
    private void Persist(IEnumerable<SeasonProgressWrite> operations)
    {
        // The whole outbox goes to a side file, is flushed to disk, then replaces the real file,
        // so an interrupted write leaves the old outbox intact.
        string next = _path + ".new";
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new Outbox(_userId, operations.ToArray()));
        using (FileStream stream = new(next, FileMode.Create, FileAccess.Write, FileShare.None))
        { stream.Write(bytes); stream.Flush(true); }
        File.Move(next, _path, overwrite: true);
    }
    public void Edit(SeasonTask task, int? goal, bool completed)
    {
        if (!Current || _storageFailed) return;
        try
        {
            // A null goal covers the whole task: with three goals this yields indexes 0, 1 and 2,
            // all in one write.
            IEnumerable<int> indexes = goal is { } index ? [index] : Enumerable.Range(0, task.Goals.Length);
            SeasonProgressWrite operation = _state.Prepare(
                indexes.Select(i => (task.Id, task.GoalIds[i], completed)));
            // Saved before queuing, so if saving throws the write is never queued and the catch
            // reports it.
            Persist(_state.Pending.Append(operation));
            _state.EnqueuePersisted(operation);
            Status = "待同步 · 已暂存，等待服务器确认"; Notify();
            // Sync starts unawaited; if a refresh is already running this call returns at once.
            _ = RefreshAsync();
        }
        catch { Status = "未能保存本次修改，请重试；原有待同步记录已保留。"; Notify(); }
    }
    private async Task LoadAsync(CancellationToken token)
    {
        SeasonProgressSnapshot snapshot = await _account.GetSeasonProgressAsync(_userId, SeasonTaskCatalog.CatalogId, token);
        if (!Current) return;
        _state.Load(snapshot);
    }
    public async Task RefreshAsync()
    {
        // _busy stops refreshes and conflict resolution from overlapping.
        if (_busy || !Current || _storageFailed) return;
        _busy = true;
        // Linked to the session lifetime, so Dispose also cancels a request in flight.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await LoadAsync(deadline.Token);
            // One write per round trip, in queue order; the loop stops on a conflict.
            while (Current && _state.Pending.Count > 0 && !_state.HasConflict)
            {
                SeasonProgressWrite write = _state.Pending[0];
                SeasonProgressResult result = await _account.WriteSeasonProgressAsync(_userId, write, deadline.Token);
                if (!Current) return;
                bool validResponse = _state.ValidateResult(result);
                // An accepted or invalid reply drops the head write from the saved outbox before it
                // is applied; after an invalid one server progress is reloaded.
                if (!validResponse || result.Accepted) Persist(_state.Pending.Skip(1));
                _state.ApplyResult(result);
                if (!validResponse) await LoadAsync(deadline.Token);
            }
            if (!Current) return;
            Status = _state.HasConflict ? "其他设备已修改进度，请选择要保留的结果。" : "已与账号同步";
        }
        catch (Exception error)
        {
            // Chosen by priority: conflict, then unsent writes, then invalid data, then whether
            // progress was ever loaded.
            if (Current) Status = _state.HasConflict ? "存在进度冲突；刷新失败，请联网后处理。" :
                _state.Pending.Count > 0 ? "待同步 · 连接未确认，本地修改已保留，可稍后重试" :
                error is InvalidDataException ? "任务资料或进度响应不匹配，请更新客户端后重试。" :
                _state.Loaded ? "刷新失败 · 显示上次账号进度" : "账号进度尚未读取，请联网后重试。";
        }
        finally { _busy = false; Notify(); }
    }
    public async Task ResolveAsync(bool keepLocal)
    {
        if (_busy || !Current || !_state.HasConflict || _storageFailed) return;
        _busy = true;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await LoadAsync(deadline.Token);
            if (!Current) return;
            SeasonProgressWrite? choice = keepLocal ? _state.PrepareKeepLocal() : null;
            // Keeping local swaps the head write for the prepared one; otherwise the head is
            // dropped.
            Persist(choice is null ? _state.Pending.Skip(1) : [choice, .. _state.Pending.Skip(1)]);
            _state.ResolvePersisted(choice);
            Status = keepLocal ? "待同步 · 正在提交保留的修改" : "已采用云端进度";
        }
        catch { if (Current) Status = "冲突处理未完成，请联网后重试；原记录已保留。"; }
        finally { _busy = false; Notify(); }
        // Runs after finally because _busy must be cleared first, or RefreshAsync would return at
        // once.
        if (Current && !_state.HasConflict) await RefreshAsync();
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling first stops pending requests before the lock is released; Current is now
        // false, so late replies are ignored.
        _lifetime.Cancel();
        _lease?.Dispose();
        _lifetime.Dispose();
    }
}
