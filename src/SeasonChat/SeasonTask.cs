namespace BrineVel.App.SeasonChat;

/// <summary>
/// A season task; GoalIds[i] names the goal whose text is Goals[i].
/// </summary>
internal sealed record SeasonTask(string Id, string Title, string[] GoalIds, string[] Goals);

/// <summary>
/// The tasks this client shows. Progress is kept per CatalogId and CatalogRevision, so a new
/// revision starts from no completed goals.
/// </summary>
internal static class SeasonTaskCatalog
{
    internal const string CatalogId = "season-tasks";
    internal const int CatalogRevision = 1;
    internal static SeasonTask[] Tasks { get; } =
    [
        new("daily-raid", "日常行动", ["extract", "loot"], ["成功撤离 1 次", "搜索 5 个物资箱"]),
        new("puzzles", "破解挑战", ["morse", "fingerprint", "both"], ["破解摩斯密码", "破解指纹谜题", "同一局内完成两种破解"]),
        new("gunsmith", "改枪练习", ["save-plan"], ["保存 1 套改枪方案"]),
    ];
}
