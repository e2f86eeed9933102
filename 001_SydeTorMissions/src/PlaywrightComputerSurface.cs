/*
 * Wraps a Playwright page as an observe-then-act surface for a computer-use agent. ObserveAsync
 * captures a PNG screenshot with credential fields masked, along with a SHA-256 fingerprint of the
 * visible layout of every frame, and stores both as the current observation. ExecuteBatchAsync
 * accepts actions only when they carry this instance's session and surface ids and the latest
 * observation id. It validates every action first, then runs them one at a time, comparing the
 * layout fingerprint before and after each step, and recaptures at the end. One semaphore
 * serializes inspection, observation and execution, and the authorize callback runs before
 * captures and around every step.
 */
using System.Security.Cryptography;
using System.Text;
using System.Buffers.Binary;
using Microsoft.Playwright;
using SydeTor.Abstractions.Computer;

namespace SydeTor.Missions;

public sealed class PlaywrightComputerSurface
{
    private IPage page;
    private Func<CancellationToken,Task> authorize;
    private TimeSpan? actionTimeout;
    /// <summary>
    /// Held for the whole of each public instance operation, including its captures, so a batch
    /// never interleaves with an observation or an inspection.
    /// </summary>
    private readonly SemaphoreSlim gate=new(1,1);
    /// <summary>
    /// Random per instance, so a batch built from another surface's observation is rejected as
    /// stale.
    /// </summary>
    private readonly string sessionId=Guid.NewGuid().ToString("N"),surfaceId=Guid.NewGuid().ToString("N");
    /// <summary>
    /// The observation that batches are checked against; every failure path sets it to null, which
    /// forces a fresh ObserveAsync before the next batch.
    /// </summary>
    private ComputerObservation? current;
    /// <summary>
    /// Fingerprint taken together with current and compared with the live page to detect change.
    /// </summary>
    private string? layout;
    public PlaywrightComputerSurface(IPage page,Func<CancellationToken,Task> authorize,TimeSpan? actionTimeout=null)
    {this.page=page;this.authorize=authorize;this.actionTimeout=actionTimeout;}
    /// <summary>
    /// Every bounded read and action wait uses this value, 15000 ms unless a timeout was given.
    /// </summary>
    private float TimeoutMs=>(float)(actionTimeout ?? TimeSpan.FromSeconds(15)).TotalMilliseconds;
    public ComputerObservation? LastObservation=>current;
    /// <summary>
    /// Returns the stored observation only if the page is open and its layout still matches,
    /// without authorizing or capturing; a failed layout read drops the observation.
    /// </summary>
    public async Task<ComputerObservation?> InspectLastObservationAsync(CancellationToken ct=default)
    {
        await gate.WaitAsync(ct);
        try {if(page.IsClosed||current is null||await LayoutAsync(ct)!=layout) return null;return current;}
        catch(Exception ex) when(ex is PlaywrightException or TimeoutException){current=null;layout=null;return null;}
        finally{gate.Release();}
    }
    /// <summary>
    /// Any failure, including a refused authorization, clears the observation before rethrowing.
    /// </summary>
    public async Task<ComputerObservation> ObserveAsync(CancellationToken ct=default)
    {
        await gate.WaitAsync(ct);
        try{await authorize(ct);return await CaptureAsync(ct);}
        catch{current=null;layout=null;throw;}
        finally{gate.Release();}
    }
    public async Task<ComputerActionResult> ExecuteBatchAsync(ComputerActionBatch batch,CancellationToken ct=default)
    {
        await gate.WaitAsync(ct);int completed=0;
        bool dispatched=false;Task? inFlight=null;using var operationCancellation=CancellationTokenSource.CreateLinkedTokenSource(ct);
        try{
            await authorize(ct);
            // The batch must target the latest observation of this exact surface; after any
            // failure current is null, so every batch is rejected until a new observation is
            // taken.
            if(current is null||batch.SessionId!=sessionId||batch.SurfaceId!=surfaceId||batch.ObservationId!=current.ObservationId)
                return Failure("stale-or-missing-observation",false);
            // Accepts 1 to 64 actions.
            if(batch.Actions.Count is < 1 or > 64)
                return Failure("invalid-action-batch",false);
            // Every action is validated before any runs, so a bad action anywhere yields
            // invalid-action with nothing dispatched and a completed count of 0.
            foreach(var action in batch.Actions)
            {
                Validate(action);
                ValidateForSurface(action);
            }

            // Each step must start from the layout the batch was planned on.
            var expectedLayout=layout;
            foreach(var action in batch.Actions)
            {
                ct.ThrowIfCancellationRequested();
                await authorize(ct);
                if(page.IsClosed) return Failure("surface-closed",false);
                if(await LayoutAsync(ct)!=expectedLayout) return Failure("layout-changed-reobserve",false);
                // While true, the action may have reached the browser, so any failure is reported
                // with OutcomeUncertain set.
                dispatched=true;
                // The action runs on a linked token so that a timeout can cancel it without
                // cancelling the caller's token; the batch's own wait below is still bounded by
                // TimeoutMs, counted after a wait action's own wait.
                inFlight=RunActionAsync(action,current.DeviceScaleFactor,operationCancellation.Token);
                // Example: a wait of 2000 ms under the default timeout is given 17000 ms before a
                // TimeoutException.
                await inFlight.WaitAsync(TimeSpan.FromMilliseconds(TimeoutMs+(action.Type=="wait"?action.WaitMilliseconds:0)),ct);
                completed++;
                dispatched=false;
                await authorize(ct);
                // A change before the last action stops the batch and returns a fresh capture; a
                // change after the last action is not a failure, because the final capture shows
                // it.
                if(await LayoutAsync(ct)!=expectedLayout&&completed<batch.Actions.Count)
                    return new ComputerActionResult(false,completed,await CaptureAsync(ct),"layout-changed-reobserve"){BeforeObservationId=batch.ObservationId};
            }
            return new ComputerActionResult(true,completed,await CaptureAsync(ct)){BeforeObservationId=batch.ObservationId};
        }
        catch(OperationCanceledException){
            // Cancels the running action, closes the page if an action was dispatched, lets the
            // in-flight task finish quietly, then rethrows.
            current=null;layout=null;await operationCancellation.CancelAsync();
            if(dispatched&&!page.IsClosed) await page.CloseAsync();
            if(inFlight is not null) await SettleAsync(inFlight);
            throw;
        }
        catch(TimeoutException){
            current=null;layout=null;await operationCancellation.CancelAsync();
            if(dispatched&&!page.IsClosed) await page.CloseAsync();
            if(inFlight is not null) await SettleAsync(inFlight);
            return Failure("browser-action-timeout",dispatched);
        }
        catch(Exception ex) when(ex is PlaywrightException or ArgumentException) {current=null;layout=null;return Failure(ex is ArgumentException?"invalid-action":ex.Message.Contains("Execution context",StringComparison.OrdinalIgnoreCase)?"browser-context-changed":ex.Message.Contains("closed",StringComparison.OrdinalIgnoreCase)?"surface-closed":ex.Message.Contains("frame",StringComparison.OrdinalIgnoreCase)?"browser-frame-changed":"browser-action-failed",dispatched);}
        finally{gate.Release();}
        // Reads completed at the moment of failure, so the result counts the actions that
        // finished.
        ComputerActionResult Failure(string reason,bool uncertain)=>new(false,completed,null,reason){BeforeObservationId=batch.ObservationId,OutcomeUncertain=uncertain};
    }
    /// <summary>
    /// Checks the action's shape and limits without touching the page, including at most 256 path
    /// points, 16 keys, 16000 characters of text and waits of 0 to 15000 ms.
    /// </summary>
    private static void Validate(ComputerAction action)
    {
        if(action.Type is not ("click" or "double_click" or "move" or "drag" or "type" or "wait" or "scroll" or "keypress" or "screenshot"))
            throw new ArgumentException("Unsupported action.");
        // NaN or infinite coordinates count as missing.
        if(action.Type is ("click" or "double_click" or "move" or "scroll") && (action.X is null || action.Y is null || !double.IsFinite(action.X.Value) || !double.IsFinite(action.Y.Value)))
            throw new ArgumentException("Coordinates are required.");
        if(!double.IsFinite(action.ScrollX) || !double.IsFinite(action.ScrollY) || action.Path.Count > 256 || action.Path.Any(static p=>!double.IsFinite(p.X)||!double.IsFinite(p.Y))
           || action.Keys.Count > 16 || action.Text?.Length > 16000 || action.WaitMilliseconds is < 0 or > 15000)
            throw new ArgumentException("Invalid action parameters.");
    }
    /// <summary>
    /// Checks at scale 1 against the current screenshot's pixel size, so coordinates are in
    /// screenshot pixels. The button is checked for every action type, and a keypress with an empty
    /// key list fails with Keys required.
    /// </summary>
    private void ValidateForSurface(ComputerAction a)
    {
        _=Button(a.Button);
        if(a.Type is "click" or "double_click" or "move" or "scroll"){ScaleX(a.X!.Value,1);ScaleY(a.Y!.Value,1);}
        if(a.Type=="keypress"&&a.Keys.Select(Key).ToArray().Length==0)throw new ArgumentException("Keys required.");
        if(a.Type=="drag")
        {
            if(a.Path.Count<2)throw new ArgumentException("Drag path required.");
            foreach(var p in a.Path){ScaleX(p.X,1);ScaleY(p.Y,1);}
        }
    }
    /// <summary>
    /// Converts screenshot pixels to page coordinates by dividing by the device scale factor: at a
    /// factor of 2, x=300 becomes 150. A screenshot action makes no browser call; the batch's final
    /// capture supplies its image.
    /// </summary>
    private async Task RunActionAsync(ComputerAction a,double scale,CancellationToken ct)
    {
        var button=Button(a.Button);
        switch(a.Type)
        {
            case "click":await page.Mouse.ClickAsync((float)ScaleX(a.X!.Value,scale),(float)ScaleY(a.Y!.Value,scale),new() {Button=button});break;
            case "double_click":await page.Mouse.DblClickAsync((float)ScaleX(a.X!.Value,scale),(float)ScaleY(a.Y!.Value,scale),new() {Button=button});break;
            case "move":await page.Mouse.MoveAsync((float)ScaleX(a.X!.Value,scale),(float)ScaleY(a.Y!.Value,scale));break;
            case "scroll":
                await page.Mouse.MoveAsync((float)ScaleX(a.X!.Value,scale),(float)ScaleY(a.Y!.Value,scale));
                // Wheel deltas are divided by the scale factor in the same way as positions.
                await page.Mouse.WheelAsync((float)(a.ScrollX/scale),(float)(a.ScrollY/scale));break;
            case "type":await RejectSecretFocusAsync(ct);ct.ThrowIfCancellationRequested();await page.Keyboard.InsertTextAsync(a.Text??"");break;
            // Keys are joined as a chord: ["ctrl","a"] becomes "Control+a".
            case "keypress":await RejectSecretFocusAsync(ct);ct.ThrowIfCancellationRequested();await page.Keyboard.PressAsync(string.Join("+",a.Keys.Select(Key)));break;
            case "drag":
                // The button is pressed only after moving to the first point.
                await page.Mouse.MoveAsync(ScaleX(a.Path[0].X,scale),ScaleY(a.Path[0].Y,scale));await page.Mouse.DownAsync();
                Exception? motion=null;
                try{foreach(var p in a.Path.Skip(1)){ct.ThrowIfCancellationRequested();await page.Mouse.MoveAsync(ScaleX(p.X,scale),ScaleY(p.Y,scale));} }
                catch(Exception ex){motion=ex;}
                // The button is always released, even if a move failed or was cancelled; the
                // captured exception is then rethrown with its original stack trace.
                await page.Mouse.UpAsync();if(motion!=null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(motion).Throw();break;
            case "wait":await Task.Delay(a.WaitMilliseconds,ct);break;
        }
    }
    // "wheel" maps to the middle button; any unknown button fails the whole batch as
    // invalid-action.
    private static MouseButton Button(string? button)=>button switch{null or "left"=>MouseButton.Left,"right"=>MouseButton.Right,"middle" or "wheel"=>MouseButton.Middle,_=>throw new ArgumentException("Unknown button.")};
    /// <summary>
    /// Matches known names case-insensitively; any single character passes through unchanged, and
    /// anything else throws.
    /// </summary>
    private static string Key(string key)=>key.ToUpperInvariant() switch
    {"CTRL" or "CONTROL"=>"Control","META" or "CMD" or "SUPER"=>"Meta","ALT"=>"Alt","SHIFT"=>"Shift","ENTER" or "RETURN"=>"Enter","ESC" or "ESCAPE"=>"Escape","TAB"=>"Tab","SPACE"=>"Space","BACKSPACE"=>"Backspace","DELETE"=>"Delete","UP"=>"ArrowUp","DOWN"=>"ArrowDown","LEFT"=>"ArrowLeft","RIGHT"=>"ArrowRight","HOME"=>"Home","END"=>"End","PAGEUP"=>"PageUp","PAGEDOWN"=>"PageDown",_=>key.Length==1?key:throw new ArgumentException("Unsupported key.")};
    /// <summary>
    /// Refuses typing when a focused document's active element in any frame matches a credential
    /// selector; each frame's read is bounded, so a hung frame closes the page.
    /// </summary>
    private async Task RejectSecretFocusAsync(CancellationToken ct)
    {foreach(var frame in page.Frames)if(await BoundedReadAsync(page,frame.EvaluateAsync<bool>("() => {const e=document.activeElement; return document.hasFocus() && !!e?.matches('input[type=password],input[autocomplete*=password],input[autocomplete=username],input:-webkit-autofill,input[autocomplete=one-time-code],input[autocomplete^=cc-]');}"),TimeSpan.FromMilliseconds(TimeoutMs),ct))throw new ArgumentException("Credential input remains browser-owned.");}
    /// <summary>
    /// Makes up to three attempts, retrying only transient page changes; between attempts it waits,
    /// within a time bound, for the document to load.
    /// </summary>
    private async Task<ComputerObservation> CaptureAsync(CancellationToken ct)
    {
        for(int attempt=0;;attempt++)
        {
            try{return await CaptureCoreAsync(ct);}
            catch(Exception ex) when(attempt<2&&IsTransientCaptureChange(ex))
            {
                await BoundedReadAsync(page,WaitForDocumentAsync(page),TimeSpan.FromMilliseconds(TimeoutMs),ct);
            }
        }
    }
    /// <summary>
    /// Counts Playwright errors that mention an execution context or frame, and this class's own
    /// layout-change signal, as transient.
    /// </summary>
    private static bool IsTransientCaptureChange(Exception ex)
        =>ex is PlaywrightException && (ex.Message.Contains("Execution context",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("frame",StringComparison.OrdinalIgnoreCase))
           ||ex is InvalidOperationException{Message:"layout-changed-during-capture"};
    /// <summary>
    /// Fingerprints the layout before and after the screenshot; only if they match are the layout
    /// and the new observation stored.
    /// </summary>
    private async Task<ComputerObservation> CaptureCoreAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await authorize(ct);if(page.IsClosed) throw new InvalidOperationException("surface-closed");
        var before=await LayoutAsync(ct);
        var timeout=TimeSpan.FromMilliseconds(TimeoutMs);
        // The device pixel ratio is stored as DeviceScaleFactor and later used to map action
        // coordinates.
        var scale=await BoundedReadAsync(page,page.EvaluateAsync<double>("() => devicePixelRatio"),timeout,ct);
        // At device scale, screenshot pixels equal page pixels times the ratio. Credential inputs
        // and [data-private] elements in every frame are masked.
        var png=await BoundedReadAsync(page,page.ScreenshotAsync(new()
        {
            Type=ScreenshotType.Png,Scale=ScreenshotScale.Device,Timeout=TimeoutMs,
            Mask=page.Frames.Select(frame=>frame.Locator("input[type=password],input[autocomplete*=password],input[autocomplete=username],input:-webkit-autofill,input[autocomplete=one-time-code],input[autocomplete^=cc-],[data-private]")).ToArray()
        }),timeout,ct);
        await authorize(ct);
        var after=await LayoutAsync(ct);
        if(before!=after) throw new InvalidOperationException("layout-changed-during-capture");
        layout=after;
        // Width and height are read from the PNG IHDR chunk as big-endian integers at byte offsets
        // 16 and 20, after the 8-byte signature, the chunk length and the chunk type.
        current=new ComputerObservation(sessionId,surfaceId,Guid.NewGuid().ToString("N"),SafeUrl(page.Url),DateTimeOffset.UtcNow,BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16,4)),BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20,4)),scale){PngBase64=Convert.ToBase64String(png)};
        return current;
    }
    public static string SafeUrl(string url)=>Uri.TryCreate(url,UriKind.Absolute,out var parsed)
        ?new UriBuilder(parsed){UserName=string.Empty,Password=string.Empty,Query=string.Empty,Fragment=string.Empty}.Uri.GetLeftPart(UriPartial.Path)
        :"about:blank";
    /// <summary>
    /// Lets other callers check a located element the same way; a timed-out check closes the page.
    /// </summary>
    public static async Task RejectCredentialTargetAsync(IPage page,ILocator target,TimeSpan timeout,CancellationToken ct)
    {
        var credential=await RunBoundedAsync(page,target.EvaluateAsync<bool>("e => e.matches('input[type=password],input[autocomplete*=password],input[autocomplete=username],input:-webkit-autofill,input[autocomplete=one-time-code],input[autocomplete^=cc-]')"),timeout,ct);
        if(credential) throw new ArgumentException("Credential input remains browser-owned.");
    }
    private Task<string> LayoutAsync(CancellationToken ct=default)=>CaptureLayoutFingerprintAsync(page,ct,TimeSpan.FromMilliseconds(TimeoutMs));
    /// <summary>
    /// Bounded like every other page read, defaulting to 15 seconds when no timeout is given.
    /// </summary>
    public static Task<string> CaptureLayoutFingerprintAsync(IPage page,CancellationToken ct=default,TimeSpan? timeout=null)
        =>BoundedReadAsync(page,CaptureNavigatingLayoutAsync(page),timeout??TimeSpan.FromSeconds(15),ct);
    /// <summary>
    /// The unbounded load wait here is still covered by the caller's BoundedReadAsync.
    /// </summary>
    private static async Task<string> CaptureNavigatingLayoutAsync(IPage page)
    {
        // A navigation can destroy the execution context while the layout is sampled:
        // let that same page finish loading and sample the new document once more.
        try{return await CaptureLayoutCoreAsync(page);}
        catch(PlaywrightException ex) when(ex.Message.Contains("Execution context was destroyed",StringComparison.OrdinalIgnoreCase))
        {
            await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
            return await CaptureLayoutCoreAsync(page);
        }
    }
    /// <summary>
    /// Throws above 64 frames. Each frame stamps its window once with a random identity and numbers
    /// its elements through a WeakMap, so navigation yields a new identity. Only elements of
    /// nonzero size that intersect the viewport are serialized, with geometry, style and labels,
    /// and more than 4096 throws.
    /// </summary>
    private static async Task<string> CaptureLayoutCoreAsync(IPage page)
    {
        if(page.Frames.Count>64) throw new InvalidOperationException("surface-frame-limit");
        var states=new List<string>();
        foreach(var frame in page.Frames) states.Add(await frame.EvaluateAsync<string>("""
() => {
  const k='__swarmComputerDocumentIdentity';
  if(!window[k]) Object.defineProperty(window,k,{value:{id:Date.now()+':'+Math.random(),nodes:new WeakMap(),next:0}});
  const state=window[k], nodes=[...document.querySelectorAll('body,body *')].filter(e=>{const r=e.getBoundingClientRect();return r.width>0&&r.height>0&&r.bottom>0&&r.right>0&&r.top<innerHeight&&r.left<innerWidth});
  if(nodes.length>4096) throw new Error('surface-too-complex');
  return JSON.stringify([state.id,location.href,innerWidth,innerHeight,devicePixelRatio,scrollX,scrollY,
    nodes.map(e=>{if(!state.nodes.has(e))state.nodes.set(e,++state.next);const r=e.getBoundingClientRect(),s=getComputedStyle(e);
      const label=e.matches('button,a,[role],[contenteditable]')?(e.innerText||'').slice(0,160):'';
      return [state.nodes.get(e),e.tagName,e.id,r.x,r.y,r.width,r.height,e.hidden,e.disabled,s.visibility,s.pointerEvents,s.zIndex,s.opacity,label,e.getAttribute('aria-label'),e.getAttribute('title')];})]);
}
"""));
        // Frame states are joined by newlines and hashed, so any scroll, resize, element move or
        // navigation changes the fingerprint.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",states))));
    }
    private static async Task<T> BoundedReadAsync<T>(IPage page,Task<T> operation,TimeSpan timeout,CancellationToken ct)
    {
        // On success the value is returned untouched; on timeout or cancellation the original
        // exception is rethrown after cleanup.
        try{return await operation.WaitAsync(timeout,ct);}
        catch(Exception ex) when(ex is TimeoutException or OperationCanceledException)
        {
            // The Playwright read cannot be cancelled itself: close the page and consume
            // the aborted result so no unbounded probe is left behind.
            if(!page.IsClosed) await page.CloseAsync();
            await SettleAsync(operation);throw;
        }
    }
    public static Task<T> RunBoundedAsync<T>(IPage page,Task<T> operation,TimeSpan timeout,CancellationToken ct)
        =>BoundedReadAsync(page,operation,timeout,ct);
    public static async Task RunBoundedAsync(IPage page,Task operation,TimeSpan timeout,CancellationToken ct)
    {
        try{await operation.WaitAsync(timeout,ct);}
        catch(Exception ex) when(ex is TimeoutException or OperationCanceledException)
        {
            // Closing the page stops a late operation from acting on a reused session.
            if(!page.IsClosed) await page.CloseAsync();
            await SettleAsync(operation);throw;
        }
    }
    /// <summary>
    /// Returns a bool only so the load wait fits the generic BoundedReadAsync.
    /// </summary>
    private static async Task<bool> WaitForDocumentAsync(IPage page)
    {await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);return true;}
    /// <summary>
    /// Swallows every outcome of the abandoned task.
    /// </summary>
    private static async Task SettleAsync(Task operation){try{await operation;}catch{}}
    /// <summary>
    /// Requires an observation; for a width of 1280, x=1279.5 is accepted and x=1280 is rejected.
    /// </summary>
    private float ScaleX(double x,double scale)
    {if(x<0||x>=current!.Width)throw new ArgumentException("Coordinate outside screenshot.");return (float)(x/scale);}
    private float ScaleY(double y,double scale)
    {if(y<0||y>=current!.Height)throw new ArgumentException("Coordinate outside screenshot.");return (float)(y/scale);}
}
