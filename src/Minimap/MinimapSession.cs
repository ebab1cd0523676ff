/*
 * Drives a minimap marker overlay over a game window. StartAsync prepares a MinimapTracker, either
 * taken from the prepared cache or built on the thread pool from the view's reference image. It
 * then waits for a capturable game window, acquires a capture lease and starts a 50 ms dispatcher
 * timer. Each Tick gates on login, window, foreground, scene and crop state, then runs the tracker
 * on a 350x350 resize of the minimap crop. Back on the dispatcher the same gates are checked again
 * before markers are presented. A shared generation counter, bumped by Invalidate, makes any
 * in-flight result from an older generation be dropped, and an optional floor probe votes on the
 * floor in parallel and raises AutomaticViewSelected when another view is confirmed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using OpenCvSharp;
using System.Text.Json;
using BrineVel.Core;
using BrineVel.Platform.Windows;

namespace BrineVel.App.Minimap;

internal sealed class MinimapSession:IDisposable
{
    /// <summary>
    /// Captured on the constructing thread; worker continuations marshal back through InvokeAsync
    /// so that session fields they change are changed on this thread.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher dispatcher=System.Windows.Threading.Dispatcher.CurrentDispatcher;
    private readonly Func<bool> isAuthorized;
    private readonly Func<WindowTarget?> findTarget;
    private readonly Func<bool>? isForeground;
    private readonly System.Windows.Threading.DispatcherTimer timer=new() { Interval=TimeSpan.FromMilliseconds(50) };
    private readonly MiniOverlay overlay=new();
    private readonly MinimapGeometry geometry=new(218,246,175);
    private readonly MapTracking.PreparedMapCache<MinimapTracker> prepared=new(2);
    /// <summary>
    /// Last minimap rectangle found in a frame; Locate receives it as the previous crop, and a
    /// change restarts tracking.
    /// </summary>
    private Rect? activeCrop;
    private CancellationTokenSource? lifetime;
    private MinimapTracker? tracker;
    private MapTracking.PreparedMapKey? preparedKey;
    private MapCaptureLease? capture;
    private Task? processing;
    private MinimapFloorProbe? floorProbe;
    private readonly MinimapFloorVotes floorVotes=new();
    private CancellationTokenSource? floorLifetime;
    private Task? floorWork;
    private string? floorScope;
    /// <summary>
    /// Earliest time the next floor probe may start; ProbeFloor pushes it 900 ms ahead on each run.
    /// </summary>
    private DateTimeOffset nextFloorProbe;
    internal int PreparationCount { get; private set; }
    internal int PreparationCacheHits { get; private set; }
    internal event Action<string>? AutomaticViewSelected;
    internal long FloorProbeRuns { get; private set; }
    /// <summary>
    /// trackerRuns is incremented on a worker thread with Interlocked, so it is read the same way.
    /// </summary>
    internal long TrackerRuns => Interlocked.Read(ref trackerRuns);
    internal string? ActiveViewId { get; private set; }
    private MapTracking.MapCaptureIdentity identity;
    private nint target;
    /// <summary>
    /// generation is bumped by Invalidate; worker results whose captured generation differs from
    /// the current one are discarded.
    /// </summary>
    private long generation,trackerRuns;
    private MapCatalogPoint[] points=[];
    /// <summary>
    /// resetPending starts true so the first tracker run after start resets the engine.
    /// </summary>
    private bool resetPending=true,disposed,hidden;
    private string status="";
    /// <summary>
    /// lastPresented stays default while nothing is on screen; lastLog and lastPauseLog each
    /// throttle their log writes to one per two seconds.
    /// </summary>
    private DateTimeOffset lastPresented,lastLog,lastPauseLog;
    internal event Action<string>? StatusChanged;
    internal bool WaitingForGame { get; private set; }
    internal bool Running=>capture!=null;
    internal bool MarkersVisible=>overlay.IsVisible;
    internal IReadOnlyList<MapCatalogPoint> SelectedPoints=>points;
    /// <summary>
    /// Only a real change invalidates; while hidden, Tick keeps invalidating and reports the hidden
    /// status.
    /// </summary>
    internal bool Hidden { get => hidden; set { if(hidden==value) return; hidden=value; Invalidate(); } }
    /// <summary>
    /// Out-of-range values are clamped, for example 0.2 becomes 0.4 and 1.5 becomes 1.
    /// </summary>
    internal void ConfigureOpacity(double opacity)=>overlay.Opacity=Math.Clamp(opacity,0.4,1);
    internal void ConfigureAutomaticFloor(string directory,MapCatalog catalog,MapCatalogView view,bool enabled)
    {
        // The scope key joins the full directory path, map id and mode, and is null when probing
        // is disabled or the view has no eligible floors, so a repeated call with the same inputs
        // keeps the existing probe and votes.
        string? scope=enabled&&MinimapFloorProbe.Eligible(catalog,view).Length>0?
            Path.GetFullPath(directory)+"|"+view.MapId+"|"+view.Mode:null;
        if(scope==floorScope) return;
        StopFloorProbe();
        if(scope==null)return;
        floorScope=scope;floorLifetime=new CancellationTokenSource();
        floorProbe=new MinimapFloorProbe(directory,catalog,view);
    }
    private void StopFloorProbe()
    {
        // Cancelling the token makes pending probe continuations drop their results before votes
        // are cleared.
        floorLifetime?.Cancel();floorLifetime?.Dispose();floorLifetime=null;floorScope=null;
        floorVotes.Reset();
        var retired=floorProbe;floorProbe=null;
        if(retired==null)return;
        var work=floorWork;
        // If a probe comparison is still running, disposal waits for it so the worker never uses a
        // disposed probe.
        if(work is{IsCompleted:false})_=work.ContinueWith(_=>retired.Dispose(),TaskScheduler.Default);
        else retired.Dispose();
    }
    internal MinimapSession(Func<bool> isAuthorized,Func<WindowTarget?>? findTarget=null,Func<bool>? isForeground=null)
    {
        this.isAuthorized=isAuthorized;
        // When isForeground is null, the Foreground property falls back to comparing
        // GetForegroundWindow with the target handle.
        this.findTarget=findTarget??WindowTargetCatalog.FindDeltaForceGameWindow!;
        this.isForeground=isForeground;
        timer.Tick+=(_,_)=>Tick();
    }
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    internal static bool Supports(MapCatalogView view)=>view.Image!=null&&view.Width>0&&view.Height>0&&!view.Floor.Contains("来源楼层")&&view.Mode!="待核对";
    /// <summary>
    /// Example: a frame stamped at t is fresh at t+200 ms but stale at t+221 ms, and a timestamp
    /// later than now is never fresh.
    /// </summary>
    internal static bool Fresh(DateTimeOffset at,DateTimeOffset now)=>at<=now&&now-at<=TimeSpan.FromMilliseconds(220);

    /// <summary>
    /// Repeated identical messages are swallowed so StatusChanged fires only on a change.
    /// </summary>
    private void Report(string message) { if(status==message) return; status=message; StatusChanged?.Invoke(message); }
    private void Clear()
    {
        overlay.Clear();
        lastPresented=default;
    }
    /// <summary>
    /// Keeps the overlay while the last presented result is still fresh and clears it once stale;
    /// capture_age_ms is null when no capture time is given.
    /// </summary>
    private void PauseDisplay(string reason,DateTimeOffset? at=null)
    {
        var now=DateTimeOffset.UtcNow;
        if(lastPresented!=default&&!Fresh(lastPresented,now))Clear();
        if(now-lastPauseLog<TimeSpan.FromSeconds(2))return;
        lastPauseLog=now;
        RuntimeLog.Write(RuntimeLogEvent.MapCapture,RuntimeLogLevel.Info,new Dictionary<string,object?>
    {
        ["stage"]="minimap_pause",
        ["state"]=reason,
        ["capture_age_ms"]=at is{} captured?(now-captured).TotalMilliseconds:null
    });
    }
    /// <summary>
    /// Called whenever in-flight work may be stale: it keeps the identity's bounds, DPI and
    /// revision but stamps the new generation, then forces a tracker reset and drops queued frames
    /// and floor votes.
    /// </summary>
    private void Invalidate()
    {
        generation++;
        identity=identity with{ Generation=generation };
        resetPending=true;Clear();
        capture?.Frames.Clear();
        floorVotes.Reset();
    }
    internal async Task StartAsync(string directory,MapCatalogView view,IReadOnlyList<MapCatalogPoint> filtered,Rect? referenceRegion=null)
    {
        // Stopping with preservePrepared hands the previous tracker back to the cache, so a
        // restart on the same scope can reuse it.
        Stop(preservePrepared:true);
        if(disposed)
        {
            // Every early exit that leaves the session stopped also empties the cache, since
            // nothing will claim the stored engine.
            prepared.Clear();
            return;
        }
        if(!isAuthorized())
        {
            prepared.Clear();
            Report("请先登录，再开启小地图物资点。");return;
        }
        // Uses the same key shape as the floor scope.
        prepared.SetScope(Path.GetFullPath(directory)+"|"+view.MapId+"|"+view.Mode);
        ActiveViewId=view.Id;
        UpdatePoints(filtered);
        RuntimeLog.Write(RuntimeLogEvent.MapSession,RuntimeLogLevel.Info,new Dictionary<string,object?>{["stage"]="minimap_start",["view_id"]=view.Id,["placed_points"]=points.Length});
        if(!Supports(view)){prepared.Clear();Report("当前图层缺少可靠底图或楼层信息，小地图点位已暂停。");return;}
        var cancellation=new CancellationTokenSource();
        lifetime=cancellation;
        var token=cancellation.Token;
        Report("正在准备"+view.MapName+"小地图…");
        try
        {
            var preparedKey=MapTracking.PreparedMapKey.Create(directory,view,referenceRegion);
            // TakeAsync yields null on a cache miss; the counters record miss versus hit.
            var engine=await prepared.TakeAsync(preparedKey);
            if(engine==null)++PreparationCount;else ++PreparationCacheHits;
            // On a miss the image is loaded and decoded on the thread pool, with cancellation
            // checked between each costly step.
            engine??=await Task.Run(()=>{
                token.ThrowIfCancellationRequested();
                MapCatalog.LoadImage(directory,view);
                token.ThrowIfCancellationRequested();
                using var reference=Cv2.ImRead(MapCatalog.ResolveImagePath(directory,view.Image!),ImreadModes.Color);
                if(reference.Empty())throw new InvalidDataException("地图图像无法解码。");
                return new MinimapTracker(reference,referenceRegion);
            });
            // The engine is not yet owned by the session, so it is disposed here when a Stop or
            // Dispose arrived during preparation.
            if(token.IsCancellationRequested||disposed){engine.Dispose();return;}
            tracker=engine;
            this.preparedKey=preparedKey;
            await WgcCaptureSession.RequestBorderlessCaptureAccessAsync(token);
            token.ThrowIfCancellationRequested();
            await WaitForGameAsync(token);
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested)
        {
        }
        catch(Exception exception)
        {
            // Failures after cancellation are ignored because a later Start or Stop now owns the
            // session state.
            if(!token.IsCancellationRequested)
            {
                Stop();
                Report("小地图无法启动："+exception.Message);
            }
        }
    }
    /// <summary>
    /// Polls once per second until a window passes the process-name prefix check (case-insensitive)
    /// and the desktop session reports it can be captured.
    /// </summary>
    private async Task WaitForGameAsync(CancellationToken cancellation)
    {
        try
        {
            WaitingForGame=true;Report("小地图已开启，等待游戏窗口…");
            while(true)
            {
                cancellation.ThrowIfCancellationRequested();
                if(disposed)return;
                if(!isAuthorized()){Stop();Report("登录已失效，小地图点位已关闭。");return;}
                var game=findTarget();
                if(game!=null&&game.ProcessName.StartsWith("DeltaForce",StringComparison.OrdinalIgnoreCase)
                    &&InteractiveDesktopSession.GetStatusForWindow(game.Handle).CanCapture)
                {
                    // Lets any tracker run from the previous capture finish first; its failure
                    // does not matter here.
                    var previous=processing;
                    if(previous!=null)
                    {
                        try{await previous;}
                        catch(Exception)
                        {
                        }
                    }
                    cancellation.ThrowIfCancellationRequested();
                    // resetPending makes the tracker start fresh on the new window.
                    target=game.Handle;capture=MapGameCapture.Acquire(target,MapCapturePurpose.Minimap);resetPending=true;
                    WaitingForGame=false;timer.Start();Report("等待小地图可靠定位…");return;
                }
                await Task.Delay(1000,cancellation);
            }
        }
        catch(OperationCanceledException) when(cancellation.IsCancellationRequested)
        {
        }
        catch(Exception exception)
        {
            if(!cancellation.IsCancellationRequested)
            {
                Stop();
                Report("小地图连接失败："+exception.Message);
            }
        }
    }
    internal void UpdatePoints(IReadOnlyList<MapCatalogPoint> filtered)
    {
        // Only placed points are kept; invalidation clears markers drawn for the old selection.
        points=filtered.Where(p=>p.IsPlaced).ToArray();
        Invalidate();
        if(points.Length==0) Report("当前筛选没有可定位点位，请在共用物资筛选中选择。");
    }
    private bool Foreground=>isForeground?.Invoke()??(target!=0&&GetForegroundWindow()==target);
    /// <summary>
    /// Gate order matters: login, window closed, hidden or not foreground, empty selection,
    /// identity, scene, freshness, busy tracker, then crop.
    /// </summary>
    private void Tick()
    {
        if(capture==null||tracker==null)return;
        try
        {if(!isAuthorized()){Stop();Report("登录已失效，小地图点位已关闭。");return;}
            // On window close the capture is released and waiting restarts on the existing
            // lifetime token, so a later Stop still cancels it.
            if(capture.Statistics.TargetClosed)
            {
                Invalidate();timer.Stop();capture.Dispose();capture=null;target=0;identity=default;
                if(lifetime!=null)_=WaitForGameAsync(lifetime.Token);
                return;
            }
            var snapshot=WindowOverlayTargetReader.Read(target,new("minimap"));
            if(hidden||!Foreground||!snapshot.CanPresent){Invalidate();Report(hidden?"大小地图点位已隐藏，Ctrl+Alt+M 恢复。":"等待小地图界面锚点，定位已暂停…");return;}
            // With a floor probe active, tracking continues even with no points so floor votes can
            // still be collected.
            if(points.Length==0&&floorProbe==null){Invalidate();Report("当前筛选没有可定位点位，请在共用物资筛选中选择。");return;}
            // Any change in bounds, DPI or capture geometry revision (-1 when absent) invalidates
            // and adopts an identity carrying the new generation.
            if(identity.Bounds!=snapshot.PhysicalBounds||identity.Dpi!=snapshot.Dpi
                ||identity.GeometryRevision!=(capture.Geometry?.Revision??-1))
            {
                Invalidate();
                identity=new MapTracking.MapCaptureIdentity(generation,snapshot.PhysicalBounds,snapshot.Dpi,
                    capture.Geometry?.Revision??-1);
            }
            var pageAdmission=MapSceneContinuity.Evaluate(MapCapturePurpose.Minimap,capture.Page,
                DateTimeOffset.UtcNow);
            if(pageAdmission==MapSceneAdmission.Changed){Invalidate();return;}
            if(pageAdmission==MapSceneAdmission.Pause)
            {
                PauseDisplay("scene_pending",capture.Page?.At);
                return;
            }
            if(lastPresented!=default&&!Fresh(lastPresented,DateTimeOffset.UtcNow))Clear();
            // Only one tracker run is in flight at a time; if one is busy, this tick does nothing.
            if(processing is{IsCompleted:false}||!capture.Frames.TryTakeLatest(out var frame)||frame==null)return;
            using(frame)
            {
                var next=new MapTracking.MapCaptureIdentity(generation,frame.TargetRect,frame.Dpi,
                    frame.CaptureGeometryRevision);
                // Frames captured under another identity, or older than 220 ms, are dropped here
                // and disposed by the using block.
                if(next!=identity||!Fresh(frame.Timestamp,DateTimeOffset.UtcNow))return;
                Rect? crop;
                using(var mapped=new CapturedFrameMat(frame.Retain()))
                    crop=geometry.Locate(mapped.Image,activeCrop);
                if(crop==null)
                {
                    Clear();
                    PauseDisplay("rim_missing",frame.Timestamp);
                    Report("等待小地图边框，点位已隐藏。");
                    return;
                }
                // A changed crop is stored and the frame skipped, so tracking resumes only when a
                // later frame locates the same rectangle.
                if(crop!=activeCrop)
                {
                    activeCrop=crop;
                    Invalidate();
                    return;
                }
                // The floor probe works on the same crop under its own 900 ms throttle.
                ProbeFloor(frame,crop.Value,next);
                // Fields are copied to locals so the worker never reads state the dispatcher may
                // change, and the pixels are retained to outlive the frame's using block.
                var pixels=frame.Retain();var engine=tracker;var selection=points;var reset=resetPending;resetPending=false;
                var width=frame.Width;var height=frame.Height;var at=frame.Timestamp;
                processing=Task.Run(()=>
                {
                    using var mapped=new CapturedFrameMat(pixels);
                    using var cropped=new Mat(mapped.Image,crop.Value);
                    using var resized=new Mat();
                    // The tracker always receives a 350x350 image regardless of the crop's size.
                    Cv2.Resize(cropped,resized,new Size(350,350),0,0,InterpolationFlags.Linear);
                    if(reset)engine.Reset();
                    Interlocked.Increment(ref trackerRuns);
                    // The timestamp is passed in seconds, for example 1500 ms since epoch becomes
                    // 1.5.
                    var result=engine.Process(resized,at.ToUnixTimeMilliseconds()/1000.0);
                    return (result,markers:Projection.Project(selection,result.Pose));
                }).ContinueWith(task=>dispatcher.InvokeAsync(()=>
                {
                    // Runs on the dispatcher after the worker; a Stop, Dispose or Invalidate since
                    // submission changes generation and discards this result.
                    if(disposed||capture==null||next.Generation!=generation)return;
                    if(!isAuthorized()){Stop();return;}
                    var afterSnapshot=WindowOverlayTargetReader.Read(target,new("minimap"));
                    if(hidden||!Foreground||!afterSnapshot.CanPresent||next!=new MapTracking.MapCaptureIdentity(
                        generation,afterSnapshot.PhysicalBounds,afterSnapshot.Dpi,capture.Geometry?.Revision??-1))
                    {
                        Invalidate();return;
                    }
                    var afterAdmission=MapSceneContinuity.Evaluate(MapCapturePurpose.Minimap,capture.Page,
                        DateTimeOffset.UtcNow);
                    if(afterAdmission==MapSceneAdmission.Changed)
                    {
                        Invalidate();
                        return;
                    }
                    // A result whose frame passed 220 ms of age while processing only pauses; the
                    // overlay clears once the last presented frame is stale.
                    if(afterAdmission==MapSceneAdmission.Pause||!Fresh(at,DateTimeOffset.UtcNow))
                    {
                        PauseDisplay(
                            "result_expired_or_scene_pending",
                            at);
                        return;
                    }
                    // A faulted or cancelled worker hides markers and resets the tracker for the
                    // next frame.
                    if(task.Status!=TaskStatus.RanToCompletion)
                    {
                        Invalidate();Report("小地图识别失败，点位已隐藏。");return;
                    }
                    // While votes lean toward another floor, markers are hidden rather than
                    // projected onto a floor that may be wrong.
                    if(floorProbe!=null&&floorVotes.PendingDifferentFloor(ActiveViewId,DateTimeOffset.UtcNow))
                    {
                        Clear();
                        Report("发现其他楼层特征，正在确认切层…");
                        return;
                    }
                    if(DateTimeOffset.UtcNow-lastLog>TimeSpan.FromSeconds(2))
                    {
                        lastLog=DateTimeOffset.UtcNow;
                        RuntimeLog.Write(RuntimeLogEvent.MapSession,RuntimeLogLevel.Info,new Dictionary<string,object?>{
                            ["stage"]="minimap_tracking",
                            ["view_id"]=ActiveViewId,
                            ["state"]=task.Result.result.State,
                            ["markers"]=task.Result.markers.Length,
                            ["placed_points"]=points.Length,
                            ["automatic_floor_enabled"]=floorProbe!=null,
                            ["floor_confirmed"]=floorVotes.Confirmed(ActiveViewId,DateTimeOffset.UtcNow),
                            ["floor_probe_runs"]=FloorProbeRuns,
                            ["processing_ms"]=task.Result.result.Milliseconds,
                            ["capture_age_ms"]=(lastLog-at).TotalMilliseconds});
                    }
                    // Without a pose there is nothing to project, so any old markers are removed.
                    if(task.Result.result.Pose==null)
                    {
                        Clear();
                        Report("等待小地图可靠定位，点位已隐藏。");
                        return;
                    }
                    overlay.Present(next.Bounds,width,height,crop.Value,task.Result.markers);
                    // Freshness is measured from the frame's capture time, not from when it was
                    // drawn.
                    lastPresented=at;
                    // The status notes when the floor probe is active but has not yet confirmed
                    // the current view.
                    var detail=floorProbe!=null&&!floorVotes.Confirmed(ActiveViewId,DateTimeOffset.UtcNow)?
                        "按所选楼层定位（楼层未自动确认）":"小地图已对齐";
                    Report(task.Result.markers.Length>0?$"{detail} · {task.Result.markers.Length} 组标记":detail+"，附近无符合当前筛选的点位。");
                }).Task).Unwrap();
            }
        }
        catch(Exception exception){Stop();Report("小地图已停止："+exception.Message);}
    }
    private void ProbeFloor(CapturedFrame frame,Rect crop,MapTracking.MapCaptureIdentity next)
    {
        // Skipped with no probe, while a comparison is still running, or before the throttle time.
        if(floorProbe==null||floorLifetime==null||floorWork is{IsCompleted:false}||
            DateTimeOffset.UtcNow<nextFloorProbe)return;
        nextFloorProbe=DateTimeOffset.UtcNow.AddMilliseconds(900);
        var retained=frame.Retain();var probe=floorProbe;var cancellation=floorLifetime.Token;
        var id=ActiveViewId;var at=frame.Timestamp;FloorProbeRuns++;
        floorWork=Task.Run(()=>
        {
            using var mapped=new CapturedFrameMat(retained);
            using var cropped=new Mat(mapped.Image,crop);
            using var resized=new Mat();
            Cv2.Resize(cropped,resized,new Size(350,350),0,0,InterpolationFlags.Linear);
            return probe.Compare(resized,id,cancellation);
        }).ContinueWith(task=>dispatcher.InvokeAsync(()=>
        {
            // Results are discarded after cancellation, a generation change, or replacement of the
            // probe by ConfigureAutomaticFloor.
            if(disposed||cancellation.IsCancellationRequested||next.Generation!=generation
                ||!ReferenceEquals(floorProbe,probe))return;
            if(!isAuthorized()){Stop();return;}
            var snapshot=WindowOverlayTargetReader.Read(target,new("minimap"));
            // Here capture may already be null, in which case the revision falls back to -1.
            if(hidden||!Foreground||!snapshot.CanPresent||next!=new MapTracking.MapCaptureIdentity(
                generation,snapshot.PhysicalBounds,snapshot.Dpi,capture?.Geometry?.Revision??-1))
            {floorVotes.Reset();return;}
            var pageAdmission=MapSceneContinuity.Evaluate(MapCapturePurpose.Minimap,capture?.Page,
                DateTimeOffset.UtcNow);
            if(pageAdmission==MapSceneAdmission.Changed)
            {
                floorVotes.Reset();
                return;
            }
            // A scene pause or a frame over 650 ms old is ignored without clearing votes.
            if(pageAdmission==MapSceneAdmission.Pause||DateTimeOffset.UtcNow-at>TimeSpan.FromMilliseconds(650))
                return;
            // A failed or not-ready comparison resets votes so confirmation starts over.
            if(task.Status!=TaskStatus.RanToCompletion||!task.Result.Ready){floorVotes.Reset();return;}
            // Observe returns a view id only once the votes confirm one; otherwise it returns
            // null.
            var selected=floorVotes.Observe(task.Result.ViewId,at);
            if(selected==null)
            {
                if(floorVotes.PendingDifferentFloor(ActiveViewId,DateTimeOffset.UtcNow))Clear();
                return;
            }
            // Confirming the current view changes nothing; another view clears markers and raises
            // AutomaticViewSelected.
            if(selected!=ActiveViewId)
            {
                Clear();
                Report("小地图已确认楼层，正在同步大小地图…");
                AutomaticViewSelected?.Invoke(selected);
            }
        }).Task).Unwrap();
    }
    internal void Stop(bool preservePrepared=false)
    {
        Invalidate();timer.Stop();
        lifetime?.Cancel();lifetime?.Dispose();lifetime=null;
        // Clearing activeCrop makes the next session locate the minimap rim from scratch.
        WaitingForGame=false;capture?.Dispose();capture=null;target=0;identity=default;ActiveViewId=null;activeCrop=null;
        var retired=tracker;tracker=null;var key=preparedKey;preparedKey=null;
        if(retired!=null)
        {
            if(preservePrepared&&key!=null)
                prepared.Store(key,retired,processing,engine=>{engine.Reset();return Task.CompletedTask;},true);
            else
            {
                var remaining=processing;
                // Without caching, the tracker is disposed only after any running tracker task
                // ends.
                if(remaining is{IsCompleted:false})_=remaining.ContinueWith(_=>retired.Dispose(),TaskScheduler.Default);
                else retired.Dispose();
            }
        }
        // A preserving stop keeps the cache and the floor probe for the following StartAsync.
        if(!preservePrepared)prepared.Clear();
        if(!preservePrepared)StopFloorProbe();
        Report("小地图点位已关闭");
    }
    /// <summary>
    /// Calls Stop before setting disposed, so Stop still runs its full teardown and reports the
    /// closed status; later calls do nothing.
    /// </summary>
    public void Dispose(){if(disposed)return;Stop();disposed=true;overlay.Close();}
}
