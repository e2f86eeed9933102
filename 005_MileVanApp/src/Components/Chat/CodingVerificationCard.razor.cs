/*
 * Renders a collapsible card that summarizes a `CodingAcceptanceResult` and keeps the freshness of
 * its test runs current while the card is open. When the result holds test evidence, an
 * `Observation` is created and file-system watchers are installed on the targets returned by
 * `WatchRoots`. The `ReadFreshness` delegate then classifies each run id against the current
 * source. Watcher events bump the observation's version, and after a 300 ms debounce they re-queue
 * a freshness read on the renderer. Every async continuation first confirms that its observation
 * is still the current one before touching shared fields, because a parameter change or `Dispose`
 * can replace or cancel it at any time. Saved reports and command output are loaded on demand into
 * a single shared preview slot. Stale loads are discarded using a request counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Chat.Components;
using SydeTor.Coding.Routing;

namespace MileVan.App.Components.Chat;

public class CodingVerificationCard : ComponentBase, IDisposable
{
    /// <summary>
    /// The preview notice in `BuildTestEvidence` spells out "64,000" as literal text, so that text
    /// must change together with this value.
    /// </summary>
    private const int MaxPreviewCharacters = 64000;

    /// <summary>
    /// `Truncated` is true when the decoded artifact had more characters than
    /// `MaxPreviewCharacters`; `Text` then holds only the first `MaxPreviewCharacters` characters.
    /// </summary>
    private sealed record ArtifactPreview(string Text, bool Truncated);
    /// <summary>
    /// Selects both the loader delegate (`ReadReport` or `ReadCommandOutput`) and the wording of
    /// error and preview labels for an artifact request.
    /// </summary>
    private enum ArtifactKind
    {
        Report,
        CommandOutput
    }

    [Parameter]
    public string Title { get; set; } = "Verification";

    [Parameter]
    [EditorRequired]
    public CodingAcceptanceResult Result { get; set; } = CodingAcceptanceResult.Unverified(string.Empty);

    [Parameter]
    [EditorRequired]
    public Func<CodingAcceptanceResult, CancellationToken, Task<IReadOnlyList<CodingTestWatchTarget>>> WatchRoots { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public Func<CodingAcceptanceResult, CancellationToken, Task<IReadOnlyDictionary<Guid, CodingTestFreshness>>> ReadFreshness { get; set; } = null!;

    /// <summary>
    /// When null, no "View report" button is rendered, and `ShowArtifactAsync` returns without
    /// doing anything for report requests.
    /// </summary>
    [Parameter]
    public Func<CodingAcceptanceResult, Guid, CancellationToken, Task<byte[]?>>? ReadReport { get; set; }

    [Parameter]
    public Func<CodingAcceptanceResult, Guid, CancellationToken, Task<byte[]?>>? ReadCommandOutput { get; set; }

    /// <summary>
    /// A change in this value while `Result` and both delegates stay the same is treated as a
    /// source change: it bumps the observation version instead of rebuilding the watchers.
    /// </summary>
    [Parameter]
    public int RefreshToken { get; set; }

    /// <summary>
    /// With no checks the card reads "Completion unverified"; with one check it reuses that check's
    /// own label; with more it switches to the counted summary.
    /// </summary>
    private string Overview
        => Result.Checks.Count switch
        {
            0 => "Completion unverified",
            1 => CheckLabel(Result.Checks[0]),
            _ => MultipleChecksLabel()
        };

    /// <summary>
    /// Example: with two test checks and one command check, where one test's freshness is Stale,
    /// this returns "2 test runs · 1 command check · 1 to review". Any failed check counts toward
    /// review, and so does any test whose freshness is not yet known (null).
    /// </summary>
    private string MultipleChecksLabel()
    {
        var tests = Result.Checks.Count(check => check.TestEvidence is not null);
        var commands = Result.Checks.Count - tests;
        var stale = Result.Checks.Count(check =>
            !check.Passed
            || (check.TestEvidence is { } evidence
                && Freshness(evidence) != CodingTestFreshness.Fresh));
        return string.Join(" · ", new[]
        {
            tests == 0 ? null : $"{tests} test {(tests == 1 ? "run" : "runs")}",
            commands == 0 ? null : $"{commands} command {(commands == 1 ? "check" : "checks")}",
            stale == 0 ? null : $"{stale} to review"
        }.Where(label => label is not null));
    }

    /// <summary>
    /// Command checks rely only on `Passed`. For test runs, only a `Passed` status consults source
    /// freshness; all other statuses map straight to fixed text, with unknown statuses falling to
    /// "Test result unavailable".
    /// </summary>
    private string CheckLabel(CodingAcceptanceCheck check)
        => check.TestEvidence is not { } test
            ? check.Passed
                ? "Command check passed"
                : "Command check failed"
            : test.Status switch
            {
                CodingTestRunStatus.Passed => Freshness(test) switch
                {
                    CodingTestFreshness.Fresh => "Tests passed",
                    CodingTestFreshness.Stale => "Previous pass · source changed",
                    _ => "Recorded pass · source check needed"
                },
                CodingTestRunStatus.TestFailures => "Tests failed",
                CodingTestRunStatus.NoTests when test.Counts is { Total: > 0, Executed: 0 } => "No tests executed",
                CodingTestRunStatus.NoTests => "No tests discovered",
                CodingTestRunStatus.CommandFailed => "Test command failed",
                CodingTestRunStatus.ArtifactMissing => "Test report missing",
                CodingTestRunStatus.ArtifactInvalid => "Test report unreadable",
                CodingTestRunStatus.Inconsistent => "Test report disagrees with the run",
                CodingTestRunStatus.SourceUnavailable => "Test source unavailable",
                CodingTestRunStatus.SourceChangedDuringTests => "Source changed during tests",
                _ => "Test result unavailable"
            };

    /// <summary>
    /// Returns null ("not known yet") unless the freshness map was read at exactly the
    /// observation's current version. Any watcher event after the read therefore hides the old
    /// answer. A broken observation reports `Unreadable` for every run, and a run id missing from
    /// the map also defaults to `Unreadable`.
    /// </summary>
    private CodingTestFreshness? Freshness(CodingTestEvidence test)
        => _observation?.Broken == true
            ? CodingTestFreshness.Unreadable
            : _observation?.NeedsRebind == true
            ? null
            : _observation is { } observation
              && _checkedVersion == observation.Version
              && _freshness is not null
                ? _freshness.GetValueOrDefault(test.RunId, CodingTestFreshness.Unreadable)
              : null;

    /// <summary>
    /// A null freshness shows as "Checking current source" only while a read is in flight;
    /// otherwise the user is prompted to check.
    /// </summary>
    private string FreshnessLabel(CodingTestEvidence test)
        => Freshness(test) switch
        {
            CodingTestFreshness.Fresh => "Matches current source",
            CodingTestFreshness.Stale => "Source changed since the run",
            CodingTestFreshness.Unreadable => "Current source could not be verified",
            _ => _checking ? "Checking current source" : "Source check needed"
        };

    /// <summary>
    /// These three fields hold the parameter values the current observation was built from.
    /// `OnParametersSetAsync` compares against them to decide whether a full restart is needed.
    /// </summary>
    private CodingAcceptanceResult? _displayedResult;
    private Func<CodingAcceptanceResult, CancellationToken, Task<IReadOnlyList<CodingTestWatchTarget>>>? _watchRoots;
    private Func<CodingAcceptanceResult, CancellationToken, Task<IReadOnlyDictionary<Guid, CodingTestFreshness>>>? _readFreshness;
    private Observation? _observation;
    /// <summary>
    /// Null means no usable read for the current version; an empty map means the read failed, so
    /// every run resolves to `Unreadable`.
    /// </summary>
    private IReadOnlyDictionary<Guid, CodingTestFreshness>? _freshness;
    /// <summary>
    /// The observation version at which `_freshness` was produced; `Freshness` and the debounce
    /// check compare against it.
    /// </summary>
    private int _checkedVersion;
    private int _refreshToken;
    private bool _checking;
    private bool _disposed;
    /// <summary>
    /// Incremented for every artifact request and on every restart; a load only writes its outcome
    /// if its captured number still matches.
    /// </summary>
    private int _artifactRequest;
    /// <summary>
    /// Only one artifact preview exists per card: this run id and `_artifactKind` say which test
    /// section shows it.
    /// </summary>
    private Guid? _artifactRun;
    private ArtifactKind _artifactKind;
    private bool _artifactLoading;
    private string? _artifactError;
    private ArtifactPreview? _artifactPreview;

    /// <summary>
    /// Delegates compare by target and method, so a parent that passes a freshly allocated closure
    /// on each render causes a full restart every time. When the task this returns is incomplete,
    /// Blazor renders once before it finishes, which is when the "checking" state shows.
    /// </summary>
    protected override Task OnParametersSetAsync()
    {
        var tokenChanged = _refreshToken != RefreshToken;
        _refreshToken = RefreshToken;
        if (ReferenceEquals(_displayedResult, Result)
            && _watchRoots == WatchRoots
            && _readFreshness == ReadFreshness)
        {
            if (tokenChanged)
            {
                // `Changed` bumps the version and, if the observation is armed, notifies
                // `OnSourcesChanged`, which then re-reads freshness after the debounce.
                _observation?.Changed();
            }
            return Task.CompletedTask;
        }
        _displayedResult = Result;
        _watchRoots = WatchRoots;
        _readFreshness = ReadFreshness;
        return StartObservingAsync();
    }

    /// <summary>
    /// Disposes any previous observation, which cancels its token, and resets all freshness and
    /// artifact state. It then installs validated watchers off the renderer thread and, if they are
    /// healthy, performs the first freshness read.
    /// </summary>
    private async Task StartObservingAsync()
    {
        _observation?.Dispose();
        _observation = null;
        _freshness = null;
        _checking = false;
        _artifactRun = null;
        // Bumping the counter invalidates any artifact load still running for the previous result.
        _artifactRequest++;
        _artifactLoading = false;
        _artifactError = null;
        _artifactPreview = null;
        // Results without test evidence get no observation at all, so the "Check current source"
        // button is not rendered and freshness is never read.
        if (!Result.Checks.Any(check => check.TestEvidence is not null))
        {
            return;
        }

        var observation = new Observation(Result, ReadFreshness, OnSourcesChanged);
        _observation = observation;
        _checking = true;
        var getRoots = WatchRoots;
        IReadOnlyList<FileSystemWatcher> watchers;
        try
        {
            // `getRoots` is captured before the await so the watcher setup uses the delegate in
            // effect at this moment, even if the parameter changes meanwhile.
            watchers = await Task.Run(
                () => observation.WatchValidatedAsync(getRoots),
                observation.Token);
            // A newer observation or `Dispose` may have taken over during setup. This
            // observation's `Dispose` ran while its `Watchers` list was still empty, so the
            // watchers just returned must be released here.
            if (!IsCurrent(observation))
            {
                foreach (var stale in watchers)
                {
                    stale.Dispose();
                }
                return;
            }

            observation.Watchers = watchers;
            // Setup itself can flag a rebind, for instance when a missing parent directory
            // appears. The card then waits for a user check or a restart instead of reading
            // freshness that no watcher covers.
            if (observation.Broken || observation.NeedsRebind)
            {
                _checking = false;
                return;
            }
        }
        catch (OperationCanceledException) when (observation.Token.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            // Any setup failure, including the two-attempt validation giving up, marks the
            // observation broken, which makes every run display `Unreadable`.
            if (IsCurrent(observation))
            {
                observation.Changed(broken: true);
                _checking = false;
            }
            return;
        }

        await ReadSourceAsync(observation);
    }

    /// <summary>
    /// Handles the button: it does nothing while a read is running, re-reads when the watchers are
    /// still healthy, and otherwise rebuilds the observation and its watchers from scratch.
    /// </summary>
    private Task CheckSourceAsync()
    {
        if (_checking)
        {
            return Task.CompletedTask;
        }
        return _observation is { Broken: false, NeedsRebind: false } observation
            ? ReadSourceAsync(observation)
            : StartObservingAsync();
    }

    /// <summary>
    /// Loads one saved artifact for a run into the shared preview slot. A later request, a restart
    /// or `Dispose` makes this load's outcome be dropped, because each write rechecks both the
    /// observation and the request number.
    /// </summary>
    private async Task ShowArtifactAsync(Guid runId, ArtifactKind kind)
    {
        var read = kind == ArtifactKind.Report ? ReadReport : ReadCommandOutput;
        if (read is null || _observation is not { } observation || !IsCurrent(observation))
        {
            return;
        }

        // Starting a new request clears the previous preview and error, even if they belonged to a
        // different run.
        var request = ++_artifactRequest;
        _artifactRun = runId;
        _artifactKind = kind;
        _artifactLoading = true;
        _artifactError = null;
        _artifactPreview = null;
        var label = kind == ArtifactKind.Report ? "test report" : "command output";
        try
        {
            // The read and the decoding run on the thread pool under the observation's token, so
            // disposing the card cancels them.
            var preview = await Task.Run(async () =>
            {
                var bytes = await read(observation.Result, runId, observation.Token);
                if (bytes is null)
                {
                    return null;
                }
                using var stream = new MemoryStream(bytes, writable: false);
                using var reader = new StreamReader(stream);
                // Reading one character beyond the limit is how truncation is detected. For
                // example, a 70,000-character file fills all 64,001 slots, so the result keeps
                // 64,000 characters and is marked truncated. A file of exactly 64,000 characters
                // gives a count of 64,000 and is not marked truncated.
                var buffer = new char[MaxPreviewCharacters + 1];
                var count = reader.ReadBlock(buffer, 0, buffer.Length);
                return new ArtifactPreview(
                    new string(buffer, 0, Math.Min(MaxPreviewCharacters, count)),
                    count > MaxPreviewCharacters);
            }, observation.Token);
            if (!IsCurrent(observation) || request != _artifactRequest)
            {
                return;
            }
            _artifactPreview = preview;
            if (preview is null)
            {
                // A null byte array from the loader is shown as unavailable or expired, whereas a
                // thrown exception is shown as unreadable.
                _artifactError = $"The saved {label} is unavailable or expired.";
            }
        }
        catch (OperationCanceledException) when (observation.Token.IsCancellationRequested)
        {
        }
        catch
        {
            if (IsCurrent(observation) && request == _artifactRequest)
            {
                _artifactError = $"The saved {label} could not be read.";
            }
        }
        finally
        {
            // Only the latest request may clear the loading flag; otherwise an older load
            // finishing late would re-enable the button during a newer load.
            if (IsCurrent(observation) && request == _artifactRequest)
            {
                _artifactLoading = false;
            }
        }
    }

    /// <summary>
    /// Reads the freshness of every run for the version captured at the start. The answer is
    /// published only if no watcher event arrived meanwhile, and watching is re-armed only when at
    /// least one run is Fresh.
    /// </summary>
    private async Task ReadSourceAsync(Observation observation)
    {
        if (!IsCurrent(observation))
        {
            return;
        }
        // Without working watchers, freshness could not be kept current after a read, so no read
        // is attempted.
        if (observation.Broken || observation.NeedsRebind || observation.Watchers.Count == 0)
        {
            _checking = false;
            return;
        }

        var version = observation.Version;
        _checking = true;
        // Clearing the map makes the labels fall back to "Checking current source" while the read
        // runs.
        _freshness = null;
        try
        {
            var values = await Task.Run(
                () => observation.Read(observation.Result, observation.Token),
                observation.Token);
            // If the version moved during the read, the result is discarded and `_freshness` stays
            // null, so the labels show that a check is needed.
            if (IsCurrent(observation)
                && version == observation.Version
                && !observation.Broken
                && !observation.NeedsRebind)
            {
                _checkedVersion = version;
                _freshness = values;
                // Arming makes the next watcher event call back into this component. When no run
                // is Fresh, later changes still bump the version but trigger no callback.
                if (values.Values.Contains(CodingTestFreshness.Fresh))
                {
                    observation.Arm(version);
                }
            }
        }
        catch (OperationCanceledException) when (observation.Token.IsCancellationRequested)
        {
        }
        catch
        {
            if (IsCurrent(observation) && version == observation.Version)
            {
                _checkedVersion = version;
                // An empty map, rather than null, makes `Freshness` return `Unreadable` for every
                // run at this version instead of "check needed".
                _freshness = new Dictionary<Guid, CodingTestFreshness>();
            }
        }
        finally
        {
            if (IsCurrent(observation))
            {
                _checking = false;
            }
        }
    }

    /// <summary>
    /// Called from the `FileSystemWatcher` event threads through `Observation.Changed`. The
    /// returned task is not awaited, so the watcher thread does not block.
    /// </summary>
    private void OnSourcesChanged(Observation observation)
    {
        _ = QueueSourceCheckAsync(observation);
    }

    /// <summary>
    /// Marshals onto the renderer and re-renders immediately, so labels drop to "check needed". It
    /// then debounces for 300 ms before a single re-read or restart. Cancellation of this
    /// observation and `ObjectDisposedException` are swallowed.
    /// </summary>
    private async Task QueueSourceCheckAsync(Observation observation)
    {
        try
        {
            await InvokeAsync(async () =>
            {
                if (!IsCurrent(observation))
                {
                    return;
                }
                StateHasChanged();
                if (observation.Broken)
                {
                    return;
                }
                // Waiting on the observation's token means disposal or replacement cancels the
                // debounce and ends up in the swallowed cancellation catch.
                await Task.Delay(300, observation.Token);
                // Events arriving during an in-flight read do not start a second one. A version
                // equal to the checked one means there is nothing new to read.
                if (!IsCurrent(observation) || _checking || observation.Version == _checkedVersion)
                {
                    return;
                }
                // A rebind means the watched paths themselves changed, so the watchers are rebuilt
                // rather than trusted for a plain re-read.
                if (observation.NeedsRebind)
                {
                    await StartObservingAsync();
                }
                else
                {
                    await ReadSourceAsync(observation);
                }
                if (!_disposed)
                {
                    StateHasChanged();
                }
            });
        }
        catch (OperationCanceledException) when (observation.Token.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Every continuation that writes component state passes through this check, so results for a
    /// replaced or disposed observation are dropped.
    /// </summary>
    private bool IsCurrent(Observation observation)
        => !_disposed && ReferenceEquals(_observation, observation);

    /// <summary>
    /// Setting `_disposed` first makes `IsCurrent` false for any continuation that resumes after
    /// the observation's token is cancelled.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _observation?.Dispose();
    }

    /// <summary>
    /// Sequence numbers are fixed literals for each call site, which the renderer's diff uses to
    /// match frames between renders. Numbers 28–144 are used by `BuildTestEvidence`, so the frames
    /// after that call in the check loop continue at 145.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "sess-verification");
        builder.AddAttribute(2, "aria-label", Title);
        builder.OpenElement(3, "summary");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "role", "status");
        builder.AddContent(6, Title);
        builder.AddMarkupContent(7, " · ");
        builder.AddContent(8, Overview);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "sess-verification__body");
        // The button exists only when the result had test evidence. Blazor omits the `disabled`
        // attribute when `_checking` is false.
        if (_observation is not null)
        {
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "sess-btn");
            builder.AddAttribute(15, "disabled", _checking);
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckSourceAsync));
            builder.AddContent(17, "Check current source");
            builder.CloseElement();
        }
        if (Result.Checks.Count == 0)
        {
            builder.OpenElement(18, "p");
            builder.AddContent(19, Result.Summary);
            builder.CloseElement();
        }
        foreach (var check in Result.Checks)
        {
            builder.OpenElement(20, "section");
            builder.AddAttribute(21, "class", "sess-verification__check");
            builder.AddAttribute(22, "aria-label", check.Name);
            builder.OpenElement(23, "p");
            builder.OpenElement(24, "strong");
            builder.AddContent(25, check.Name);
            builder.CloseElement();
            builder.AddMarkupContent(26, " · ");
            builder.AddContent(27, CheckLabel(check));
            builder.CloseElement();
            if (check.TestEvidence is { } test)
            {
                BuildTestEvidence(builder, test);
            }
            // A timeout takes precedence over the exit code in the displayed text.
            if (check.ExitCode.HasValue || check.TimedOut)
            {
                builder.OpenElement(145, "p");
                builder.AddAttribute(146, "class", "sess-muted");
                builder.AddContent(147, check.TimedOut ? "Process timed out" : $"Exit code {check.ExitCode}");
                builder.CloseElement();
            }
            // Raw command output is shown inline only for plain command checks; test runs offer
            // their saved output through the artifact buttons instead.
            if (check.TestEvidence is null && !string.IsNullOrWhiteSpace(check.Evidence))
            {
                builder.OpenElement(148, "details");
                builder.AddMarkupContent(149, "<summary>Command output</summary>\n                        ");
                builder.OpenElement(150, "pre");
                builder.AddAttribute(151, "class", "sc-pre");
                builder.AddContent(152, check.Evidence);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one test run's freshness, counts, recorded command and source facts, failures, and
    /// artifact buttons. The shared preview appears only under the run that `_artifactRun` names.
    /// </summary>
    private void BuildTestEvidence(RenderTreeBuilder builder, CodingTestEvidence test)
    {
        builder.OpenElement(28, "p");
        builder.AddAttribute(29, "class", "sess-muted");
        builder.AddContent(30, FreshnessLabel(test));
        builder.AddMarkupContent(31, " · ");
        // Any report kind other than `Trx` is labelled JUnit.
        builder.AddContent(32, test.ReportKind == CodingTestReportKind.Trx ? "TRX" : "JUnit");
        builder.CloseElement();
        if (test.Counts is { } counts)
        {
            builder.OpenElement(33, "p");
            builder.AddContent(34, counts.Total);
            builder.AddMarkupContent(35, " total · ");
            builder.AddContent(36, counts.Executed);
            builder.AddMarkupContent(37, " executed · ");
            builder.AddContent(38, counts.Passed);
            builder.AddMarkupContent(39, " passed · ");
            builder.AddContent(40, counts.Failed);
            builder.AddMarkupContent(41, " failed · ");
            builder.AddContent(42, counts.Errors);
            builder.AddMarkupContent(43, " errors · ");
            builder.AddContent(44, counts.Skipped);
            builder.AddContent(45, " skipped");
            builder.CloseElement();
        }
        // A passing run never shows its message; every other status shows a message when one is
        // present.
        if (test.Status != CodingTestRunStatus.Passed && !string.IsNullOrWhiteSpace(test.Message))
        {
            builder.OpenElement(46, "p");
            builder.AddContent(47, test.Message);
            builder.CloseElement();
        }

        builder.OpenElement(48, "dl");
        builder.AddAttribute(49, "class", "sess-verification__facts");
        if (test.Command is { } command)
        {
            builder.AddMarkupContent(50, "<dt>Executable</dt>");
            builder.OpenElement(51, "dd");
            builder.OpenElement(52, "code");
            builder.AddContent(53, command.Executable);
            builder.CloseElement();
            builder.CloseElement();
            if (command.Arguments.Any())
            {
                builder.AddMarkupContent(54, "<dt>Arguments</dt>");
                builder.OpenElement(55, "dd");
                builder.OpenElement(56, "code");
                builder.AddAttribute(57, "class", "sess-verification__args");
                builder.AddContent(58, string.Join("\n", command.Arguments));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(59, "<dt>Working folder</dt>");
            builder.OpenElement(60, "dd");
            builder.AddContent(61, command.WorkingDirectory);
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n                            ");
            builder.AddMarkupContent(63, "<dt>Environment fingerprint</dt>");
            builder.OpenElement(64, "dd");
            builder.OpenElement(65, "code");
            builder.AddContent(66, command.EnvironmentFingerprint);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (test.Source is { } source)
        {
            builder.AddMarkupContent(67, "<dt>Recorded source</dt>");
            builder.OpenElement(68, "dd");
            builder.AddContent(69, source.Reference ?? "Detached HEAD");
            builder.AddMarkupContent(70, " · ");
            builder.OpenElement(71, "code");
            builder.AddContent(72, source.Revision ?? "No commit");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n                            ");
            builder.AddMarkupContent(74, "<dt>Checkout identity</dt>");
            builder.OpenElement(75, "dd");
            builder.OpenElement(76, "code");
            builder.AddContent(77, source.CheckoutIdentity);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n                            ");
            builder.AddMarkupContent(79, "<dt>Content fingerprint</dt>");
            builder.OpenElement(80, "dd");
            builder.OpenElement(81, "code");
            builder.AddContent(82, source.ContentSha256);
            builder.CloseElement();
            builder.CloseElement();
        }
        // The post-command source is listed only when it differs from the recorded source,
        // signalling that the command altered the checkout.
        if (test.SourceAfter is { } after && after != test.Source)
        {
            builder.AddMarkupContent(83, "<dt>Source after command</dt>");
            builder.OpenElement(84, "dd");
            builder.AddContent(85, after.Reference ?? "Detached HEAD");
            builder.AddMarkupContent(86, " · ");
            builder.OpenElement(87, "code");
            builder.AddContent(88, after.Revision ?? "No commit");
            builder.CloseElement();
            builder.AddMarkupContent(89, " · ");
            builder.OpenElement(90, "code");
            builder.AddContent(91, after.ContentSha256);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(92, "<dt>Finished</dt>");
        builder.OpenElement(93, "dd");
        builder.OpenElement(94, "time");
        // The machine-readable attribute carries the UTC round-trip ("O") form, while the visible
        // text is the short local date and time ("g").
        builder.AddAttribute(95, "datetime", test.FinishedUtc.ToString("O"));
        builder.AddContent(96, test.FinishedUtc.ToLocalTime().ToString("g"));
        builder.CloseElement();
        builder.CloseElement();
        if (test.Duration is { } duration)
        {
            builder.AddMarkupContent(97, "<dt>Duration</dt>");
            builder.OpenElement(98, "dd");
            builder.AddContent(99, ToolCallSummary.FormatElapsed(duration));
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(test.RawReportSha256))
        {
            builder.AddMarkupContent(100, "<dt>Report fingerprint</dt>");
            builder.OpenElement(101, "dd");
            builder.OpenElement(102, "code");
            builder.AddContent(103, test.RawReportSha256);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(test.CommandOutputSha256))
        {
            builder.AddMarkupContent(104, "<dt>Command output fingerprint</dt>");
            builder.OpenElement(105, "dd");
            builder.OpenElement(106, "code");
            builder.AddContent(107, test.CommandOutputSha256);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (test.Failures.Count > 0)
        {
            builder.OpenElement(108, "ul");
            builder.AddAttribute(109, "aria-label", "Reported test failures");
            foreach (var failure in test.Failures)
            {
                builder.OpenElement(110, "li");
                builder.OpenElement(111, "strong");
                builder.AddContent(112, failure.Kind);
                builder.AddMarkupContent(113, " · ");
                builder.AddContent(114, failure.Name);
                builder.CloseElement();
                // The path and optional ":line" suffix sit inside `bdi` so that text direction in
                // the surrounding content does not reorder them.
                if (!string.IsNullOrEmpty(failure.File))
                {
                    builder.OpenElement(115, "span");
                    builder.AddMarkupContent(116, " · ");
                    builder.OpenElement(117, "bdi");
                    builder.AddContent(118, failure.File);
                    builder.AddContent(119, failure.Line is { } line ? $":{line}" : "");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(failure.Message))
                {
                    builder.OpenElement(120, "p");
                    builder.AddContent(121, failure.Message);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // A button appears only when a loader delegate was supplied and the run recorded an
        // artifact id.
        if (ReadReport is not null && !string.IsNullOrEmpty(test.ReportArtifactId))
        {
            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "type", "button");
            builder.AddAttribute(124, "class", "sess-btn");
            // A button is disabled only while its own run and kind are loading; other runs'
            // buttons stay clickable and would supersede the pending request.
            builder.AddAttribute(125, "disabled",
                _artifactLoading && _artifactRun == test.RunId && _artifactKind == ArtifactKind.Report);
            builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => ShowArtifactAsync(test.RunId, ArtifactKind.Report)));
            builder.AddContent(127, "View report");
            builder.CloseElement();
        }
        if (ReadCommandOutput is not null && !string.IsNullOrEmpty(test.CommandOutputArtifactId))
        {
            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "type", "button");
            builder.AddAttribute(130, "class", "sess-btn");
            builder.AddAttribute(131, "disabled",
                _artifactLoading && _artifactRun == test.RunId && _artifactKind == ArtifactKind.CommandOutput);
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => ShowArtifactAsync(test.RunId, ArtifactKind.CommandOutput)));
            builder.AddContent(133, "View command output");
            builder.CloseElement();
        }
        if (_artifactRun == test.RunId)
        {
            if (_artifactLoading)
            {
                builder.AddMarkupContent(134, "<p role=\"status\">Reading saved evidence…</p>");
            }
            if (_artifactError is not null)
            {
                builder.OpenElement(135, "p");
                builder.AddAttribute(136, "class", "sess-error");
                builder.AddAttribute(137, "role", "alert");
                builder.AddContent(138, _artifactError);
                builder.CloseElement();
            }
            if (_artifactPreview is { } preview)
            {
                builder.OpenElement(139, "section");
                builder.AddAttribute(140, "aria-label",
                    _artifactKind == ArtifactKind.Report ? "Raw test report preview" : "Command output preview");
                if (preview.Truncated)
                {
                    // This text repeats the value of `MaxPreviewCharacters`.
                    builder.AddMarkupContent(141, "<p class=\"sess-muted\">Showing the first 64,000 characters.</p>");
                }
                builder.OpenElement(142, "pre");
                builder.AddAttribute(143, "class", "sc-pre");
                builder.AddContent(144, preview.Text);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }

    /// <summary>
    /// Holds one result's watchers, cancellation lifetime and change version. Watcher threads call
    /// `Changed`, while the renderer reads `Version`, `Broken` and `NeedsRebind`, which is why the
    /// flags are integers accessed through `Interlocked` and `Volatile`.
    /// </summary>
    private sealed class Observation : IDisposable
    {
        private readonly CancellationTokenSource _lifetime = new();
        private readonly Action<Observation> _notify;
        /// <summary>
        /// `_version` increases on every change. The `_broken` and `_needsRebind` flags are only
        /// ever set, never cleared, so recovering requires a new `Observation`. `_armed` is a
        /// one-shot permission to notify the component.
        /// </summary>
        private int _version;
        private int _broken;
        private int _armed;
        private int _needsRebind;

        public CodingAcceptanceResult Result { get; }
        public Func<CodingAcceptanceResult, CancellationToken, Task<IReadOnlyDictionary<Guid, CodingTestFreshness>>> Read { get; }
        /// <summary>
        /// Stays empty until the component assigns the validated watchers; `Dispose` releases only
        /// what is in this list.
        /// </summary>
        public IReadOnlyList<FileSystemWatcher> Watchers { get; set; } = Array.Empty<FileSystemWatcher>();
        public CancellationToken Token { get; }
        public int Version => Volatile.Read(ref _version);
        public bool Broken => Volatile.Read(ref _broken) != 0;
        public bool NeedsRebind => Volatile.Read(ref _needsRebind) != 0;

        public Observation(
            CodingAcceptanceResult result,
            Func<CodingAcceptanceResult, CancellationToken, Task<IReadOnlyDictionary<Guid, CodingTestFreshness>>> read,
            Action<Observation> notify)
        {
            Result = result;
            Read = read;
            _notify = notify;
            Token = _lifetime.Token;
        }

        /// <summary>
        /// Ignored after cancellation. Otherwise it sets the requested flags, bumps the version,
        /// and calls the notify callback at most once per `Arm`, because the exchange clears
        /// `_armed` atomically.
        /// </summary>
        public void Changed(bool broken = false, bool rebind = false)
        {
            if (Token.IsCancellationRequested)
            {
                return;
            }
            if (broken)
            {
                Interlocked.Exchange(ref _broken, 1);
            }
            if (rebind)
            {
                Interlocked.Exchange(ref _needsRebind, 1);
            }
            Interlocked.Increment(ref _version);
            if (Interlocked.Exchange(ref _armed, 0) != 0)
            {
                _notify(this);
            }
        }

        /// <summary>
        /// Arming first and then re-checking closes a gap: a change that landed after the read's
        /// version check, but before `_armed` was set, found nothing armed. When that happened,
        /// `Changed` is raised here so that the notification still occurs.
        /// </summary>
        public void Arm(int version)
        {
            Volatile.Write(ref _armed, 1);
            if (Version != version || Broken || NeedsRebind)
            {
                Changed();
            }
        }

        /// <summary>
        /// Discovers the targets, watches them, then discovers again to confirm that nothing
        /// changed while the watchers were being created. Example: the first discovery finds {A, B}
        /// and the second finds {A, B, C}; those watchers are disposed and the loop retries with
        /// {A, B, C}, which succeeds if a third discovery still matches. After two mismatches it
        /// gives up with an `IOException`.
        /// </summary>
        public async Task<IReadOnlyList<FileSystemWatcher>> WatchValidatedAsync(
            Func<CodingAcceptanceResult, CancellationToken, Task<IReadOnlyList<CodingTestWatchTarget>>> discover)
        {
            // Set comparison relies on the equality defined by `CodingTestWatchTarget`.
            var expected = (await discover(Result, Token)).ToHashSet();
            for (var attempt = 0; attempt < 2; attempt++)
            {
                Token.ThrowIfCancellationRequested();
                var watchers = Watch(expected);
                var verified = false;
                try
                {
                    var observed = (await discover(Result, Token)).ToHashSet();
                    Token.ThrowIfCancellationRequested();
                    verified = expected.SetEquals(observed);
                    if (verified)
                    {
                        return watchers;
                    }
                    expected = observed;
                }
                finally
                {
                    if (!verified)
                    {
                        foreach (var watcher in watchers)
                        {
                            watcher.Dispose();
                        }
                    }
                }
            }
            throw new IOException("The test dependencies changed while setting up source checks.");
        }

        /// <summary>
        /// Creates the watchers for a set of targets and returns them all, or disposes every
        /// watcher already created and rethrows if any step fails.
        /// </summary>
        private IReadOnlyList<FileSystemWatcher> Watch(IReadOnlyCollection<CodingTestWatchTarget> targets)
        {
            // An empty target set would leave freshness impossible to observe, so it is treated as
            // an error and the observation becomes broken.
            if (targets.Count == 0)
            {
                throw new IOException("The checkout cannot be watched.");
            }
            var watchers = new List<FileSystemWatcher>();
            // Event paths are compared case-insensitively on Windows and exactly elsewhere.
            var comparer = OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal;
            var observedDirectories = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // Watches a directory's own name inside its parent, so creating, deleting or
                // renaming the directory flags a rebind. A root directory has no parent and is
                // skipped, and each directory is registered only once.
                void AddDirectory(string directory)
                {
                    if (observedDirectories.Add(directory)
                        && Directory.GetParent(directory) is { } parent)
                    {
                        Add(parent.FullName, recursive: false, exactPath: directory, rebind: true, namesOnly: true);
                    }
                }

                // Finds the nearest existing ancestor and watches the first missing path segment
                // beneath it. For example, for `/repo/gen/out/a.txt` with no `/repo/gen`, it walks
                // up to `/repo` and watches for the name `gen`. Any matching event on a file
                // target flags a rebind.
                void AddFile(string file)
                {
                    var containing = file;
                    string? directory = null;
                    // The loop stops at the first existing directory. `containing` ends up as the
                    // file itself when its directory exists, or as the highest missing segment
                    // otherwise.
                    while ((directory = Path.GetDirectoryName(containing)) is not null
                           && !Directory.Exists(directory))
                    {
                        containing = directory;
                    }
                    if (directory is null)
                    {
                        throw new IOException("The test dependency cannot be watched.");
                    }
                    AddDirectory(directory);
                    // `exact` is true when a missing ancestor is being watched instead of the
                    // file; that case needs only name events, not content events.
                    var exact = !comparer.Equals(file, containing);
                    Add(directory, recursive: false, exactPath: containing, rebind: true, namesOnly: exact);
                    // If the missing segment turns out to exist already as a directory, the path
                    // changed during setup, so a rebind is flagged immediately.
                    if (exact && Directory.Exists(containing))
                    {
                        Changed(rebind: true);
                    }
                }

                // `exactPath` limits reported events to a single path. `rebind` decides whether a
                // match means the watched paths themselves changed. `namesOnly` drops content and
                // attribute notifications.
                void Add(string root, bool recursive, string? exactPath = null, bool rebind = false, bool namesOnly = false)
                {
                    var filter = exactPath is null ? "*" : Path.GetFileName(exactPath);
                    // A name containing wildcard characters or a backslash would be read as a
                    // pattern by the watcher, so it falls back to "*" and the handler filters by
                    // full path instead.
                    if (filter.IndexOfAny(new[] { '*', '?', '\\' }) >= 0)
                    {
                        filter = "*";
                    }
                    var filters = NotifyFilters.FileName | NotifyFilters.DirectoryName;
                    if (!namesOnly)
                    {
                        filters |= NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                    }
                    var watcher = new FileSystemWatcher(root, filter)
                    {
                        IncludeSubdirectories = recursive,
                        NotifyFilter = filters
                    };
                    // The watcher is listed before its events are enabled, so the catch block
                    // still disposes it if enabling fails.
                    watchers.Add(watcher);
                    void Handler(object _, FileSystemEventArgs e)
                    {
                        var path = e.FullPath;
                        if (exactPath is null || comparer.Equals(path, exactPath))
                        {
                            Changed(rebind: rebind);
                        }
                    }
                    watcher.Changed += Handler;
                    watcher.Created += Handler;
                    watcher.Deleted += Handler;
                    // A rename counts when either the old or the new path is the watched one.
                    watcher.Renamed += (_, e) =>
                    {
                        if ((exactPath is null
                                || comparer.Equals(e.OldFullPath, exactPath)
                                || comparer.Equals(e.FullPath, exactPath)))
                        {
                            Changed(rebind: rebind);
                        }
                    };
                    // An error event, such as an overflow of the watcher's internal buffer, means
                    // events may have been lost, so freshness can no longer be trusted.
                    watcher.Error += (_, _) => Changed(broken: true);
                    watcher.EnableRaisingEvents = true;
                }

                foreach (var target in targets)
                {
                    Token.ThrowIfCancellationRequested();
                    // Trimming a trailing separator makes `Directory.GetParent` return the real
                    // parent and lets event paths compare equal.
                    var path = Path.TrimEndingDirectorySeparator(target.Path);
                    // Directory targets get a name watch in their parent plus a recursive watch
                    // over their contents. Content changes there bump the version without
                    // requesting a rebind.
                    if (target.IsDirectory)
                    {
                        AddDirectory(path);
                        Add(path, recursive: true);
                    }
                    else
                    {
                        AddFile(path);
                    }
                }
                return watchers;
            }
            catch
            {
                foreach (var watcher in watchers)
                {
                    watcher.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Cancelling first makes late `Changed` calls return early and wakes pending awaits before
        /// the watchers and the token source are released.
        /// </summary>
        public void Dispose()
        {
            _lifetime.Cancel();
            foreach (var watcher in Watchers)
            {
                watcher.Dispose();
            }
            _lifetime.Dispose();
        }
    }
}
