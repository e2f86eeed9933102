/*
 * Plans, writes and starts a helper that rebuilds the running app from its source checkout and
 * reopens it, optionally after merging verified self-improvement branches first. Plan looks at
 * where the executable runs and picks a build layout: a macOS bundle, a Windows bin folder or a
 * .build script folder. If none fits, it returns a refusal. MergeVerifiedAsync merges backlog
 * items and stores their bindings and selection flags in fields, which WriteRelaunchScript reads
 * afterwards on the same instance to emit source and repair checks. WriteRelaunchScript persists a
 * JSON status under a cross-process lock file. It then writes a PowerShell or bash helper that
 * waits for this process to exit, builds, verifies, installs, hashes the artifacts and restarts,
 * and StartRelaunchTracked launches that helper. ReadStatus and AbortPreparedAsync read and
 * finalize the same status file.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

/// <summary>
/// Merge results and selection flags live in instance fields, so merging and script writing must
/// use the same instance, in that order, for the generated script to check the merged repairs.
/// </summary>
public sealed class MileVanRebuild
{
    /// <summary>
    /// Windows helper name; StartRelaunchTracked runs any script whose name differs from
    /// MacScriptName through PowerShell.
    /// </summary>
    public const string ScriptName = "relaunch.ps1";
    /// <summary>
    /// StartRelaunchTracked recognizes the macOS helper only by comparing the file name with this
    /// constant, so WriteMacRelaunchScript must keep writing to this name.
    /// </summary>
    public const string MacScriptName = "relaunch.sh";
    /// <summary>
    /// Status document shared by this class and the generated scripts, which rewrite it in place
    /// with exit codes, timestamps and artifact hashes.
    /// </summary>
    public const string StatusName = "relaunch.json";
    /// <summary>
    /// Log that both helpers append to; its path is also recorded in the status.
    /// </summary>
    public const string LogName = "relaunch.log";

    /// <summary>
    /// Python run with the previous executable path as argv[1]. It lists every process as pid and
    /// command and exits 1 if any command column equals that path exactly, 0 if none does, and 2 if
    /// ps fails. The bash caller treats only 0 as "not running", so an inventory that cannot be
    /// read counts as running. Example: the line " 412 /X.app/Contents/MacOS/x" splits into ["412",
    /// "/X.app/Contents/MacOS/x"], which matches that argument and gives exit 1.
    /// </summary>
    internal const string TargetProcessInventory = """
        import subprocess,sys
        try: lines=subprocess.check_output(['/bin/ps','-axo','pid=,comm='],text=True).splitlines()
        except Exception: sys.exit(2)
        sys.exit(1 if any(len(parts:=line.strip().split(None,1))==2 and parts[1]==sys.argv[1] for line in lines) else 0)
        """;

    /// <summary>
    /// Python that starts the rebuilt executable (argv[2]) in a new session and polls every 0.1 s
    /// for up to 45 s for startup-&lt;attemptId&gt;.json beside the status file. The
    /// acknowledgement counts only if its attemptId, processId and artifactHashes all match; then
    /// it is merged into the status atomically (temp file, fsync, os.replace) and the script exits
    /// 0. Parse errors are ignored and retried, so a half-written acknowledgement does not fail the
    /// launch. Without an acknowledgement the child is terminated, then killed, waiting 10 s each;
    /// exit 128 means not acknowledged, 129 means the child could not be stopped.
    /// </summary>
    internal const string MacStartupSupervisor = """
        import datetime,json,os,pathlib,subprocess,sys,tempfile,time
        path=pathlib.Path(sys.argv[1]); data=json.loads(path.read_text()); ack=path.parent/('startup-'+data['attemptId']+'.json')
        child=subprocess.Popen([sys.argv[2]],stdin=subprocess.DEVNULL,start_new_session=True)
        deadline=time.monotonic()+45
        while child.poll() is None and time.monotonic()<deadline:
            try:
                ready=json.loads(ack.read_text())
                if ready.get('attemptId')==data['attemptId'] and ready.get('processId')==child.pid and ready.get('artifactHashes')==data.get('artifactHashes'):
                    data.update(startupAcknowledgedAtUtc=ready['acknowledgedAtUtc'],startedProcessId=child.pid,buildExitCode=0,finishedUtc=datetime.datetime.now(datetime.timezone.utc).isoformat())
                    with tempfile.NamedTemporaryFile(mode='w',dir=path.parent,delete=False) as output:
                        json.dump(data,output); output.flush(); os.fsync(output.fileno()); temporary=output.name
                    os.replace(temporary,path); sys.exit(0)
            except Exception: pass
            time.sleep(.1)
        if child.poll() is None:
            child.terminate()
            try: child.wait(timeout=10)
            except subprocess.TimeoutExpired:
                child.kill()
                try: child.wait(timeout=10)
                except subprocess.TimeoutExpired: sys.exit(129)
        sys.exit(128)
        """;

    private readonly MileVanDataPaths _paths;
    /// <summary>
    /// Called on every use instead of being captured once, so Plan sees the current RepositoryRoot
    /// setting.
    /// </summary>
    private readonly Func<SelfImprovementOptions> _options;
    private readonly ISelfImprovementBacklog _backlog;
    private readonly Microsoft.Extensions.Logging.ILogger? _logger;
    /// <summary>
    /// Optional override; when null, ExecutablePath falls back to the current process path.
    /// </summary>
    private readonly string? _executablePath;
    /// <summary>
    /// Optional override; when null, BaseDirectory falls back to AppContext.BaseDirectory.
    /// </summary>
    private readonly string? _baseDirectory;
    /// <summary>
    /// Validated in the constructor, so an invalid product fails construction rather than planning.
    /// </summary>
    private readonly NativeRebuildProduct _product;

    public MileVanRebuild(
        MileVanDataPaths paths,
        Func<SelfImprovementOptions> options,
        ISelfImprovementBacklog backlog,
        Microsoft.Extensions.Logging.ILogger? logger = null,
        string? executablePath = null,
        string? baseDirectory = null,
        NativeRebuildProduct? nativeProduct = null)
    {
        _paths = paths;
        _options = options;
        _backlog = backlog;
        _logger = logger;
        _executablePath = executablePath;
        _baseDirectory = baseDirectory;
        // A missing product defaults to NativeRebuildProduct.Code before validation.
        _product = ValidateProduct(nativeProduct ?? NativeRebuildProduct.Code);
        // Starts empty, so scripts written without a prior merge contain no source or repair
        // checks.
        _mergedBindings = Array.Empty<InstalledRepairBinding>();
    }

    /// <summary>
    /// Returns the validated instance so the check can sit inside the field assignment expression.
    /// </summary>
    private static NativeRebuildProduct ValidateProduct(NativeRebuildProduct product)
    {
        product.Validate();
        return product;
    }
    /// <summary>
    /// Yields an empty string when no process path is known; Plan rejects that with
    /// IsNullOrWhiteSpace.
    /// </summary>
    private string ExecutablePath => _executablePath ?? Environment.ProcessPath ?? "";
    private string BaseDirectory => _baseDirectory ?? AppContext.BaseDirectory;
    /// <summary>
    /// These three paths are recomputed from the profile's self-improvement directory on every
    /// access.
    /// </summary>
    public string ScriptPath => Path.Combine(_paths.SelfImprovementDirectory, ScriptName);
    public string StatusPath => Path.Combine(_paths.SelfImprovementDirectory, StatusName);
    public string LogPath => Path.Combine(_paths.SelfImprovementDirectory, LogName);

    /// <summary>
    /// Never throws for an unsuitable layout; it returns a plan with Possible false and a reason.
    /// The caller supplies isWindows, so both branches can be chosen regardless of the actual OS.
    /// </summary>
    public RebuildPlan Plan(bool isWindows = true)
    {
        // A null root means no checkout could be resolved from the setting or the base directory.
        var root = MileVanSourceRepository.Resolve(_options().RepositoryRoot, BaseDirectory);
        if (root is null)
            return Impossible("The Lanverel Code source repository was not found, so there is nothing to rebuild from.");
        var exe = ExecutablePath;
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            return Impossible("The running executable could not be located.");
        // Containment checks use the base directory, not the executable's own folder.
        var exeDir = Path.GetFullPath(BaseDirectory);

        if (!isWindows)
        {
            // Expected checkout Debug output; a process started from exactly this bundle is
            // rebuilt in place.
            var appsDir = Path.Combine(root, _product.Project, "bin", "Debug", "net11.0-macos", "osx-arm64");
            var installedAppBinary = Path.Combine(appsDir, _product.BundleName, "Contents", "MacOS", _product.ExecutableName);
            var buildScript = Path.Combine(root, "scripts", _product.BuildScript);
            if (!File.Exists(buildScript))
                return Impossible("The native macOS build script is missing from this source checkout.");
            // Any other location is treated as an installed bundle, which is accepted only under
            // the stricter checks below.
            if (!string.Equals(Path.GetFullPath(exe), installedAppBinary, StringComparison.Ordinal) ||
                !IsUnder(exeDir, Path.Combine(appsDir, _product.BundleName, "Contents")))
            {
                // Walks up from the executable: /Apps/X.app/Contents/MacOS/x gives MacOS, then
                // /Apps/X.app/Contents, then /Apps/X.app.
                var bundleMacOs = Path.GetDirectoryName(Path.GetFullPath(exe));
                var bundleContents = bundleMacOs is null ? null : Path.GetDirectoryName(bundleMacOs);
                var installedBundle = bundleContents is null ? null : Path.GetDirectoryName(bundleContents);
                // An installed bundle needs an explicitly configured checkout and a recognized
                // repository. It also needs the product's executable name, the MacOS/Contents/.app
                // shape, an Info.plist, a base directory inside Contents, and a bundle directory
                // that is not a symbolic link.
                if (string.IsNullOrWhiteSpace(_options().RepositoryRoot)
                    || !MileVanSourceRepository.IsMileVanRepository(root)
                    || Path.GetFileName(exe) != _product.ExecutableName
                    || Path.GetFileName(bundleMacOs) != "MacOS"
                    || Path.GetFileName(bundleContents) != "Contents"
                    || installedBundle is null
                    || !installedBundle.EndsWith(".app", StringComparison.Ordinal)
                    || !File.Exists(Path.Combine(bundleContents!, "Info.plist"))
                    || !IsUnder(exeDir, bundleContents!)
                    || new DirectoryInfo(installedBundle).LinkTarget is not null)
                {
                    return Impossible(
                        "Build and relaunch requires the native macOS Debug bundle or an installed native bundle "
                        + "with an explicitly configured source checkout.");
                }
                // Installed-bundle plan: the build writes to a fresh, unique staging folder, and
                // the script swaps it into InstallBundlePath only after verification.
                return new RebuildPlan(true,
                    "Builds and verifies an isolated native macOS artifact, backs up this installed bundle, " +
                    "replaces it after exit and reopens the same profile.",
                    root, exe, "macos-appkit", "/bin/bash", new[] { buildScript })
                {
                    InstallBundlePath = installedBundle,
                    StagingArtifactsPath = Path.Combine(_paths.SelfImprovementDirectory, "artifacts", Guid.NewGuid().ToString("N"))
                };
            }
            // In-place plan: the build script rebuilds the Debug bundle the app is already running
            // from.
            return new RebuildPlan(true,
                "Rebuilds, signs and verifies the native macOS app, then reopens it with the same profile.",
                root, exe, "macos-appkit", "/bin/bash", new[] { buildScript });
        }

        // On Windows, the build output must sit inside the checkout, or rebuilding would not touch
        // the running copy.
        if (!IsUnder(exeDir, root))
            return Impossible($"Lanverel Code is running from {exeDir}, outside the source checkout {root}, so a rebuild would not replace this build.");

        // The runtime identifier is the first path segment starting with "win-"; for
        // ...\Debug\net11.0-windows10.0.19041.0\win-arm64 it is "win-arm64", and it defaults to
        // win-x64.
        var rid = exeDir.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .FirstOrDefault(s => s.StartsWith("win-", StringComparison.OrdinalIgnoreCase)) ?? "win-x64";

        // Output under the project's bin folder is rebuilt with dotnet build, with the listed XAML
        // compilation properties turned off.
        if (IsUnder(exeDir, Path.Combine(root, _product.Project, "bin")))
            return new RebuildPlan(true,
                "Rebuilds with dotnet build, the same command the VS Code \"Lanverel Code App (Windows)\" task uses.",
                root, exe, "bin", "dotnet",
                new[]
                {
                    "build", Path.Combine(root, _product.Project, _product.Project + ".csproj"),
                    "-f", "net11.0-windows10.0.19041.0", "-c", "Debug",
                    "/property:GenerateFullPaths=true", "/property:UseXamlPreCompilation=false",
                    "/property:XamlPreCompilationEnabled=false", "/property:MauiEnableXamlCTask=false",
                    "/consoleloggerparameters:NoSummary",
                });

        // Output under .build is rebuilt by the PowerShell build script, passing the product's app
        // name and the runtime identifier.
        if (IsUnder(exeDir, Path.Combine(root, ".build")))
            return new RebuildPlan(true,
                "Rebuilds with scripts/Build-LanverelWindowsDebug.ps1 (native MSBuild) into the .build folder " +
                "this build runs from.",
                root, exe, "script", "pwsh",
                new[]
                {
                    "-NoProfile", "-File", Path.Combine(root, "scripts", "Build-LanverelWindowsDebug.ps1"),
                    "-App", _product.WindowsApp, "-RuntimeIdentifier", rid,
                });

        return Impossible($"Lanverel Code is running from {exeDir}, which is not a known build output of the " +
            $"checkout (MileVan.App/bin or .build).");

        // Refusals carry layout "none", an empty build command and no paths, so
        // WriteRelaunchScript rejects them.
        RebuildPlan Impossible(string why) => new(false, why, null, null, "none", "", Array.Empty<string>());
    }

    /// <summary>
    /// Only items proposed for review that have a branch, oldest attempt first, so manual merges
    /// apply in attempt order.
    /// </summary>
    public async Task<IReadOnlyList<SelfImprovementItem>> ShippableAsync(CancellationToken ct = default)
        => (await _backlog.ListAsync(ct)
            .ConfigureAwait(false))
            .Where(i => i.Stage == SelfImprovementStage.ProposedForReview && !string.IsNullOrWhiteSpace(i.Branch))
            .OrderBy(i => i.LastAttemptUtc)
            .ToList();

    /// <summary>
    /// Runs in one of two modes. With null itemIds it merges every shippable branch with a merge
    /// commit. With itemIds it takes only the listed items in ProposedForReview or
    /// MergedPendingInstall, postpones each one while the checkout is dirty, and applies the item's
    /// recorded commit. Either way it ends by rebuilding the bindings and flags used by the script
    /// writers.
    /// </summary>
    public async Task<IReadOnlyList<MergeOutcome>> MergeVerifiedAsync(
        string repositoryRoot,
        CancellationToken ct = default,
        IReadOnlySet<string>? itemIds = null)
    {
        // Recorded for the script writers: automatic selection makes them require HEAD to equal
        // the last binding's commit.
        _automaticSelection = itemIds is not null;
        var outcomes = new List<MergeOutcome>();
        var items = itemIds is null
            ? await ShippableAsync(ct).ConfigureAwait(false)
            : (await _backlog.ListAsync(ct).ConfigureAwait(false))
                .Where(i => itemIds.Contains(i.Id)
                    && i.Stage is SelfImprovementStage.ProposedForReview or SelfImprovementStage.MergedPendingInstall)
                .ToList();
        foreach (var item in items)
        {
            if (itemIds is not null && !itemIds.Contains(item.Id))
                continue;
            // Cancellation is checked between items, so items merged before cancellation stay
            // merged and updated.
            ct.ThrowIfCancellationRequested();
            // The dirty check runs for each automatic item; a postponed item is reported as not
            // merged and its backlog entry is left as it is.
            if (itemIds is not null && await SelfImprovementGit.HasChangesAsync(repositoryRoot, ct).ConfigureAwait(false))
            {
                outcomes.Add(new MergeOutcome(item, false, "Installation postponed: the source checkout has uncommitted work."));
                continue;
            }
            // A repair merged in an earlier run counts as merged only when its commit equals HEAD,
            // compared case-insensitively; otherwise it is reported as unmerged and left at its
            // stage.
            if (item.Stage == SelfImprovementStage.MergedPendingInstall)
            {
                var alreadyMerged = item.Commit is not null
                    && item.Commit.Equals(await SelfImprovementGit.HeadAsync(repositoryRoot, ct).ConfigureAwait(false),
                        StringComparison.OrdinalIgnoreCase);
                outcomes.Add(new MergeOutcome(item, alreadyMerged,
                    alreadyMerged ? "Verified repair is already merged; continuing its installation."
                        : "The merged repair is not in the current source checkout."));
                continue;
            }
            var (merged, message) = itemIds is null
                ? await SelfImprovementGit.MergeAsync(repositoryRoot, item.Branch!,
                    $"Merge {item.Branch}: {item.Title}", ct).ConfigureAwait(false)
                : await SelfImprovementGit.TryApplyVerifiedAsync(
                    repositoryRoot, item.Branch!, item.Commit ?? "", ct).ConfigureAwait(false);
            // The worktree is removed only after a successful merge; a removal problem is appended
            // to the message but does not undo the merge.
            if (merged && item.WorktreePath is { } worktree)
            {
                var leftover = await SelfImprovementGit.RemoveWorktreeAsync(
                    repositoryRoot, worktree, item.Branch, cancellationToken: ct).ConfigureAwait(false);
                if (leftover is not null)
                {
                    message += $" Worktree kept: {leftover}";
                    _logger?.LogInformation("Kept worktree {Path}: {Problem}", worktree, leftover);
                }
            }
            // The update lambda receives the current stored record. A failed merge keeps the stage
            // and only adds a note, while a success moves the item to MergedPendingInstall and
            // clears its worktree.
            await _backlog.UpdateAsync(item.Id, fresh => !merged
                ? fresh with { Note = message + " Merge it yourself, or resolve and retry." }
                : fresh with
                {
                    Stage = SelfImprovementStage.MergedPendingInstall,
                    Note = "Merged into the source checkout. " + message,
                    WorktreePath = null,
                }, ct: ct).ConfigureAwait(false);
            outcomes.Add(new MergeOutcome(item, merged, message));
        }
        // A digest selects the exact content-addressed proof. No current item, moving tag or
        // unrelated history can make that proof disappear silently.
        var bindings = new List<InstalledRepairBinding>();
        // An outcome becomes a binding only if it merged with a commit and evidence, and if the
        // re-read record is still pending install with the same commit and evidence digest.
        // Outcomes that fail the re-check stay in the returned list but are not bound.
        foreach (var outcome in outcomes.Where(o => o.Merged && o.Item.Commit is not null
            && !string.IsNullOrWhiteSpace(o.Item.Evidence)))
        {
            var fresh = await _backlog.GetAsync(outcome.Item.Id, ct).ConfigureAwait(false);
            if (fresh is not null && fresh.Stage == SelfImprovementStage.MergedPendingInstall
                && fresh.Commit == outcome.Item.Commit
                && RelaunchInstalledFixVerifier.Binding(fresh).EvidenceDigest
                    == RelaunchInstalledFixVerifier.Binding(outcome.Item).EvidenceDigest)
                bindings.Add(RelaunchInstalledFixVerifier.Binding(fresh));
        }
        // Replaces any bindings from a previous call on this instance.
        _mergedBindings = bindings.ToArray();
        // Automatic goal repair needs automatic selection, at least one binding, and a GoalRepair
        // on every binding; for example, two bindings where one lacks GoalRepair give false.
        _automaticGoalRepair = _automaticSelection && bindings.Count > 0
            && bindings.All(b => b.GoalRepair is not null);
        return outcomes;
    }

    /// <summary>
    /// Bindings from the last merge, written into the status and turned into source checks by both
    /// script writers.
    /// </summary>
    private InstalledRepairBinding[] _mergedBindings = Array.Empty<InstalledRepairBinding>();
    private bool _automaticSelection;
    /// <summary>
    /// Enables the macOS backup, fallback and startup-acknowledgement path when the plan also
    /// targets an installed bundle.
    /// </summary>
    private bool _automaticGoalRepair;

    /// <summary>
    /// Validates the plan and arguments, takes the profile lock, refuses while another attempt is
    /// in progress, writes a fresh status, then generates the helper for the plan's layout. Returns
    /// the path of the written script.
    /// </summary>
    public string WriteRelaunchScript(RebuildPlan plan, int processId, IReadOnlyList<string> merged,
        int waitSeconds = 180)
    {
        if (!plan.Possible || plan.RepositoryRoot is null || plan.ExecutablePath is null)
            throw new InvalidOperationException(plan.Message);
        if (processId < 1)
            throw new ArgumentOutOfRangeException(nameof(processId));
        if (waitSeconds is < 1 or > 180)
            throw new ArgumentOutOfRangeException(nameof(waitSeconds),
                "Relaunch waiting must be between 1 and 180 seconds so every long-lived holder is covered.");
        // The directory must exist before the lock file inside it can be opened.
        Directory.CreateDirectory(_paths.SelfImprovementDirectory);
        // Hold the persisted exclusion atomically from its checks through script publication;
        // process-local locking would not protect a second MileVan process profile.
        using var preparationGate = new FileStream(
            Path.Combine(_paths.SelfImprovementDirectory, "activation-preparation.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // A missing or unreadable status reads as null and lets preparation continue; only an
        // existing attempt still in progress blocks it.
        var existing = ReadStatus();
        if (existing?.InProgress == true)
            throw new InvalidOperationException("An installation already owns this profile. Inspect its result before preparing another.");
        var preparedAt = DateTime.UtcNow;
        // The tree hashed after the build: for macOS the bundle's Contents folder
        // (x.app/Contents/MacOS/x gives x.app/Contents), for Windows the executable's folder.
        var generation = plan.Layout == "macos-appkit"
            ? Path.GetDirectoryName(Path.GetDirectoryName(plan.ExecutablePath))!
            : Path.GetDirectoryName(plan.ExecutablePath)!;
        // Each preparation gets a new AttemptId, which the startup supervisor uses to find its
        // acknowledgement file. The previous hashes are snapshotted only for an automatic
        // installed-bundle repair, and verify_previous checks a backup against them.
        var status = new RelaunchStatus(preparedAt, merged, plan.Describe(), null, null, LogPath)
        {
            RepairedItems = _mergedBindings,
            ArtifactRoot = generation,
            ExitedProcessId = processId,
            AttemptId = Guid.NewGuid().ToString("N"),
            ProfileRoot = Path.GetFullPath(_paths.RootDirectory),
            SourceRoot = Path.GetFullPath(plan.RepositoryRoot!),
            AutomaticGoalRepair = _automaticGoalRepair && plan.InstallBundlePath is not null,
            PreviousArtifactHashes = _automaticGoalRepair && plan.InstallBundlePath is not null
                ? InstalledArtifactSnapshot.Capture(generation)
                : null,
        };
        // Written before the script exists, so the helper always finds its status; any earlier
        // finished status is overwritten.
        File.WriteAllText(StatusPath, JsonSerializer.Serialize(status, Json));

        if (plan.Layout == "macos-appkit")
        {
            return WriteMacRelaunchScript(plan, processId, waitSeconds);
        }

        // Working directory for the restarted app, falling back to the checkout when the
        // executable path has no directory.
        var exeDir = Path.GetDirectoryName(plan.ExecutablePath) ?? plan.RepositoryRoot;
        var sb = new StringBuilder();
        // Errors do not stop the script; each step checks exit codes itself and writes its own
        // status code.
        sb.AppendLine("$ErrorActionPreference = 'Continue'");
        sb.AppendLine($"$log = {Quote(LogPath)}");
        sb.AppendLine($"$status = {Quote(StatusPath)}");
        sb.AppendLine("function Note($text) { \"[$(Get-Date -Format o)] $text\" | Out-File -FilePath $log -Append -Encoding utf8 }");
        sb.AppendLine($"Note 'Waiting for Lanverel Code (pid {processId}) to exit.'");
        // Waits up to waitSeconds; if the app is still alive, the status records 125 and the build
        // never starts.
        sb.AppendLine($"try {{ Wait-Process -Id {processId} -Timeout {waitSeconds} -ErrorAction SilentlyContinue }} catch {{ }}");
        sb.AppendLine($"if (Get-Process -Id {processId} -ErrorAction SilentlyContinue) {{ Note 'App is still running; rebuild cancelled.'; $s = Get-Content -Raw $status | ConvertFrom-Json; $s.buildExitCode = 125; $s.finishedUtc = (Get-Date).ToUniversalTime().ToString('o'); $s | ConvertTo-Json -Depth 5 | Set-Content -Path $status -Encoding utf8; exit 125 }}");
        sb.AppendLine("Start-Sleep -Seconds 2");
        sb.AppendLine($"Set-Location {Quote(plan.RepositoryRoot!)}");
        // Checks are emitted only when repairs were merged: the tree must be clean including
        // untracked files and HEAD must be readable, otherwise the status records 124 (postponed).
        if (_mergedBindings.Length > 0)
        {
            sb.AppendLine("function Stop-RepairSource($message) { Note $message; $s = Get-Content -Raw $status | ConvertFrom-Json; $s.buildExitCode = 124; $s.finishedUtc = (Get-Date).ToUniversalTime().ToString('o'); $s | ConvertTo-Json -Depth 8 | Set-Content -Path $status -Encoding utf8; exit 124 }");
            sb.AppendLine("$pendingSource = @(& git status --porcelain --untracked-files=all); if ($LASTEXITCODE -ne 0 -or $pendingSource.Count -ne 0) { Note 'Source checkout has uncommitted work; installation postponed.'; $s = Get-Content -Raw $status | ConvertFrom-Json; $s.buildExitCode = 124; $s.finishedUtc = (Get-Date).ToUniversalTime().ToString('o'); $s | ConvertTo-Json -Depth 8 | Set-Content -Path $status -Encoding utf8; exit 124 }");
            sb.AppendLine("$repairHead = (& git rev-parse --verify HEAD); if ($LASTEXITCODE -ne 0) { Stop-RepairSource 'Source HEAD could not be read.' }; $repairHead = $repairHead.Trim()");
            // In automatic mode, HEAD must be exactly the commit of the last binding, which is the
            // last merged item in outcome order.
            if (_automaticSelection)
                sb.AppendLine($"if ($repairHead -ne {Quote(_mergedBindings[^1].Commit)}) {{ Stop-RepairSource 'Source HEAD is not the exact verified repair commit.' }}");
        }
        sb.AppendLine($"Note 'Building: {plan.Describe().Replace("'", "''")}'");
        // Each argument is quoted separately for PowerShell, and all build output is appended to
        // the log.
        sb.AppendLine($"& {Quote(plan.BuildCommand!)} {string.Join(' ', plan.BuildArguments.Select(Quote))} 2>&1 | Out-File -FilePath $log -Append -Encoding utf8");
        sb.AppendLine("$exit = $LASTEXITCODE");
        sb.AppendLine("Note \"Build exit code $exit\"");
        // The build exit code is recorded even on success; a status write error is logged without
        // stopping the script.
        sb.AppendLine("try { $s = Get-Content -Raw $status | ConvertFrom-Json; $s | Add-Member -NotePropertyName buildExitCode -NotePropertyValue $exit -Force; $s | Add-Member -NotePropertyName finishedUtc -NotePropertyValue ((Get-Date).ToUniversalTime().ToString('o')) -Force; $s | ConvertTo-Json -Depth 5 | Set-Content -Path $status -Encoding utf8 } catch { Note \"Could not update status: $_\" }");
        // A failed build ends the helper with the build's own exit code and skips the relaunch.
        sb.AppendLine("if ($exit -ne 0) { Note 'Build failed; app was not relaunched.'; exit $exit }");
        // Re-checks that HEAD did not move and that the tree stayed clean while building; any
        // change records 124 and the app is not restarted.
        if (_mergedBindings.Length > 0)
            sb.AppendLine("$postBuildHead = (& git rev-parse --verify HEAD); $headExit = $LASTEXITCODE; $pendingSource = @(& git status --porcelain --untracked-files=all); if ($LASTEXITCODE -ne 0 -or $headExit -ne 0 -or $postBuildHead.Trim() -ne $repairHead -or $pendingSource.Count -ne 0) { Note 'Source changed during rebuild; installation postponed.'; $s = Get-Content -Raw $status | ConvertFrom-Json; $s.buildExitCode = 124; $s.finishedUtc = (Get-Date).ToUniversalTime().ToString('o'); $s | ConvertTo-Json -Depth 8 | Set-Content -Path $status -Encoding utf8; exit 124 }");
        // Hashes every file under artifactRoot as lowercase SHA-256 hex, keyed by relative path
        // with forward slashes, and stores the map as artifactHashes.
        sb.AppendLine("$s = Get-Content -Raw $status | ConvertFrom-Json; $hashes = @{}; Get-ChildItem -LiteralPath $s.artifactRoot -File -Recurse | ForEach-Object { $relative = [IO.Path]::GetRelativePath($s.artifactRoot, $_.FullName).Replace('\\', '/'); $hashes[$relative] = (Get-FileHash -LiteralPath $_.FullName -Algorithm SHA256).Hash.ToLowerInvariant() }; $s | Add-Member -NotePropertyName artifactHashes -NotePropertyValue $hashes -Force; $s | ConvertTo-Json -Depth 8 | Set-Content -Path $status -Encoding utf8");
        sb.AppendLine($"Note 'Starting {plan.ExecutablePath!.Replace("'", "''")}'");
        // Starts the rebuilt app and ends the helper without waiting for it.
        sb.AppendLine($"Start-Process -FilePath {Quote(plan.ExecutablePath!)} -WorkingDirectory {Quote(exeDir)}");
        // Overwrites the script from any earlier preparation.
        File.WriteAllText(ScriptPath, sb.ToString());
        return ScriptPath;
    }

    /// <summary>
    /// Disposes the Process handle right away and returns only its id; disposing does not stop the
    /// helper.
    /// </summary>
    public int StartRelaunch(string scriptPath)
    {
        using var process = StartRelaunchTracked(scriptPath);
        return process.Id;
    }

    /// <summary>
    /// The caller owns and must dispose the returned Process.
    /// </summary>
    public Process StartRelaunchTracked(string scriptPath)
    {
        // The macOS helper is recognized only by file name.
        if (Path.GetFileName(scriptPath) == MacScriptName)
        {
            // The supervisor remains the exact tracked/persisted helper. nohup only protects
            // its ordinary pipes from carrying a hangup across the previous bundle's exit.
            var detached = Process.Start(new ProcessStartInfo("/usr/bin/nohup")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? _paths.RootDirectory,
                ArgumentList = { "/bin/bash", scriptPath },
                Environment = { ["MILEVAN_HOME"] = _paths.RootDirectory },
            });
            return detached ?? throw new InvalidOperationException("The native macOS relaunch helper could not be started.");
        }
        // Any other script name is treated as a PowerShell helper.
        var powerShell = FindPowerShell();
        var psi = new ProcessStartInfo(powerShell)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? _paths.RootDirectory,
        };
        // ArgumentList escapes each argument correctly on its own; the helper passes them
        // through verbatim and never goes through a command shell.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", scriptPath })
            psi.ArgumentList.Add(argument);
        // These .NET root overrides are removed from the environment the helper inherits from this
        // process, so neither the helper nor the build it runs sees them.
        foreach (var variable in new[]
        {
            "DOTNET_ROOT", "DOTNET_ROOT(x86)", "DOTNET_ROOT_X86", "DOTNET_ROOT_X64",
            "DOTNET_ROOT_ARM64", "DOTNET_MULTILEVEL_LOOKUP",
        })
            psi.Environment.Remove(variable);
        return Process.Start(psi) ?? throw new InvalidOperationException("The relaunch helper could not be started.");
    }

    /// <summary>
    /// Builds the bash helper. Exit codes are 124 postponed, 125 app still running, 126 setup,
    /// verification or installation failure, 127 executable missing, 128 no startup acknowledgement
    /// and 129 candidate could not be stopped. Apart from some early directory failures, finish
    /// records the code in the status before exiting.
    /// </summary>
    private string WriteMacRelaunchScript(RebuildPlan plan, int processId, int waitSeconds)
    {
        var scriptPath = Path.Combine(_paths.SelfImprovementDirectory, MacScriptName);
        var sb = new StringBuilder();
        sb.AppendLine("#!/bin/bash");
        // Only -u is set, not -e, so a failing command never exits on its own; each step tests its
        // status and chooses the exit code.
        sb.AppendLine("set -u");
        sb.AppendLine($"log={ShellQuote(LogPath)}");
        sb.AppendLine($"status={ShellQuote(StatusPath)}");
        // All later output goes to the log and stdin is detached for the rest of the script.
        sb.AppendLine("exec >>\"$log\" 2>&1 < /dev/null");
        sb.AppendLine($"export {_product.HomeEnvironmentVariable}={ShellQuote(_paths.RootDirectory)}");
        sb.AppendLine("export CONFIGURATION=Debug");
        // finish writes the exit code and finish time through a temp file in the same folder,
        // fsync and os.replace, so readers never see a partial status; utf-8-sig also accepts a
        // BOM.
        sb.AppendLine("finish() {");
        sb.AppendLine("  python3 - \"$status\" \"$1\" <<'MILEVAN_STATUS_PY'");
        sb.AppendLine("import datetime, json, os, pathlib, sys, tempfile");
        sb.AppendLine("path = pathlib.Path(sys.argv[1])");
        sb.AppendLine("data = json.loads(path.read_text(encoding='utf-8-sig'))");
        sb.AppendLine("data.update(buildExitCode=int(sys.argv[2]), finishedUtc=datetime.datetime.now(datetime.timezone.utc).isoformat())");
        sb.AppendLine("with tempfile.NamedTemporaryFile(mode='w', dir=path.parent, delete=False) as output:");
        sb.AppendLine("    json.dump(data, output); output.flush(); os.fsync(output.fileno()); temporary = output.name");
        sb.AppendLine("os.replace(temporary, path)");
        sb.AppendLine("MILEVAN_STATUS_PY");
        sb.AppendLine("}");
        // Same condition that set AutomaticGoalRepair in the status.
        var automaticRepair = _automaticGoalRepair && plan.InstallBundlePath is not null;
        if (automaticRepair)
        {
            sb.AppendLine($"target={ShellQuote(plan.InstallBundlePath!)}");
            sb.AppendLine($"old_exe={ShellQuote(plan.ExecutablePath!)}");
            // phase names the step for failurePhase. fallback_allowed stays 0 until the wait
            // succeeds, so a 125 exit never restores anything. backup stays empty until a backup
            // name is chosen.
            sb.AppendLine("phase=waiting; fallback_allowed=0; backup=''");
            // Returns 0 only when no process runs the previous executable path; an inventory error
            // counts as running.
            sb.AppendLine("target_not_running() {");
            sb.AppendLine("  python3 - \"$old_exe\" <<'MILEVAN_TARGET_IDLE_PY'");
            sb.AppendLine(TargetProcessInventory);
            sb.AppendLine("MILEVAN_TARGET_IDLE_PY");
            sb.AppendLine("}");
            // Checks the bundle signature at Contents/.., then compares the file hashes under the
            // given Contents folder with the snapshot. It fails when automatic repair is off, no
            // snapshot exists, or the folder or its parent is a symbolic link.
            sb.AppendLine("verify_previous() {");
            sb.AppendLine("  /usr/bin/codesign --verify --deep --strict \"$1/..\" || return 1");
            sb.AppendLine("  python3 - \"$status\" \"$1\" <<'MILEVAN_PREVIOUS_PY'");
            sb.AppendLine("import hashlib,json,pathlib,sys");
            sb.AppendLine("data=json.loads(pathlib.Path(sys.argv[1]).read_text()); root=pathlib.Path(sys.argv[2]); expected=data.get('previousArtifactHashes')");
            sb.AppendLine("if not data.get('automaticGoalRepair') or not expected or root.is_symlink() or root.parent.is_symlink(): sys.exit(1)");
            sb.AppendLine("actual={str(p.relative_to(root)):hashlib.file_digest(p.open('rb'),'sha256').hexdigest() for p in root.rglob('*') if p.is_file()}");
            sb.AppendLine("sys.exit(0 if actual == expected else 1)");
            sb.AppendLine("MILEVAN_PREVIOUS_PY");
            sb.AppendLine("}");
            sb.AppendLine("recover_previous() {");
            // Runs on EXIT: it captures the exiting status first, then clears the trap so the
            // function cannot fire again.
            sb.AppendLine("  failure=$?; trap - EXIT");
            // Recovery runs only for a nonzero exit after the wait succeeded; every path returns
            // the original failure code.
            sb.AppendLine("  [[ $failure -ne 0 && $fallback_allowed -eq 1 ]] || return \"$failure\"");
            // The failure is recorded before any restoration attempt.
            sb.AppendLine("  finish \"$failure\" || return \"$failure\"");
            // During launch the candidate may still be alive, so restoration continues only when
            // no process runs that executable path.
            sb.AppendLine("  if [[ \"$phase\" == launch ]]; then");
            sb.AppendLine("    target_not_running || { echo 'Candidate may still be running; restoration withheld.'; return \"$failure\"; }");
            sb.AppendLine("  fi");
            // A verified backup is restored only after the current target is moved aside to a
            // per-process repair-failed name; if that name already exists, the script gives up.
            sb.AppendLine("  if [[ -n \"$backup\" && -d \"$backup\" ]]; then");
            sb.AppendLine("    verify_previous \"$backup/Contents\" || { echo 'Previous backup could not be verified; no fallback app was started.'; return \"$failure\"; }");
            sb.AppendLine("    failed=\"${target}.repair-failed-$$\"");
            sb.AppendLine("    [[ ! -e \"$failed\" ]] || return \"$failure\"");
            sb.AppendLine("    if [[ -e \"$target\" ]]; then mv \"$target\" \"$failed\" || return \"$failure\"; fi");
            sb.AppendLine("    mv \"$backup\" \"$target\" || { echo 'Previous app restoration failed; no fallback app was started.'; return \"$failure\"; }");
            sb.AppendLine("  fi");
            // Both the restored and the untouched target must pass verification and have an
            // executable binary before any launch.
            sb.AppendLine("  verify_previous \"$target/Contents\" && [[ -x \"$old_exe\" ]] || { echo 'Previous installed app could not be verified; no fallback app was started.'; return \"$failure\"; }");
            // Records fallbackVerifiedAtUtc and the failing phase atomically; if that write fails,
            // no fallback launch happens.
            sb.AppendLine("  python3 - \"$status\" \"$phase\" <<'MILEVAN_FALLBACK_PY'");
            sb.AppendLine("import datetime,json,os,pathlib,sys,tempfile");
            sb.AppendLine("path=pathlib.Path(sys.argv[1]); data=json.loads(path.read_text()); data.update(fallbackVerifiedAtUtc=datetime.datetime.now(datetime.timezone.utc).isoformat(), failurePhase=sys.argv[2])");
            sb.AppendLine("with tempfile.NamedTemporaryFile(mode='w',dir=path.parent,delete=False) as output:");
            sb.AppendLine("    json.dump(data,output); output.flush(); os.fsync(output.fileno()); temporary=output.name");
            sb.AppendLine("os.replace(temporary,path)");
            sb.AppendLine("MILEVAN_FALLBACK_PY");
            sb.AppendLine("  [[ $? -eq 0 ]] || return \"$failure\"");
            // Refuses to start a second copy when the previous app is already running or the check
            // fails.
            sb.AppendLine("  target_not_running || { echo 'The previous app is already running, or its process inventory could not be checked; no duplicate launch was attempted.'; return \"$failure\"; }");
            sb.AppendLine("  cd \"$(dirname \"$old_exe\")\" || return \"$failure\"");
            // The previous app starts in the background, while the script still exits with the
            // original failure code.
            sb.AppendLine("  \"$old_exe\" >>\"$log\" 2>&1 < /dev/null &");
            sb.AppendLine("  echo \"Restarted the previous verified app (pid $!) after failed automatic installation.\"");
            sb.AppendLine("  return \"$failure\"");
            sb.AppendLine("}");
            sb.AppendLine("trap recover_previous EXIT");
        }
        sb.AppendLine($"echo 'Waiting for Lanverel Code (pid {processId}) to exit.'");
        // Polls once per second with kill -0; with waitSeconds 180 that is at most 180 checks
        // before giving up.
        sb.AppendLine($"for ((attempt=0; attempt<{waitSeconds}; attempt++)); do");
        sb.AppendLine($"  kill -0 {processId} 2>/dev/null || break");
        sb.AppendLine("  sleep 1");
        sb.AppendLine("done");
        // Still running: exits 125 before fallback is enabled, so the trap restores nothing.
        sb.AppendLine($"if kill -0 {processId} 2>/dev/null; then echo 'App is still running; rebuild cancelled.'; finish 125; exit 125; fi");
        if (automaticRepair)
            sb.AppendLine("fallback_allowed=1; phase=source_preflight");
        sb.AppendLine($"cd {ShellQuote(plan.RepositoryRoot!)} || {{ finish 126; exit 126; }}");
        if (_mergedBindings.Length > 0)
        {
            // Same source preflight as the Windows helper: a clean tree including untracked files,
            // and a readable HEAD.
            sb.AppendLine("[[ -z \"$(git status --porcelain --untracked-files=all)\" ]] || { echo 'Source checkout has uncommitted work; installation postponed.'; finish 124; exit 124; }");
            sb.AppendLine("repair_head=$(git rev-parse --verify HEAD) || { finish 124; exit 124; }");
            if (_automaticSelection)
                sb.AppendLine($"[[ \"$repair_head\" == {ShellQuote(_mergedBindings[^1].Commit)} ]] || {{ echo 'Source HEAD is not the exact verified repair commit.'; finish 124; exit 124; }}");
            // Every merged repair commit must be an ancestor of HEAD, not only the last one.
            foreach (var binding in _mergedBindings)
                sb.AppendLine($"git merge-base --is-ancestor {ShellQuote(binding.Commit)} HEAD || {{ echo 'Repair is absent from source HEAD.'; finish 124; exit 124; }}");
        }
        var stagingArtifactsPath = plan.StagingArtifactsPath;
        if (stagingArtifactsPath is not null)
            sb.AppendLine($"export {_product.ArtifactsEnvironmentVariable}={ShellQuote(stagingArtifactsPath)}");
        var installBundlePath = plan.InstallBundlePath;
        if (installBundlePath is not null)
        {
            // Requires the installed short version to be X.Y.Z and exports VERSION with the patch
            // incremented. The 10# prefix forces decimal, so 1.4.09 becomes 1.4.10 instead of
            // failing as octal.
            sb.AppendLine($"installed_version=$(/usr/libexec/PlistBuddy -c 'Print CFBundleShortVersionString' {ShellQuote(Path.Combine(installBundlePath, "Contents", "Info.plist"))}) || {{ finish 126; exit 126; }}");
            sb.AppendLine("[[ \"$installed_version\" =~ ^([0-9]+)\\.([0-9]+)\\.([0-9]+)$ ]] || { echo 'Installed version is invalid; replacement refused.'; finish 126; exit 126; }");
            sb.AppendLine("export VERSION=\"$((10#${BASH_REMATCH[1]})).$((10#${BASH_REMATCH[2]})).$((10#${BASH_REMATCH[3]} + 1))\"");
        }
        if (automaticRepair)
            sb.AppendLine("phase=build");
        // Each argument is quoted separately for bash.
        sb.AppendLine($"{ShellQuote(plan.BuildCommand!)} {string.Join(' ', plan.BuildArguments.Select(ShellQuote))}");
        sb.AppendLine("result=$?");
        if (automaticRepair)
            sb.AppendLine("if [[ $result -ne 0 ]]; then finish \"$result\" || exit 126; fi");
        else
            sb.AppendLine("if [[ $result -ne 0 ]]; then finish \"$result\" || exit 126; fi");
        // A failed build ends the script with the build's own exit code.
        sb.AppendLine("if [[ $result -ne 0 ]]; then echo 'Build failed; app was not relaunched.'; exit \"$result\"; fi");
        // HEAD must be unchanged and the tree still clean after the build, or installation is
        // postponed with 124.
        if (_mergedBindings.Length > 0)
            sb.AppendLine("[[ \"$(git rev-parse --verify HEAD)\" == \"$repair_head\" && -z \"$(git status --porcelain --untracked-files=all)\" ]] || { echo 'Source changed during rebuild; installation postponed.'; finish 124; exit 124; }");
        var installedBundlePath = plan.InstallBundlePath;
        if (installedBundlePath is not null)
        {
            if (automaticRepair)
                sb.AppendLine("phase=candidate_verification");
            sb.AppendLine($"target={ShellQuote(installedBundlePath)}");
            // Searches staging for directories with the bundle name and prunes inside them, so
            // nested matches are skipped; exactly one line must result.
            sb.AppendLine($"staged=$(find {ShellQuote(plan.StagingArtifactsPath!)} -type d -name {ShellQuote(_product.BundleName)} -prune -print)");
            sb.AppendLine("[[ -n \"$staged\" && \"$staged\" != *$'\\n'* ]] || { echo 'Expected one rebuilt app bundle.'; finish 126; exit 126; }");
            // Both the installed and the staged bundle must pass strict deep signature checks.
            sb.AppendLine("/usr/bin/codesign --verify --deep --strict \"$target\" && /usr/bin/codesign --verify --deep --strict \"$staged\" || { finish 126; exit 126; }");
            // The bundle identifier must be unchanged, and the team identifier must be present,
            // not "not set", and equal in both bundles.
            sb.AppendLine("old_id=$(/usr/libexec/PlistBuddy -c 'Print CFBundleIdentifier' \"$target/Contents/Info.plist\"); new_id=$(/usr/libexec/PlistBuddy -c 'Print CFBundleIdentifier' \"$staged/Contents/Info.plist\")");
            sb.AppendLine("old_team=$(/usr/bin/codesign -dv --verbose=4 \"$target\" 2>&1 | sed -n 's/^TeamIdentifier=//p'); new_team=$(/usr/bin/codesign -dv --verbose=4 \"$staged\" 2>&1 | sed -n 's/^TeamIdentifier=//p')");
            sb.AppendLine("[[ -n \"$old_id\" && \"$old_id\" == \"$new_id\" && -n \"$old_team\" && \"$old_team\" != not\\ set && \"$old_team\" == \"$new_team\" ]] || { echo 'Signed bundle identity changed; installation refused.'; finish 126; exit 126; }");
            // The installed version must still match the one read before building, and the staged
            // version must equal the incremented VERSION.
            sb.AppendLine("replacement_version=$(/usr/libexec/PlistBuddy -c 'Print CFBundleShortVersionString' \"$target/Contents/Info.plist\"); staged_version=$(/usr/libexec/PlistBuddy -c 'Print CFBundleShortVersionString' \"$staged/Contents/Info.plist\")");
            sb.AppendLine("[[ \"$replacement_version\" == \"$installed_version\" && \"$staged_version\" == \"$VERSION\" ]] || { echo 'Installed version changed or candidate version differs; installation postponed.'; finish 124; exit 124; }");
            // Names include the script's PID, plus a UTC timestamp for the backup; existing paths
            // with those names abort with 126.
            sb.AppendLine("candidate=\"${target}.repair-next-$$\"; backup=\"${target}.repair-backup-$(date -u +%Y%m%dT%H%M%SZ)-$$\"");
            sb.AppendLine("[[ ! -e \"$candidate\" && ! -e \"$backup\" ]] || { finish 126; exit 126; }");
            // The copy beside the target is signature-checked before anything is moved.
            sb.AppendLine("/usr/bin/ditto \"$staged\" \"$candidate\" && /usr/bin/codesign --verify --deep --strict \"$candidate\" || { echo 'Candidate copy failed; installed app retained.'; finish 126; exit 126; }");
            if (automaticRepair)
                sb.AppendLine("target_not_running || { echo 'The app was reopened during build; replacement postponed.'; finish 124; exit 124; }");
            // After this move $backup exists, which is what lets recover_previous restore it.
            sb.AppendLine("mv \"$target\" \"$backup\" || { finish 126; exit 126; }");
            if (automaticRepair)
                sb.AppendLine("phase=installation");
            // If the candidate cannot take the target's place, the backup is moved back before
            // exiting.
            sb.AppendLine("if ! mv \"$candidate\" \"$target\"; then mv \"$backup\" \"$target\"; finish 126; exit 126; fi");
            // If the installed candidate fails verification, it is moved aside and the backup is
            // put back.
            sb.AppendLine("if ! /usr/bin/codesign --verify --deep --strict \"$target\"; then mv \"$target\" \"$candidate\"; mv \"$backup\" \"$target\"; finish 126; exit 126; fi");
            sb.AppendLine("echo \"Retained previous installed bundle: $backup\"");
        }
        if (automaticRepair)
            sb.AppendLine("phase=artifact_receipt");
        // Hashes every file under artifactRoot into artifactHashes; for an installed bundle that
        // path now holds the new bundle. The startup supervisor requires the acknowledgement to
        // echo exactly these hashes.
        sb.AppendLine("python3 - \"$status\" <<'MILEVAN_ARTIFACT_PY'");
        sb.AppendLine("import hashlib, json, os, pathlib, sys, tempfile");
        sb.AppendLine("path = pathlib.Path(sys.argv[1]); data = json.loads(path.read_text(encoding='utf-8-sig')); root = pathlib.Path(data['artifactRoot'])");
        sb.AppendLine("data['artifactHashes'] = {str(p.relative_to(root)): hashlib.file_digest(p.open('rb'), 'sha256').hexdigest() for p in root.rglob('*') if p.is_file()}");
        sb.AppendLine("with tempfile.NamedTemporaryFile(mode='w', dir=path.parent, delete=False) as output:");
        sb.AppendLine("    json.dump(data, output); output.flush(); os.fsync(output.fileno()); temporary = output.name");
        sb.AppendLine("os.replace(temporary, path)");
        sb.AppendLine("MILEVAN_ARTIFACT_PY");
        sb.AppendLine("if [[ $? -ne 0 ]]; then echo 'Artifact verification receipt failed; app was not relaunched.'; finish 126; exit 126; fi");
        // The rebuilt executable must exist and be executable before launch.
        sb.AppendLine($"if [[ ! -x {ShellQuote(plan.ExecutablePath!)} ]]; then echo 'Rebuilt executable is missing; app was not relaunched.'; finish 127; exit 127; fi");
        if (automaticRepair)
            sb.AppendLine("phase=launch");
        sb.AppendLine($"cd {ShellQuote(Path.GetDirectoryName(plan.ExecutablePath!)!)} || exit 126");
        if (automaticRepair)
        {
            // Automatic repair launches through the supervisor and waits for it. Exit 129 disables
            // fallback, so a candidate that could not be stopped is never joined by a restored
            // copy; any other failure exits 128 and the trap restores the previous app.
            sb.AppendLine($"python3 - \"$status\" {ShellQuote(plan.ExecutablePath!)} <<'MILEVAN_STARTUP_PY'");
            sb.AppendLine(MacStartupSupervisor);
            sb.AppendLine("MILEVAN_STARTUP_PY");
            sb.AppendLine("launch_result=$?; if [[ $launch_result -eq 129 ]]; then fallback_allowed=0; echo 'Candidate could not be stopped; restoration withheld.'; finish 129; exit 129; fi");
            sb.AppendLine("[[ $launch_result -eq 0 ]] || { echo 'New host did not acknowledge startup; restoring the previous app.'; finish 128; exit 128; }");
        }
        else
        {
            // Without automatic repair, the app starts in the background and the status records
            // success right away.
            sb.AppendLine($"{ShellQuote(plan.ExecutablePath!)} >>\"$log\" 2>&1 < /dev/null &");
            sb.AppendLine("echo \"Started native Lanverel Code (pid $!).\"");
            sb.AppendLine("finish 0 || exit 126");
        }
        // Overwrites any earlier macOS helper at this fixed name.
        File.WriteAllText(scriptPath, sb.ToString());
        return scriptPath;
    }

    /// <summary>
    /// Requests a safe abort of a persisted preparation this process created. The
    /// caller must own `ExitedProcessId`; it rejects forged attempt IDs,
    /// including one whose helper already finished.
    /// </summary>
    public async Task<bool> AbortPreparedAsync(string expectedAttempt, CancellationToken ct = default)
    {
        // Uses the same lock file as WriteRelaunchScript, so an abort cannot interleave with a
        // preparation in another process.
        Directory.CreateDirectory(_paths.SelfImprovementDirectory);
        using var gate = new FileStream(
            Path.Combine(_paths.SelfImprovementDirectory, "activation-preparation.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The attempt must still be in progress, match the expected id, have been prepared by this
        // process id and belong to this profile root; otherwise nothing is written.
        var status = ReadStatus();
        if (status?.InProgress != true || status.AttemptId != expectedAttempt
            || status.ExitedProcessId != Environment.ProcessId
            || status.ProfileRoot != Path.GetFullPath(_paths.RootDirectory))
            return false;
        // The temp file is named with a new GUID beside the status and replaces it with File.Move;
        // the finally block deletes it if the write or move failed.
        var temp = StatusPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(status with
            {
                BuildExitCode = 125,
                FinishedUtc = DateTime.UtcNow,
                FailurePhase = "helper_not_started",
            }, Json), ct).ConfigureAwait(false);
            File.Move(temp, StatusPath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return true;
    }

    /// <summary>
    /// Returns null for a missing, locked, unreadable or malformed file; other exception types
    /// still propagate.
    /// </summary>
    public RelaunchStatus? ReadStatus()
    {
        try
        {
            return File.Exists(StatusPath)
                ? JsonSerializer.Deserialize<RelaunchStatus>(File.ReadAllText(StatusPath), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Searches each PATH entry for pwsh.exe, then pwsh, skipping entries that Path.Combine
    /// rejects. If neither is found, it falls back to Windows PowerShell in the system folder, then
    /// to the bare name "powershell" for process start to resolve.
    /// </summary>
    public static string FindPowerShell()
    {
        foreach (var candidate in new[] { "pwsh.exe", "pwsh" })
        {
            var found = (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator)
                .Select(dir =>
                {
                    try { return Path.Combine(dir.Trim(), candidate); }
                    catch (ArgumentException) { return null; }
                })
                .FirstOrDefault(p => p is not null && File.Exists(p));
            if (found is not null)
                return found;
        }
        var windows = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");
        return File.Exists(windows) ? windows : "powershell";
    }

    /// <summary>
    /// Both paths are normalized and end with a separator, so a sibling prefix does not match:
    /// C:\repo2\x is not under C:\repo, while a path equal to the root counts. Comparison ignores
    /// case.
    /// </summary>
    private static bool IsUnder(string path, string root) =>
        (Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(
            Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// PowerShell single-quoted literal with quotes doubled: it's becomes 'it''s'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
    /// <summary>
    /// Bash single-quoted literal: each quote closes the string, is emitted in double quotes and
    /// reopens it, so it's becomes 'it'"'"'s'.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\"'\"'") + "'";

    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read, matching
    /// keys such as buildExitCode and artifactRoot that the scripts edit directly.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
