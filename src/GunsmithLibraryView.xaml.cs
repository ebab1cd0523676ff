/*
 * Browses a catalog of weapon modification plans read from a bundled JSON file and a local copy,
 * keeping whichever has the higher revision. Plans are narrowed in stages: the scope tabs
 * (favorites, streamer picks), then the category chip, then the weapon chip, then the mode, budget
 * and search filters in RefreshList. RefreshChips rebuilds both chip rows and always ends by
 * calling RefreshList, and chip clicks change the category and weapon fields before rebuilding.
 * Favorites are plan ids kept in a set and saved as a JSON array, written to disk before the
 * in-memory set changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BrineVel.App;

public partial class GunsmithLibraryView : UserControl
{
    /// <summary>
    /// Sentinel label for the "all" chip, compared against the category field instead of a real
    /// category name.
    /// </summary>
    private const string AllCategories = "全部";
    /// <summary>
    /// Sentinel for the "all" weapon chip, which turns off the weapon filter.
    /// </summary>
    private const string AllWeapons = "全部枪械";
    private readonly string bundledPath;
    private readonly string localPath;
    private readonly string favoritesPath;
    private readonly HashSet<string> favorites = new(StringComparer.Ordinal);
    private GunsmithCatalog? catalog;
    /// <summary>
    /// Starting selection; if this weapon is not in the loaded roster, RefreshChips replaces it
    /// with the first listed weapon or the sentinel.
    /// </summary>
    private string category = "突击步枪";
    private string weapon = "M4A1突击步枪";
    /// <summary>
    /// Set only after InitializeComponent, so Filter_Changed and Plan_Changed do nothing when they
    /// fire during XAML setup, before the catalog and favorites exist.
    /// </summary>
    private bool ready;

    internal GunsmithLibraryView(string localRoot)
    {
        bundledPath = Path.Combine(AppContext.BaseDirectory, "gunsmith-data", "catalog.json");
        localPath = Path.Combine(localRoot, "gunsmith", "catalog.json");
        favoritesPath = Path.Combine(localRoot, "gunsmith", "favorites.json");
        InitializeComponent();
        ready = true;
        // Favorites are read before the catalog so the first RefreshList already shows the right
        // favorite count.
        ReadFavorites();
        LoadCatalog();
    }

    /// <summary>
    /// The bundled file is read first and the local copy replaces it when its revision is equal or
    /// higher. For example, bundled v3 with local v3 uses local, and local v2 keeps bundled. A
    /// failed bundled read leaves catalog null, so a readable local file is then used whatever its
    /// revision.
    /// </summary>
    private void LoadCatalog()
    {
        try
        {
            if (File.Exists(bundledPath)) catalog = GunsmithCatalog.Read(bundledPath).Catalog;
        }
        catch (Exception ex) when (IsDataError(ex))
        {
            StatusText.Text = "内置改枪码库无法读取，请导入新版资料库。";
        }

        try
        {
            if (File.Exists(localPath))
            {
                var local = GunsmithCatalog.Read(localPath).Catalog;
                if (catalog is null || local.Revision >= catalog.Revision) catalog = local;
            }
        }
        catch (Exception ex) when (IsDataError(ex))
        {
            StatusText.Text = catalog is null ? "本地资料库无法读取。" : "本地资料库无法读取，已使用内置版本。";
        }
        // Shown only if no earlier read error already wrote a message.
        if (catalog is null && StatusText.Text.Length == 0) StatusText.Text = "找不到改枪码库，请导入资料库文件。";
        RefreshChips();
    }

    /// <summary>
    /// A file holding JSON null deserializes to null and adds nothing; a read failure leaves the
    /// set empty.
    /// </summary>
    private void ReadFavorites()
    {
        try
        {
            if (File.Exists(favoritesPath))
                favorites.UnionWith(JsonSerializer.Deserialize<string[]>(File.ReadAllBytes(favoritesPath)) ?? []);
        }
        catch (Exception ex) when (IsDataError(ex))
        {
            StatusText.Text = "收藏记录无法读取。";
        }
    }

    /// <summary>
    /// An import is accepted only with a strictly higher revision, or any revision when nothing is
    /// loaded. The exact bytes read are written to the local path before the in-memory catalog is
    /// swapped, so a failed write keeps the current catalog.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "导入国服改枪码资料库",
            Filter = "改枪码资料库 (*.json)|*.json",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Clears any error detail left over from an earlier failed import.
        StatusText.ToolTip = null;
        try
        {
            var (imported, bytes) = GunsmithCatalog.Read(dialog.FileName);
            if (catalog is not null && imported.Revision <= catalog.Revision)
            {
                StatusText.Text = $"请选择高于当前 v{catalog.Revision} 的资料库版本。";
                return;
            }
            GunsmithCatalog.WriteAtomic(localPath, bytes);
            catalog = imported;
            RefreshChips();
            StatusText.Text = $"已更新到资料库 v{imported.Revision}，共 {imported.Plans.Length} 套方案。";
        }
        catch (Exception ex) when (IsDataError(ex))
        {
            StatusText.Text = catalog is null ? "导入失败，请检查资料库文件。" : "导入失败，已保留当前资料库。";
            StatusText.ToolTip = ex is InvalidDataException ? ex.Message : "请检查文件格式与访问权限。";
        }
    }

    /// <summary>
    /// Exception filter: only I/O, permission, JSON and data-format errors are caught; any other
    /// exception propagates.
    /// </summary>
    private static bool IsDataError(Exception e) =>
        e is IOException or UnauthorizedAccessException or JsonException or InvalidDataException;

    /// <summary>
    /// When both tabs are checked, a plan must pass both conditions; with neither checked, every
    /// plan passes.
    /// </summary>
    private IEnumerable<GunsmithPlan> ScopePlans => (catalog?.Plans ?? []).Where(plan =>
        (!FavoritesTab.IsChecked.GetValueOrDefault() || favorites.Contains(plan.Id)) &&
        (!StreamerTab.IsChecked.GetValueOrDefault() || plan.IsStreamerRecommendation));

    private IEnumerable<GunsmithPlan> CategoryPlans => ScopePlans.Where(plan =>
        category == AllCategories || plan.Category == category);

    /// <summary>
    /// Weapons come from the roster rather than from plans, so a weapon with no plans can still get
    /// a chip, which leads to the "missing" message in RefreshList. On the favorites tab, only
    /// weapons with a favorited plan in scope are kept.
    /// </summary>
    private IEnumerable<GunsmithWeapon> CategoryWeapons()
    {
        IEnumerable<GunsmithWeapon> source = catalog?.WeaponRoster ?? [];
        if (FavoritesTab.IsChecked.GetValueOrDefault())
        {
            var favoriteWeapons = ScopePlans.Select(plan => plan.Weapon)
                .ToHashSet(StringComparer.Ordinal);
            source = source.Where(item => favoriteWeapons.Contains(item.Name));
        }
        return source.Where(item => category == AllCategories || item.Category == category);
    }

    private void RefreshChips()
    {
        FillChips(CategoryChips, new[] { AllCategories }.Concat(GunsmithCatalog.Categories),
            category, "GunsmithCategory",
            value =>
            {
                // Choosing a category preselects its first weapon, except for the all-categories
                // chip, which selects all weapons.
                category = value;
                weapon = category == AllCategories
                    ? AllWeapons
                    : CategoryWeapons().FirstOrDefault()?.Name ?? AllWeapons;
                // Rebuilds both rows so the weapon chips match the new category.
                RefreshChips();
            });
        var weaponNames = CategoryWeapons().Select(item => item.Name)
            .Distinct(StringComparer.Ordinal).ToArray();
        // Keeps the current weapon while it is still listed; otherwise falls back to the first
        // listed weapon, or the sentinel when the list is empty.
        if (weapon != AllWeapons && !weaponNames.Contains(weapon, StringComparer.Ordinal))
            weapon = weaponNames.FirstOrDefault() ?? AllWeapons;
        FillChips(WeaponChips, new[] { AllWeapons }.Concat(weaponNames),
            weapon, "GunsmithWeapon", value => { weapon = value; RefreshList(); });
        RefreshList();
    }

    /// <summary>
    /// Shared group names make the radio buttons exclusive, and each click handler receives the
    /// label of its own chip.
    /// </summary>
    private void FillChips(WrapPanel panel, IEnumerable<string> labels, string selected,
        string group, Action<string> onClick)
    {
        panel.Children.Clear();
        var style = (Style)FindResource("FilterChip");
        foreach (string label in labels)
        {
            var chip = new RadioButton { Content = label, GroupName = group, IsChecked = label == selected, Style = style };
            chip.Click += (_, _) => onClick(label);
            panel.Children.Add(chip);
        }
    }

    private void Scope_Click(object sender, RoutedEventArgs e)
    {
        // Switching scope tabs resets both chip filters to "all".
        category = AllCategories; weapon = AllWeapons; RefreshChips();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) { if (ready) RefreshList(); }

    private void RefreshList()
    {
        // An empty trimmed search matches every plan, because Contains with an empty string
        // returns true. The placeholder test uses the untrimmed text, so typed spaces hide it.
        string search = SearchBox.Text.Trim();
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Index 0, or any unknown index, gives null, which means any mode.
        string? mode = ModeFilter.SelectedIndex switch { 1 => "烽火地带", 2 => "全面战场", _ => null };
        string? selected = (PlansList.SelectedItem as GunsmithPlan)?.Id;
        var plans = CategoryPlans.Where(plan =>
            (weapon == AllWeapons || plan.Weapon == weapon) &&
            (mode is null || plan.Mode == mode) &&
            MatchesBudget(plan.Budget, BudgetFilter.SelectedIndex) &&
            (plan.Weapon.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             plan.Title.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             plan.Code.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             plan.Recommendation?.Author.Contains(search, StringComparison.OrdinalIgnoreCase) == true))
            .OrderByDescending(plan => plan.IsStreamerRecommendation)
            .ToArray();
        PlansList.ItemsSource = plans;
        // Reselects the previously selected plan by id if it survived the filters; otherwise
        // selects the first plan.
        PlansList.SelectedItem = plans.FirstOrDefault(plan => plan.Id == selected) ?? plans.FirstOrDefault();
        // True only when the whole catalog, filters ignored, has no plan for the chosen weapon.
        // This tells missing data apart from filters that exclude everything.
        bool missing = weapon != AllWeapons && catalog is not null && catalog.Plans.All(plan => plan.Weapon != weapon);
        ResultCount.Text = plans.Length == 0
            ? missing ? $"{weapon} · 暂无已核对方案" : "没有符合条件的方案"
            : $"{weapon} · {plans.Length} 套方案";
        NoPlanText.Text = missing ? "该枪械的改枪码和属性待补充。" :
            StreamerTab.IsChecked.GetValueOrDefault() && plans.Length == 0 ?
            "当前条件下暂无已收录的主播推荐，可切换模式或查看全部方案。" : "选择方案查看属性";
        CatalogVersion.Text = catalog is null ? "" :
            $"国服 · 资料库 v{catalog.Revision} · {catalog.CatalogDate:yyyy-MM-dd}";
        // Both tab counts are taken over the whole catalog, not the filtered list.
        FavoritesTab.Content = $"我的收藏 {catalog?.Plans.Count(plan => favorites.Contains(plan.Id)) ?? 0}";
        StreamerTab.Content = $"主播推荐 {catalog?.Plans.Count(plan => plan.IsStreamerRecommendation) ?? 0}";
    }

    /// <summary>
    /// A null budget fails every numbered band and only matches filter 0. The boundaries are 150000
    /// → band 1, 150001 → band 2, 300000 → band 2.
    /// </summary>
    private static bool MatchesBudget(int? budget, int filter) => filter switch
    {
        1 => budget is <= 150_000,
        2 => budget is > 150_000 and <= 300_000,
        3 => budget > 300_000,
        _ => true,
    };

    private void Plan_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!ready) return;
        var plan = PlansList.SelectedItem as GunsmithPlan;
        PlanDetail.Visibility = plan is null ? Visibility.Collapsed : Visibility.Visible;
        NoPlanText.Visibility = plan is null ? Visibility.Visible : Visibility.Collapsed;
        PlanDetail.DataContext = plan;
        if (plan is null) { AttributeChart.ItemsSource = null; return; }
        var attributes = plan.Attributes;
        // The comparison set includes the selected plan itself, so Max always has a value.
        var categoryValues = catalog!.Plans
            .Where(entry => entry.Category == plan.Category)
            .Select(entry => entry.Attributes)
            .ToArray();
        // The largest of the four attributes across the category, rounded up to a multiple of 10,
        // with a minimum of 100. For example, a maximum of 123 gives (132/10)*10 = 130.
        int scale = Math.Max(100, ((categoryValues.Max(a => Math.Max(Math.Max(a.Recoil, a.Handling),
            Math.Max(a.Stability, a.HipFire))) + 9) / 10) * 10);
        // Range is rounded up to a multiple of 25 with a minimum of 50; for example, 61 gives
        // (85/25)*25 = 75.
        int rangeScale = Math.Max(50, ((categoryValues.Max(a => a.RangeMeters) + 24) / 25) * 25);
        AttributeChart.ItemsSource = new[]
        {
            new AttributeRow("后坐力控制", attributes.Recoil, scale, ""),
            new AttributeRow("操控速度", attributes.Handling, scale, ""),
            new AttributeRow("据枪稳定性", attributes.Stability, scale, ""),
            new AttributeRow("腰射精度", attributes.HipFire, scale, ""),
            new AttributeRow("射程", attributes.RangeMeters, rangeScale, " m"),
        };
        FavoriteButton.Content = favorites.Contains(plan.Id) ? "★ 已收藏" : "☆ 收藏";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The plan comes from the button's DataContext, which is inherited from PlanDetail.
        if (sender is not Button { DataContext: GunsmithPlan plan }) return;
        try
        {
            Clipboard.SetText(plan.Code);
            StatusText.Text = $"已复制 · {plan.Title}";
        }
        catch (ExternalException)
        {
            StatusText.Text = "剪贴板正忙，请再试一次。";
        }
    }

    private void Favorite_Click(object sender, RoutedEventArgs e)
    {
        if (PlansList.SelectedItem is not GunsmithPlan plan) return;
        // The toggle is done on a copy so the file is written first. The in-memory set changes
        // only after the save succeeds, keeping memory and disk in step.
        var next = new HashSet<string>(favorites, StringComparer.Ordinal);
        if (!next.Remove(plan.Id)) next.Add(plan.Id);
        try
        {
            GunsmithCatalog.WriteAtomic(favoritesPath, JsonSerializer.SerializeToUtf8Bytes(next));
            favorites.Clear(); favorites.UnionWith(next);
            // The favorites tab count, and the weapon chips on that tab, depend on the set.
            RefreshChips();
            FavoriteButton.Content = favorites.Contains(plan.Id) ? "★ 已收藏" : "☆ 收藏";
            StatusText.Text = favorites.Contains(plan.Id) ? "已收藏方案。" : "已取消收藏。";
        }
        catch (Exception ex) when (IsDataError(ex))
        {
            StatusText.Text = "无法保存收藏记录。";
        }
    }

    private void Source_Click(object sender, RoutedEventArgs e)
    {
        if (PlansList.SelectedItem is not GunsmithPlan plan) return;
        // Only absolute http or https links are passed to the shell; any other scheme is refused.
        if (!IsWebUrl(plan.SourceUrl))
        {
            StatusText.Text = "来源链接无效。";
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(plan.SourceUrl) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            StatusText.Text = "无法打开默认浏览器。";
        }
    }

    private void RecommendationSource_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing for plans without a recommendation.
        if (PlansList.SelectedItem is not GunsmithPlan { Recommendation: { } recommendation }) return;
        if (!IsWebUrl(recommendation.SourceUrl))
        {
            StatusText.Text = "来源链接无效。";
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(recommendation.SourceUrl) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            StatusText.Text = "无法打开默认浏览器。";
        }
    }

    /// <summary>
    /// A null or relative string fails TryCreate and returns false.
    /// </summary>
    private static bool IsWebUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// One bar of the attribute chart, where Maximum is the shared scale for that bar. For example,
    /// 45 with unit " m" shows as "45 m".
    /// </summary>
    private sealed record AttributeRow(string Label, int Value, int Maximum, string Unit)
    {
        public string ValueText => $"{Value}{Unit}";
        public string ScaleDescription => $"{Label} · 图示范围 0–{Maximum}{Unit}";
    }
}
