using System.IO;
using System.Text.Json;

namespace BrineVel.App;

/// <summary>
/// The map data folder's catalog.json: every view (a map's floor in one mode) with its placed
/// points. Image paths are relative to the folder.
/// </summary>
internal sealed record MapCatalog(MapCatalogView[] Views)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    internal static MapCatalog Load(string directory)
        => JsonSerializer.Deserialize<MapCatalog>(File.ReadAllBytes(Path.Combine(directory, "catalog.json")), Options)
            ?? throw new InvalidDataException("地图资料为空。");

    internal static string ResolveImagePath(string directory, string image)
        => Path.GetFullPath(Path.Combine(directory, image));

    /// <summary>
    /// Returns the full path of the view's image, or says in Chinese that it is missing.
    /// </summary>
    internal static string LoadImage(string directory, MapCatalogView view)
    {
        if (view.Image is null) throw new InvalidDataException($"{view.MapName} {view.Floor} 没有底图。");
        var path = ResolveImagePath(directory, view.Image);
        return File.Exists(path) ? path : throw new FileNotFoundException($"找不到地图图像：{view.Image}", path);
    }
}

internal sealed record MapCatalogView(string Id, string MapId, string MapName, string Mode, string Floor,
    string? Image, int Width, int Height, string Place, string Line, string[] Parameters, MapCatalogPoint[] Points);

/// <summary>
/// A point in the view's image pixels; X and Y are null while its place is unknown.
/// </summary>
internal sealed record MapCatalogPoint(double? X, double? Y, string Category, string CoordinateStatus)
{
    internal bool IsPlaced => X is not null && Y is not null;
}

internal enum MapBuildingHint
{
    Unspecified,
    Reactor,
    Science,
    Surface
}
