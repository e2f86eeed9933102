using System.Diagnostics;
using System.Text;
using System.Text.Json;
using SydeTor.Coding.SelfImprovement;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting.Improvement;

/// <summary>
/// Lanverel Code's own side of self improvement: turn a finished change into a newly built and relaunched app.
///
/// <para>
/// A worktree only produces commits, so an improvement that changed MileVan itself stays inert until the source
/// is rebuilt and the app restarted. This type does both:
/// </para>
/// <list type="bullet">
/// <item><description>
/// <see cref="MergeVerifiedAsync"/> lands verified improvements onto the source checkout's current branch. Only
/// verified work ships automatically—a failed or unsolved item never does, so a half finished change
/// cannot silently rewrite the app that hosts it.
/// </description></item>
/// <item><description>
/// <see cref="WriteRelaunchScript"/> emits a helper that outlives this process, waits for the running app to
/// exit, runs the build for the layout this instance was started from and starts the fresh executable. The running
/// process holds its own assembly files, so it cannot rebuild itself and must hand the job off.
/// </description></item>
/// </list>
/// <para>
/// The build commands are fixed by <see cref="Plan"/>; model produced text is never run as a shell command.
/// </para>
/// </summary>
public sealed class MileVanRebuild(
    MileVanDataPaths paths,
    Func<SelfImprovementOptions> options,
    ISelfImprovementBacklog backlog,
    ILogger? logger = null,
    string? executablePath = null,
    string? baseDirectory = null)
{
    /// <summary>
    /// The Windows helper script name; StartRelaunch tells the two layouts apart only by the macOS
    /// name, so any other file name runs through PowerShell.
    /// </summary>
    public const string ScriptName = "relaunch.ps1";
    public const string MacScriptName = "relaunch.sh";
    public const string StatusName = "relaunch.json";
    public const string LogName = "relaunch.log";

    /// <summary>
    /// Web defaults give camelCase names, which the generated scripts rely on when they set
    /// buildExitCode and finishedUtc in the status file.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Empty when neither an override nor a process path exists; Plan treats that as impossible
    /// instead of failing later.
    /// </summary>
    private string ExecutablePath => executablePath ?? Environment.ProcessPath ?? "";
    private string BaseDirectory => baseDirectory ?? AppContext.BaseDirectory;

    /// <summary>Where the helper script is written, under the data root rather than the source checkout.</summary>
    public string ScriptPath => Path.Combine(paths.SelfImprovementDirectory, ScriptName);

    public string StatusPath => Path.Combine(paths.SelfImprovementDirectory, StatusName);

    public string LogPath => Path.Combine(paths.SelfImprovementDirectory, LogName);

    /// <summary>
    /// Decide whether this running instance can be rebuilt by Lanverel and how.
    /// </summary>
    /// <param name="isWindows">
    /// Injectable so both layouts are exercisable from one test run. The Windows layouts are rebuilt with
    /// <c>dotnet build</c> or <c>scripts/Build-LanverelWindowsDebug.ps1</c>; the native macOS app has to be rebuilt,
    /// signed and launched by its own macOS script. Nothing is inferred from the process name string.
    /// </param>
    public RebuildPlan Plan(bool isWindows = true)
    {
        // A configured root that does not exist yields null here rather than a fallback search, so
        // a wrong setting blocks the rebuild.
        var root = MileVanSourceRepository.Resolve(options().RepositoryRoot, BaseDirectory);
        if (root is null)
        {
            return Impossible("The Lanverel Code source repository was not found, so there is nothing to rebuild from.");
        }

        var exe = ExecutablePath;
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            return Impossible("The running executable could not be located.");
        }

        // Only rebuild a checkout this instance is demonstrably running from.
        var outputDirectory = Path.GetFullPath(BaseDirectory);
        // IsUnder ignores case, so a checkout path differing only in case still counts as the
        // running build.
        if (!IsUnder(outputDirectory, root))
        {
            return Impossible($"Lanverel Code is running from {outputDirectory}, outside the source checkout {root}, so a rebuild would not replace this build.");
        }

        // The runtime identifier is taken from whichever segment of the output directory names one.
        static string IdentifierIn(string path) => path
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
            .FirstOrDefault(s => s.StartsWith("win-", StringComparison.OrdinalIgnoreCase)) ?? "win-x64";

        // The macOS check compares the executable path by exact ordinal match, unlike the
        // case-insensitive checks below.
        if (!isWindows)
        {
            // Only the exact native bundle produced by scripts/build-milevan-macos.sh can be rebuilt in place;
            // rebuilding anything else would not replace this process.
            var macAppRoot = Path.Combine(root, "MileVan.App", "bin", "Debug", "net11.0-macos", "osx-arm64", "Lanverel Code.app");
            var expectedExecutable = Path.Combine(macAppRoot, "Contents", "MacOS", "MileVan.App");
            var activeBundleContents = Path.Combine(macAppRoot, "Contents");
            // Both the executable and the base directory must sit inside the one Debug bundle; a
            // copied or Release bundle is refused.
            if (!string.Equals(Path.GetFullPath(exe), expectedExecutable, StringComparison.Ordinal)
                || !IsUnder(outputDirectory, activeBundleContents))
            {
                return Impossible("Build and relaunch requires the native macOS Debug app in this source checkout. Open it with the Lanverel Code App (macOS) launch profile.");
            }

            var script = Path.Combine(root, "scripts", "build-milevan-macos.sh");
            return File.Exists(script)
                ? new RebuildPlan(true, "Rebuilds, signs and verifies the native macOS app, then reopens it with the same profile.", root, exe, "macos-appkit", "/bin/bash", [script])
                : Impossible("The native macOS build script is missing from this source checkout.");
        }

        // A build under MileVan.App/bin/ is rebuilt with dotnet build, the same command the VS Code
        // "Lanverel Code App (Windows)" task uses. A build under .build is rebuilt with the repository's own
        // native build script.
        if (IsUnder(outputDirectory, Path.Combine(root, "MileVan.App", "bin")))
        {
            // The Windows bin layout must be tested before .build so a build under
            // MileVan.App/bin never takes the script route.
            return new RebuildPlan(true, "Rebuilds with dotnet build, the same command the VS Code \"Lanverel Code App (Windows)\" task uses.", root, exe, "bin", "dotnet", [
                "build", Path.Combine(root, "MileVan.App", "MileVan.App.csproj"),
                "-f", "net11.0-windows10.0.19041.0", "-c", "Debug",
                "/property:GenerateFullPaths=true",
                "/property:UseXamlPreCompilation=false",
                "/property:XamlPreCompilationEnabled=false",
                "/property:MauiEnableXamlCTask=false",
                "/consoleloggerparameters:NoSummary",
            ]);
        }

        if (IsUnder(outputDirectory, Path.Combine(root, ".build")))
        {
            // The runtime identifier comes from the first path segment starting with "win-", for
            // example ".build/win-arm64/..." gives win-arm64; with none, win-x64 is passed.
            return new RebuildPlan(true, "Rebuilds with scripts/Build-LanverelWindowsDebug.ps1 (native MSBuild) into the .build folder this build runs from.", root, exe, "script", "pwsh", [
                "-NoProfile", "-File", Path.Combine(root, "scripts", "Build-LanverelWindowsDebug.ps1"),
                "-App", "MileVan", "-RuntimeIdentifier", IdentifierIn(outputDirectory),
            ]);
        }

        return Impossible($"Lanverel Code is running from {outputDirectory}, which is not a known build output of the checkout (MileVan.App/bin or .build).");

        // An impossible plan carries no root or executable, which WriteRelaunchScript checks
        // before writing anything.
        RebuildPlan Impossible(string why) => new(false, why, null, null, "none", "", []);
    }

    /// <summary>
    /// Backlog items that are verified and sitting on an isolated branch, oldest attempt first.
    /// </summary>
    public async Task<IReadOnlyList<SelfImprovementItem>> ShippableAsync(CancellationToken ct = default)
    {
        var items = await backlog.ListAsync(ct).ConfigureAwait(false);
        // Items without a branch are skipped even when verified, since there is nothing to merge.
        return items
            .Where(i => i.Stage == SelfImprovementStage.Verified && !string.IsNullOrWhiteSpace(i.Branch))
            .OrderBy(i => i.LastAttemptUtc)
            .ToList();
    }

    /// <summary>
    /// Merge every verified improvement branch into the source checkout's current branch, in completion order.
    /// </summary>
    /// <remarks>
    /// Nothing is force pushed and nothing is rebased: an item whose branch does not merge keeps its stage and gets
    /// the reason as its note, and the remaining branches are still tried.
    /// </remarks>
    public async Task<IReadOnlyList<MergeOutcome>> MergeVerifiedAsync(string repositoryRoot, CancellationToken ct = default)
    {
        var outcomes = new List<MergeOutcome>();

        foreach (var item in await ShippableAsync(ct).ConfigureAwait(false))
        {
            // Cancellation is checked between items, so branches already merged stay merged and
            // recorded.
            ct.ThrowIfCancellationRequested();

            var (merged, message) = await SelfImprovementGit
                .MergeAsync(repositoryRoot, item.Branch!, $"Merge {item.Branch}: {item.Title}", ct)
                .ConfigureAwait(false);

            if (merged && item.WorktreePath is { } worktree)
            {
                // The record of the run is the branch itself, so the worktree is no longer needed. A worktree that
                // cannot be removed is not an error for a work item that is otherwise landed.
                var trouble = await SelfImprovementGit
                    .RemoveWorktreeAsync(repositoryRoot, worktree, item.Branch, force: false, ct)
                    .ConfigureAwait(false);
                if (trouble is not null)
                {
                    // The worktree problem is appended to the merge message so the backlog note
                    // and outcome show it.
                    message += $" Worktree kept: {trouble}";
                    logger?.LogInformation("Kept worktree {Path}: {Problem}", worktree, trouble);
                }
            }

            // The update receives the stored item fresh, so changes made since listing are kept;
            // only stage, note and worktree path change.
            await backlog.UpdateAsync(item.Id, fresh => merged
                ? fresh with
                {
                    Stage = SelfImprovementStage.Done,
                    Note = $"Merged into the source checkout. {message}",
                    WorktreePath = null,
                }
                : fresh with { Note = $"{message} Merge it yourself, or resolve and retry." }, cancellationToken: ct).ConfigureAwait(false);

            outcomes.Add(new MergeOutcome(item, merged, message));
        }

        return outcomes;
    }

    /// <summary>
    /// Write the hand off script and its status file, without running anything.
    /// </summary>
    /// <remarks>
    /// The script runs the command already recorded in <see cref="RebuildPlan.BuildCommand"/> (which is never model
    /// output) and then starts <see cref="RebuildPlan.ExecutablePath"/>, so a build failure leaves the old app
    /// untouched and says why in the log.
    /// </remarks>
    public string WriteRelaunchScript(RebuildPlan plan, int processId, IReadOnlyList<string> merged, int waitSeconds = 180)
    {
        if (!plan.Possible || plan.RepositoryRoot is null || plan.ExecutablePath is null)
        {
            throw new InvalidOperationException(plan.Message);
        }
        if (processId < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(processId));
        }
        // The wait is capped at 180 seconds; for example 30 lets the helper give up after half a
        // minute with exit code 125.
        if (waitSeconds is < 1 or > 180)
        {
            throw new ArgumentOutOfRangeException(nameof(waitSeconds));
        }

        Directory.CreateDirectory(paths.SelfImprovementDirectory);

        var now = DateTime.UtcNow;
        // The status file is written before the script so both helpers can read it back and add
        // buildExitCode and finishedUtc.
        File.WriteAllText(StatusPath, JsonSerializer.Serialize(new RelaunchStatus(now, merged, plan.Describe(), null, null, LogPath), Json));

        if (plan.Layout == "macos-appkit")
        {
            return WriteMacRelaunchScript(plan, processId, waitSeconds);
        }

        // The relaunched app starts in its own executable directory, falling back to the checkout
        // root.
        var output = Path.GetDirectoryName(plan.ExecutablePath) ?? plan.RepositoryRoot;
        var script = new StringBuilder();
        script.AppendLine("$ErrorActionPreference = 'Continue'");
        script.AppendLine($"$log = {Quote(LogPath)}");
        script.AppendLine($"$status = {Quote(StatusPath)}");
        script.AppendLine("function Note($text) { \"[$(Get-Date -Format o)] $text\" | Out-File -FilePath $log -Append -Encoding utf8 }");
        script.AppendLine($"Note 'Waiting for Lanverel Code (pid {processId}) to exit.'");
        script.AppendLine($"try {{ Wait-Process -Id {processId} -Timeout {waitSeconds} -ErrorAction SilentlyContinue }} catch {{ }}");
        // Exit code 125 marks that the old app never exited, so no build ran.
        script.AppendLine($"if (Get-Process -Id {processId} -ErrorAction SilentlyContinue) {{ Note 'App is still running; rebuild cancelled.'; $s = Get-Content -Raw $status | ConvertFrom-Json; $s.buildExitCode = 125; $s.finishedUtc = (Get-Date).ToUniversalTime().ToString('o'); $s | ConvertTo-Json -Depth 5 | Set-Content -Path $status -Encoding utf8; exit 125 }}");
        // The process is gone, but file handles can linger for a moment; a short pause keeps the build from
        // colliding with the dying app.
        script.AppendLine("Start-Sleep -Seconds 2");
        script.AppendLine($"Set-Location {Quote(plan.RepositoryRoot)}");
        // Single quotes are doubled because the text sits inside a PowerShell single-quoted
        // string.
        script.AppendLine($"Note 'Building: {plan.Describe().Replace("'", "''")}'");
        // Every argument is quoted, so paths with spaces or quotes reach the build command
        // unchanged.
        script.AppendLine($"& {Quote(plan.BuildCommand)} {string.Join(' ', plan.BuildArguments.Select(Quote))} 2>&1 | Out-File -FilePath $log -Append -Encoding utf8");
        script.AppendLine("$exit = $LASTEXITCODE");
        script.AppendLine("Note \"Build exit code $exit\"");
        script.AppendLine("try { $s = Get-Content -Raw $status | ConvertFrom-Json; $s | Add-Member -NotePropertyName buildExitCode -NotePropertyValue $exit -Force; $s | Add-Member -NotePropertyName finishedUtc -NotePropertyValue ((Get-Date).ToUniversalTime().ToString('o')) -Force; $s | ConvertTo-Json -Depth 5 | Set-Content -Path $status -Encoding utf8 } catch { Note \"Could not update status: $_\" }");
        // A failed build exits before Start-Process, leaving the old output as the last good
        // build.
        script.AppendLine("if ($exit -ne 0) { Note 'Build failed; app was not relaunched.'; exit $exit }");
        script.AppendLine($"Note 'Starting {plan.ExecutablePath.Replace("'", "''")}'");
        script.AppendLine($"Start-Process -FilePath {Quote(plan.ExecutablePath)} -WorkingDirectory {Quote(output)}");
        File.WriteAllText(ScriptPath, script.ToString());
        return ScriptPath;
    }

    /// <summary>Start the hand off script as an independent process and leave it to finish the job.</summary>
    public int StartRelaunch(string scriptPath)
    {
        if (Path.GetFileName(scriptPath) == MacScriptName)
        {
            // nohup keeps the helper alive after this process exits and its terminal session ends.
            using var nativeHelper = Process.Start(new ProcessStartInfo("/usr/bin/nohup")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? paths.RootDirectory,
                ArgumentList = { "/bin/bash", scriptPath },
                Environment = { ["MILEVAN_HOME"] = paths.RootDirectory },
            });
            return nativeHelper?.Id
                ?? throw new InvalidOperationException("The native macOS relaunch helper could not be started.");
        }

        // Its own hidden process, not tied to this one: the whole point is that this process is about to exit.
        var startInfo = new ProcessStartInfo(FindPowerShell())
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? paths.RootDirectory,
        };
        // ArgumentList passes each argument separately, so a script path with spaces needs no
        // extra quoting.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", scriptPath })
        {
            startInfo.ArgumentList.Add(argument);
        }

        return (Process.Start(startInfo) ?? throw new InvalidOperationException("The relaunch helper could not be started.")).Id;
    }

    private string WriteMacRelaunchScript(RebuildPlan plan, int processId, int waitSeconds)
    {
        var scriptPath = Path.Combine(paths.SelfImprovementDirectory, MacScriptName);
        // The temporary file and os.replace swap the status file in one step, so a reader never
        // sees half-written JSON.
        const string statusPy = """
            import datetime, json, os, pathlib, sys, tempfile
            path = pathlib.Path(sys.argv[1])
            data = json.loads(path.read_text(encoding='utf-8-sig'))
            data.update(buildExitCode=int(sys.argv[2]), finishedUtc=datetime.datetime.now(datetime.timezone.utc).isoformat())
            with tempfile.NamedTemporaryFile(mode='w', dir=path.parent, delete=False) as output:
                json.dump(data, output); output.flush(); os.fsync(output.fileno()); temporary = output.name
            os.replace(temporary, path)
            """;
        var script = new StringBuilder();
        script.AppendLine("#!/bin/bash");
        script.AppendLine("set -u");
        script.AppendLine($"log={ShellQuote(LogPath)}");
        script.AppendLine($"status={ShellQuote(StatusPath)}");
        // From here all output, including the build's, goes to the log, and stdin is closed so
        // nothing waits on input.
        script.AppendLine("exec >>\"$log\" 2>&1 < /dev/null");
        script.AppendLine($"export MILEVAN_HOME={ShellQuote(paths.RootDirectory)}");
        script.AppendLine("finish() {");
        script.AppendLine("  python3 - \"$status\" \"$1\" <<'MILEVAN_STATUS_PY'");
        script.AppendLine(statusPy);
        script.AppendLine("MILEVAN_STATUS_PY");
        script.AppendLine("}");
        script.AppendLine($"echo 'Waiting for Lanverel Code (pid {processId}) to exit.'");
        // One check per second, so waitSeconds is roughly the longest the helper waits.
        script.AppendLine($"for ((attempt=0; attempt<{waitSeconds}; attempt++)); do");
        script.AppendLine($"  kill -0 {processId} 2>/dev/null || break");
        script.AppendLine("  sleep 1");
        script.AppendLine("done");
        script.AppendLine($"if kill -0 {processId} 2>/dev/null; then echo 'App is still running; rebuild cancelled.'; finish 125; exit 125; fi");
        // Exit code 126 records that the helper could not change directory or update status.
        script.AppendLine($"cd {ShellQuote(plan.RepositoryRoot!)} || {{ finish 126; exit 126; }}");
        script.AppendLine($"{ShellQuote(plan.BuildCommand)} {string.Join(' ', plan.BuildArguments.Select(ShellQuote))}");
        script.AppendLine("result=$?");
        // The status is recorded before the result is acted on, so a failed build is still
        // reported.
        script.AppendLine("finish \"$result\" || exit 126");
        script.AppendLine("if [[ $result -ne 0 ]]; then echo 'Build failed; app was not relaunched.'; exit \"$result\"; fi");
        // Exit code 127 records a build that reported success but left no executable to start.
        script.AppendLine($"if [[ ! -x {ShellQuote(plan.ExecutablePath!)} ]]; then echo 'Rebuilt executable is missing; app was not relaunched.'; finish 127; exit 127; fi");
        script.AppendLine($"cd {ShellQuote(Path.GetDirectoryName(plan.ExecutablePath)!)} || exit 126");
        script.AppendLine($"{ShellQuote(plan.ExecutablePath!)} >>\"$log\" 2>&1 < /dev/null &");
        script.AppendLine("echo \"Started native Lanverel Code (pid $!).\"");
        File.WriteAllText(scriptPath, script.ToString());
        return scriptPath;
    }

    /// <summary>The hand off's own record, or <see langword="null"/> when none has been written.</summary>
    public RelaunchStatus? ReadStatus()
    {
        try
        {
            return File.Exists(StatusPath)
                ? JsonSerializer.Deserialize<RelaunchStatus>(File.ReadAllText(StatusPath), Json)
                : null;
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Prefer PowerShell 7 from the path, falling back to Windows PowerShell.</summary>
    public static string FindPowerShell()
    {
        // Both names are tried so the lookup works whether or not the PATH entry carries the .exe
        // suffix.
        foreach (var candidate in new[] { "pwsh.exe", "pwsh" })
        {
            var onPath = (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator)
                .Select(dir => { try { return Path.Combine(dir.Trim(), candidate); } catch (ArgumentException) { return null; } })
                .FirstOrDefault(p => p is not null && File.Exists(p));
            if (onPath is not null)
            {
                return onPath;
            }
        }

        var inbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        // With no known location, the bare name is left for process start to resolve from PATH.
        return File.Exists(inbox) ? inbox : "powershell";
    }

    /// <summary>Whether <paramref name="path"/> is the <paramref name="root"/> directory or nested inside it.</summary>
    private static bool IsUnder(string path, string root)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A separator is appended to both sides so "C:\repo2" does not count as under "C:\repo".
        return (full + Path.DirectorySeparatorChar).StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Each embedded single quote closes the quoted string, adds a double-quoted quote and reopens
    /// it.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\"'\"'") + "'";
}
