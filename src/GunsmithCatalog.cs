using System.IO;
using System.Text.Json;

namespace BrineVel.App;

/// <summary>
/// The gunsmith catalog.json: its revision and date, the weapon roster and the build plans. A
/// higher revision replaces a lower one.
/// </summary>
internal sealed record GunsmithCatalog(int Revision, DateOnly CatalogDate, GunsmithWeapon[] WeaponRoster,
    GunsmithPlan[] Plans)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The weapon classes in display order.
    /// </summary>
    internal static readonly string[] Categories = ["突击步枪", "冲锋枪", "霰弹枪", "轻机枪", "射手步枪", "狙击步枪", "手枪"];

    /// <summary>
    /// Returns the catalog with the bytes read. A field the view reads that is missing, or a plan id
    /// used twice, is refused with a message in Chinese.
    /// </summary>
    internal static (GunsmithCatalog Catalog, byte[] Bytes) Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var catalog = JsonSerializer.Deserialize<GunsmithCatalog>(bytes, Options)
            ?? throw new InvalidDataException("资料库为空。");
        Require("资料库", (catalog.Revision > 0, "revision"), (catalog.CatalogDate != default, "catalogDate"),
            (catalog.WeaponRoster is not null, "weaponRoster"), (catalog.Plans is not null, "plans"));
        foreach (var weapon in catalog.WeaponRoster!)
            Require("枪械", (weapon?.Name is not null, "name"), (weapon?.Category is not null, "category"));
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var plan in catalog.Plans!)
        {
            Require($"方案 {plan?.Id}", (plan?.Id is not null, "id"), (plan?.Title is not null, "title"),
                (plan?.Weapon is not null, "weapon"), (plan?.Category is not null, "category"),
                (plan?.Mode is not null, "mode"), (plan?.Code is not null, "code"),
                (plan?.SourceUrl is not null, "sourceUrl"), (plan?.Attributes is not null, "attributes"),
                (plan?.Recommendation is null or { Author: not null, SourceUrl: not null },
                    "recommendation.author 或 recommendation.sourceUrl"));
            if (!ids.Add(plan!.Id)) throw new InvalidDataException($"资料库中方案编号重复：{plan.Id}。");
        }
        return (catalog, bytes);
    }

    private static void Require(string owner, params (bool Present, string Field)[] fields)
    {
        foreach (var (present, field) in fields)
            if (!present) throw new InvalidDataException($"{owner} 缺少 {field}。");
    }

    /// <summary>
    /// Writes a side file beside the target and moves it over the target, creating the folder.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var side = path + ".tmp";
        File.WriteAllBytes(side, bytes);
        File.Move(side, path, overwrite: true);
    }
}

internal sealed record GunsmithWeapon(string Name, string Category);

/// <summary>
/// Mode is 烽火地带 or 全面战场. Budget and Recommendation may be absent.
/// </summary>
internal sealed record GunsmithPlan(string Id, string Title, string Weapon, string Category, string Mode,
    int? Budget, string Code, string SourceUrl, bool IsStreamerRecommendation,
    GunsmithRecommendation? Recommendation, GunsmithAttributes Attributes);

internal sealed record GunsmithRecommendation(string Author, string SourceUrl);

internal sealed record GunsmithAttributes(int Recoil, int Handling, int Stability, int HipFire, int RangeMeters);
