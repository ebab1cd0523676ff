/*
 * Hosts the tool's window and connects each tab to its session. These are the gunsmith view, the
 * sign-in that replaces the offline season session with an online one for the user, the minimap
 * with its view list and loot filters, and the puzzle reader. A 300 ms timer runs while the
 * minimap has an active view. It leases a capture of the game window, and a confirmed big-map
 * floor hint that names another view selects that view. View_Changed then restarts the minimap on
 * it. A window hook toggles the markers on the hotkey, and closing the window unregisters the
 * hotkey and disposes the capture lease and the sessions.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using BrineVel.App.Hacker;
using BrineVel.App.Minimap;
using BrineVel.App.Morse;
using BrineVel.App.SeasonChat;
using BrineVel.Auth;
using BrineVel.Core;
using BrineVel.Platform.Windows;

namespace BrineVel.App;

/// <summary>
/// One tab a job: 改枪码, sign-in, 小地图, 赛季任务 and 骇客. The minimap and the season page follow the
/// sign-in; Ctrl+Alt+M hides or shows the minimap markers.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// WmHotkey is the message RegisterHotKey posts; HotkeyId ties OnMessage to this one
    /// registration.
    /// </summary>
    private const int HotkeyId = 1, WmHotkey = 0x0312;
    private static readonly string LocalRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineVel");
    /// <summary>
    /// Both catalog.json and the view images are resolved against this folder beside the
    /// executable.
    /// </summary>
    private static readonly string MapDirectory = Path.Combine(AppContext.BaseDirectory, "map-data");
    /// <summary>
    /// Reads account.json while the window is being built, so a missing or unreadable file throws
    /// out of the constructor.
    /// </summary>
    private readonly ProductAccountSession account = new(ProductAccountSession.ConfiguredBaseAddress());
    /// <summary>
    /// Assigned in the constructor because its gate lambda reads the instance field account, which
    /// a field initializer may not reference.
    /// </summary>
    private readonly MinimapSession minimap;
    private readonly ISeasonChatSession chat = new UnavailableSeasonChatSession();
    private readonly DispatcherTimer pageTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private ISeasonProgressSession season = new UnavailableSeasonProgressSession();
    private MapCatalog? maps;
    /// <summary>
    /// The lease that supplies big-map pages to FollowBigMapFloor; it is null while no game capture
    /// is held.
    /// </summary>
    private MapCaptureLease? page;

    public MainWindow()
    {
        InitializeComponent();
        GunsmithHost.Content = new GunsmithLibraryView(LocalRoot);
        // The lambda reads Snapshot on every call, so a sign-in after this line is seen without
        // any rewiring.
        minimap = new MinimapSession(() => account.Snapshot.IsAuthenticated);
        minimap.StatusChanged += status => MinimapStatus.Text = status;
        // A view picked by the session goes through SelectView, which changes the list selection
        // and so raises View_Changed.
        minimap.AutomaticViewSelected += SelectView;
        try
        {
            // If loading fails, maps stays null, and StartMinimap, AutomaticFloor_Click and
            // FollowBigMapFloor then do nothing.
            maps = MapCatalog.Load(MapDirectory);
            ViewList.ItemsSource = maps.Views;
            // Raises View_Changed, which builds the loot category boxes for the first view.
            ViewList.SelectedIndex = 0;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException)
        {
            MinimapStatus.Text = "地图资料无法读取：" + ex.Message;
        }
        ChatStatus.Text = chat.Status;
        // Disposes the initial offline session and puts a fresh one in its place with Changed
        // subscribed, and draws the task list.
        UseSeason(() => new UnavailableSeasonProgressSession());
        pageTimer.Tick += (_, _) => FollowBigMapFloor();
        // The window handle exists only from SourceInitialized on, so the hook and the hotkey are
        // set up here.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(handle).AddHook(OnMessage);
            // Ctrl+Alt+M, without key repeat.
            RegisterHotKey(handle, HotkeyId, 0x0002 | 0x0001 | 0x4000, 'M');
        };
        // The page lease is released before the minimap is disposed, and account goes last because
        // the online season session was built over it.
        Closed += (_, _) =>
        {
            UnregisterHotKey(new WindowInteropHelper(this).Handle, HotkeyId);
            StopPageCapture();
            minimap.Dispose(); season.Dispose(); chat.Dispose(); account.Dispose();
        };
    }

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);

    /// <summary>
    /// Only our own hotkey is marked handled; every other message passes through with handled
    /// unchanged.
    /// </summary>
    private nint OnMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmHotkey && wParam == HotkeyId) { minimap.Hidden = !minimap.Hidden; handled = true; }
        return 0;
    }

    /// <summary>
    /// A refused sign-in shows the server's message, a network failure or timeout shows a generic
    /// one, and in both cases the season session is left as it was.
    /// </summary>
    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await account.SignInAsync(UserName.Text, Password.Password, CancellationToken.None);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            AccountStatus.Text = ex is InvalidOperationException ? ex.Message : "无法连接账号服务，请稍后重试。";
            return;
        }
        // Not null here, because a SignInAsync that returns without throwing always sets a
        // profile.
        var profile = account.Snapshot.Profile!;
        AccountStatus.Text = "已登录：" + profile.UserName;
        UseSeason(() => new OnlineSeasonProgressSession(account, profile.UserId));
        // Loads the cloud progress at once instead of waiting for a refresh click.
        await season.RefreshAsync();
    }

    private MapCatalogView? SelectedView => ViewList.SelectedItem as MapCatalogView;

    private async void MinimapStart_Click(object sender, RoutedEventArgs e) => await StartMinimap();

    private void MinimapStop_Click(object sender, RoutedEventArgs e)
    {
        minimap.Stop();
        // Dropping the lease lets MapGameCapture stop the game capture when this was its last
        // holder.
        StopPageCapture();
    }

    private void StopPageCapture()
    {
        // Can run more than once; page is set to null after Dispose, so a second call only stops a
        // timer that is already stopped.
        pageTimer.Stop(); page?.Dispose(); page = null;
    }

    private async Task StartMinimap()
    {
        if (maps is null || SelectedView is not { } view) return;
        minimap.ConfigureAutomaticFloor(MapDirectory, maps, view, AutomaticFloor.IsChecked == true);
        // Started before the await; FollowBigMapFloor stops it itself once the session has no
        // active view.
        pageTimer.Start();
        await minimap.StartAsync(MapDirectory, view, CheckedPoints(view));
    }

    /// <summary>
    /// The chosen view's points whose category is checked in 共用物资筛选.
    /// </summary>
    private MapCatalogPoint[] CheckedPoints(MapCatalogView view)
    {
        // Each box's Content is the category string set in View_Changed, and the match is exact
        // and case-sensitive.
        var categories = LootCategories.Children.OfType<CheckBox>()
            .Where(box => box.IsChecked == true).Select(box => (string)box.Content).ToHashSet();
        // Unplaced points pass too; this filter looks only at the category.
        return view.Points.Where(point => categories.Contains(point.Category)).ToArray();
    }

    private async void View_Changed(object sender, SelectionChangedEventArgs e)
    {
        // One box a loot category of the chosen view, checked unless unchecked on the last view; a
        // change while running updates the points.
        var cleared = LootCategories.Children.OfType<CheckBox>()
            .Where(box => box.IsChecked != true).Select(box => (string)box.Content).ToHashSet();
        // Example: A is checked and B unchecked on the old view; the new view has B and C, so B
        // comes back unchecked and C starts checked.
        LootCategories.Children.Clear();
        // With no selected view there are no boxes; Distinct keeps the order in which categories
        // first appear among the points.
        foreach (var category in SelectedView?.Points.Select(point => point.Category).Distinct() ?? [])
        {
            var box = new CheckBox { Content = category, IsChecked = !cleared.Contains(category), Margin = new Thickness(0, 2, 12, 2) };
            box.Click += (_, _) =>
            {
                // Reads SelectedView at click time, and pushes points only while a session is
                // running.
                if (minimap.ActiveViewId is not null && SelectedView is { } chosen) minimap.UpdatePoints(CheckedPoints(chosen));
            };
            LootCategories.Children.Add(box);
        }
        // A running session follows the chosen view.
        if (minimap.ActiveViewId is { } active && SelectedView is { } view && view.Id != active) await StartMinimap();
    }

    /// <summary>
    /// Applies the checkbox to the running session at once, without a restart.
    /// </summary>
    private void AutomaticFloor_Click(object sender, RoutedEventArgs e)
    {
        if (maps is not null && SelectedView is { } view)
            minimap.ConfigureAutomaticFloor(MapDirectory, maps, view, AutomaticFloor.IsChecked == true);
    }

    /// <summary>
    /// minimap is assigned only after InitializeComponent, so an event raised while the XAML loads
    /// finds it null.
    /// </summary>
    private void Opacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        => minimap?.ConfigureOpacity(e.NewValue);

    /// <summary>
    /// An id with no match keeps the current selection; a match raises View_Changed, which restarts
    /// a running session on that view.
    /// </summary>
    private void SelectView(string viewId)
        => ViewList.SelectedItem = maps?.Views.FirstOrDefault(view => view.Id == viewId) ?? ViewList.SelectedItem;

    /// <summary>
    /// While the minimap runs, a confirmed floor hint of the big map selects that floor's view.
    /// </summary>
    private void FollowBigMapFloor()
    {
        // The page is captured only while the session has an active view.
        if (minimap.ActiveViewId is null) { StopPageCapture(); return; }
        // A closed game window drops the lease, so a later tick can look for the window again.
        if (page is { Statistics.TargetClosed: true }) { page.Dispose(); page = null; }
        try
        {
            if (page is null && WindowTargetCatalog.FindDeltaForceGameWindow() is { } game)
                page = MapGameCapture.Acquire(game.Handle, MapCapturePurpose.Minimap);
        }
        catch (Exception ex) { MinimapStatus.Text = "无法截取游戏画面：" + ex.Message; return; }
        // An unconfirmed hint, no page yet, or a view the detector does not support leaves the
        // selection alone.
        if (maps is null || SelectedView is not { } view || page?.Page?.FloorHint is not { Confirmed: true } hint
            || !MapFloorHintDetector.Supports(maps, view)) return;
        if (MapFloorHintDetector.Resolve(hint, maps, view) is { } id && id != view.Id) SelectView(id);
    }

    /// <summary>
    /// The old session is disposed first, so it releases the outbox lock before the new one takes it.
    /// </summary>
    private void UseSeason(Func<ISeasonProgressSession> create)
    {
        season.Dispose();
        season = create();
        // Goes through the Dispatcher, so ShowSeason touches the controls on the window's thread
        // whichever thread raises Changed.
        season.Changed += (_, _) => Dispatcher.InvokeAsync(ShowSeason);
        ShowSeason();
    }

    private void ShowSeason()
    {
        SeasonStatus.Text = season.Status;
        ConflictChoices.Visibility = season.HasConflict ? Visibility.Visible : Visibility.Collapsed;
        // Rebuilt from the session on every call, so the boxes always show the session's state,
        // not earlier clicks.
        SeasonTasks.Children.Clear();
        foreach (var task in SeasonTaskCatalog.Tasks)
        {
            var goals = Enumerable.Range(0, task.Goals.Length).ToArray();
            // The task's own box edits all its goals at once.
            var all = new CheckBox
            {
                Content = task.Title + (season.Pending(task) ? " · 待同步" : ""),
                IsChecked = goals.All(goal => season.Completed(task, goal) == true),
                IsEnabled = goals.All(goal => season.CanEdit(task, goal)),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 2),
            };
            // A null goal edits the whole task, using the box's state after the click.
            all.Click += (_, _) => season.Edit(task, null, all.IsChecked == true);
            SeasonTasks.Children.Add(all);
            foreach (int goal in goals)
            {
                var box = new CheckBox
                {
                    Content = task.Goals[goal],
                    IsChecked = season.Completed(task, goal),
                    IsEnabled = season.CanEdit(task, goal),
                    Margin = new Thickness(20, 2, 0, 2),
                };
                box.Click += (_, _) => season.Edit(task, goal, box.IsChecked == true);
                SeasonTasks.Children.Add(box);
            }
        }
    }

    private async void SeasonRefresh_Click(object sender, RoutedEventArgs e) => await season.RefreshAsync();

    /// <summary>
    /// Passes true from the keep-local button and false from the take-cloud button.
    /// </summary>
    private async void KeepLocal_Click(object sender, RoutedEventArgs e) => await season.ResolveAsync(true);

    private async void TakeCloud_Click(object sender, RoutedEventArgs e) => await season.ResolveAsync(false);

    /// <summary>
    /// Takes the game window's latest frame and reads both puzzles on it.
    /// </summary>
    private async void Hacker_Click(object sender, RoutedEventArgs e)
    {
        if (WindowTargetCatalog.FindDeltaForceGameWindow() is not { } game) { HackerResult.Text = "未找到游戏窗口。"; return; }
        CapturedFrame? frame = null;
        try
        {
            // The lease ends with the try block; a frame already taken from its slot is not
            // cleared by it and stays owned here.
            using var lease = MapGameCapture.Acquire(game.Handle, MapCapturePurpose.Minimap);
            // Tries at most 20 times, 100 ms apart, so it gives up after about two seconds.
            for (int i = 0; i < 20 && !lease.Frames.TryTakeLatest(out frame); i++) await Task.Delay(100);
        }
        catch (Exception ex) { HackerResult.Text = "无法截取游戏画面：" + ex.Message; return; }
        if (frame is null) { HackerResult.Text = "未取得游戏画面，请确认游戏窗口未最小化。"; return; }
        // Recognition runs on the thread pool, and the frame's hold passes to CapturedFrameMat,
        // which releases it when disposed.
        HackerResult.Text = await Task.Run(() =>
        {
            using var mapped = new CapturedFrameMat(frame);
            // The fingerprint puzzle is tried only when no Morse code is found.
            if (MorsePuzzleRecognizer.Recognize(mapped.Image) is { } morse) return "摩斯密码：" + morse.Digits;
            if (FingerprintPuzzleRecognizer.Recognize(mapped.Image) is { } marks)
                return "指纹：" + string.Join("，", marks.Select(mark => $"{mark.Number} 号 → ({mark.X:0}, {mark.Y:0})"));
            return "画面中没有识别到摩斯密码或指纹谜题。";
        });
    }
}
