/*
 * Defines a disposable contract for tracking season task progress: callers query completion per
 * task and goal, edit entries, refresh, and settle conflicts via keepLocal.
 */
using System;
using System.Threading.Tasks;

namespace BrineVel.App.SeasonChat;

internal interface ISeasonProgressSession : IDisposable
{
    event EventHandler? Changed;
    string Status { get; }
    bool HasConflict { get; }
    bool Loaded { get; }
    bool? Completed(SeasonTask task, int goal);
    bool Pending(SeasonTask task);
    bool CanEdit(SeasonTask task, int goal);
    void Edit(SeasonTask task, int? goal, bool completed);
    Task RefreshAsync();
    Task ResolveAsync(bool keepLocal);
}
