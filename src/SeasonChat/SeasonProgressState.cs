using System.IO;

namespace BrineVel.App.SeasonChat;

/// <summary>
/// One goal set to Completed by a client that saw Seen: {Seen false, Completed true} ticks a goal.
/// </summary>
internal sealed record SeasonProgressChange(string TaskId, string GoalId, bool Completed, bool Seen);

/// <summary>
/// One edit, applied whole or not at all: the server applies it while every Seen value still
/// stands (or already equals Completed). A repeated OperationId gets the first answer again.
/// </summary>
internal sealed record SeasonProgressWrite(string OperationId, string CatalogId, int CatalogRevision,
    SeasonProgressChange[] Changes);

internal sealed record SeasonProgressGoal(string TaskId, string GoalId);

/// <summary>
/// One user's progress for one catalog revision; the server adds 1 to Revision per applied write.
/// </summary>
internal sealed record SeasonProgressSnapshot(string UserId, string CatalogId, int CatalogRevision, int Revision,
    SeasonProgressGoal[] Completed);

/// <summary>
/// The answer to one write: accepted with the new snapshot, or not with the server's current one.
/// </summary>
internal sealed record SeasonProgressResult(string OperationId, bool Accepted, SeasonProgressSnapshot Snapshot);

/// <summary>
/// The loaded snapshot and the writes not yet answered, oldest first. A goal shows the last
/// pending write that touches it, else the snapshot: pending [g true, g false] shows false.
/// </summary>
internal sealed class SeasonProgressState(string userId, string catalogId, int catalogRevision,
    IEnumerable<(string TaskId, string GoalId)> goals)
{
    private readonly HashSet<(string, string)> _goals = [.. goals];
    private readonly List<SeasonProgressWrite> _pending = [];
    private SeasonProgressSnapshot? _snapshot;

    internal IReadOnlyList<SeasonProgressWrite> Pending => _pending;
    internal bool Loaded => _snapshot is not null;
    internal bool HasConflict { get; private set; }

    internal bool? Completed(string taskId, string goalId)
        => _pending.SelectMany(w => w.Changes).LastOrDefault(c => c.TaskId == taskId && c.GoalId == goalId)?.Completed
            ?? _snapshot?.Completed.Contains(new(taskId, goalId));
    internal bool IsPending(string taskId, string goalId)
        => _pending.Any(w => w.Changes.Any(c => c.TaskId == taskId && c.GoalId == goalId));
    internal bool CanEdit(string taskId, string goalId) => Loaded && !HasConflict && _goals.Contains((taskId, goalId));
    internal void EnqueuePersisted(SeasonProgressWrite write) => _pending.Add(write);

    /// <summary>
    /// A new write whose Seen values are what Completed says now, false where nothing is known.
    /// </summary>
    internal SeasonProgressWrite Prepare(IEnumerable<(string TaskId, string GoalId, bool Completed)> changes)
        => new(Guid.NewGuid().ToString("D"), catalogId, catalogRevision, [.. changes.Select(c =>
            new SeasonProgressChange(c.TaskId, c.GoalId, c.Completed, Completed(c.TaskId, c.GoalId) ?? false))]);

    private bool Matches(SeasonProgressSnapshot? snapshot) => snapshot is not null && snapshot.UserId == userId
        && snapshot.CatalogId == catalogId && snapshot.CatalogRevision == catalogRevision;

    internal void Load(SeasonProgressSnapshot snapshot)
        => _snapshot = Matches(snapshot) ? snapshot : throw new InvalidDataException("账号进度与当前任务资料不符。");

    internal bool ValidateResult(SeasonProgressResult result)
        => result.OperationId == _pending[0].OperationId && Matches(result.Snapshot);

    /// <summary>
    /// Accepted: takes the snapshot and drops the head write. Conflict: takes the snapshot and
    /// keeps the head for ResolvePersisted. Invalid: drops the head.
    /// </summary>
    internal void ApplyResult(SeasonProgressResult result)
    {
        bool valid = ValidateResult(result);
        if (valid) _snapshot = result.Snapshot;
        if (valid && !result.Accepted) HasConflict = true;
        else _pending.RemoveAt(0);
    }

    /// <summary>
    /// During a conflict, a new write of the head's changes seen against the latest snapshot, so
    /// the server applies it; otherwise null.
    /// </summary>
    internal SeasonProgressWrite? PrepareKeepLocal() => HasConflict
        ? new(Guid.NewGuid().ToString("D"), catalogId, catalogRevision, [.. _pending[0].Changes.Select(c =>
            c with { Seen = _snapshot!.Completed.Contains(new(c.TaskId, c.GoalId)) })])
        : null;

    /// <summary>
    /// Puts the write (or nothing) in the conflicting head's place and clears the conflict.
    /// </summary>
    internal void ResolvePersisted(SeasonProgressWrite? write)
    {
        _pending.RemoveAt(0);
        if (write is not null) _pending.Insert(0, write);
        HasConflict = false;
    }
}
