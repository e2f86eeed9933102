using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Options;
using SydeTor.Missions;

namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>
/// Starts and tracks long-running shell processes detached from the foreground turn: agent and action
/// shells under an owner key, user commands and terminals of a task. Each shell keeps a bounded tail of its
/// output; every start, output chunk, exit, stop and removal is published through <see cref="Changed"/>.
/// </summary>
public sealed partial class BackgroundShellManager : IDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Shell> _shells = new(StringComparer.Ordinal);
    private readonly BackgroundShellOptions _options;
    private readonly BackgroundShellOwnership? _ownership;
    private long _nextId;

    public BackgroundShellManager(IOptions<BackgroundShellOptions> options, BackgroundShellOwnership? ownership = null)
    {
        _options = options.Value;
        _ownership = ownership;
    }

    /// <summary>Raised off the caller's thread for every lifecycle and output change of any shell.</summary>
    public event Action<BackgroundShellChange>? Changed;

    /// <summary>Shells of every owner whose process is still running.</summary>
    public int RunningCount
    {
        get { lock (_gate) return _shells.Values.Count(s => s.Snapshot().IsRunning); }
    }

    /// <summary>Starts <paramref name="command"/> through the platform shell for an agent or action owner.</summary>
    public Task<BackgroundShellInfo> StartAsync(
        string owner, string command, string workingDirectory, string? name = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Launch(Prepare(owner, command, workingDirectory, name, BackgroundShellKind.Agent, null, null), resume: null));
    }

    /// <summary>
    /// Starts a command the user typed for a task. <paramref name="validate"/> runs first and refuses the start
    /// by throwing.
    /// </summary>
    public async Task<BackgroundShellInfo> StartUserAsync(
        string owner, string command, string workingDirectory,
        Func<CancellationToken, Task> validate, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(command))
            throw new ArgumentException("Enter a command to run.", nameof(command));
        await validate(ct).ConfigureAwait(false);
        return Launch(Prepare(owner, command, workingDirectory, null, BackgroundShellKind.UserRequested, null, null), resume: null);
    }

    /// <summary>
    /// Starts an interactive shell for the task checkout in <paramref name="binding"/>. The process itself is
    /// started inside <paramref name="resume"/>, so the caller decides, under its own lock, whether the start
    /// may still happen.
    /// </summary>
    public async Task<BackgroundShellInfo> StartTerminalAsync(
        TaskCommandBinding binding, int columns, int rows,
        Func<CancellationToken, Task> validate, Action<Action> resume, CancellationToken ct = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(rows, 1);
        await validate(ct).ConfigureAwait(false);
        var start = new ProcessStartInfo();
        if (OperatingSystem.IsWindows())
            start.FileName = "cmd.exe";
        else
        {
            start.FileName = "/bin/sh";
            start.ArgumentList.Add("-i");
        }
        start.Environment["COLUMNS"] = columns.ToString();
        start.Environment["LINES"] = rows.ToString();
        var shell = Prepare(binding.TaskId, start.FileName, binding.WorkingDirectory, null,
            BackgroundShellKind.Terminal, binding, start);
        shell.Columns = columns;
        shell.Rows = rows;
        return Launch(shell, resume);
    }

    /// <summary>All shells of <paramref name="owner"/>, terminals included, oldest first.</summary>
    public IReadOnlyList<BackgroundShellInfo> List(string owner)
    {
        lock (_gate)
            return _shells.Values.Where(s => s.Owner == owner).Select(s => s.Snapshot()).ToArray();
    }

    /// <summary>The task's command runs (terminals excluded), oldest first.</summary>
    public IReadOnlyList<BackgroundShellInfo> ListForTask(string taskId)
    {
        lock (_gate)
            return _shells.Values.Where(s => s.Owner == taskId && s.Kind != BackgroundShellKind.Terminal)
                .Select(s => s.Snapshot()).ToArray();
    }

    /// <summary>The terminals started for exactly this binding.</summary>
    public IReadOnlyList<BackgroundShellInfo> ListTerminals(TaskCommandBinding binding)
    {
        lock (_gate)
            return _shells.Values.Where(s => s.Kind == BackgroundShellKind.Terminal && s.Binding == binding)
                .Select(s => s.Snapshot()).ToArray();
    }

    /// <summary>The task's terminals started under owner generation <paramref name="generation"/>, with their bindings.</summary>
    public IReadOnlyList<(TaskCommandBinding Binding, BackgroundShellInfo Terminal)> ListTerminals(string taskId, Guid generation)
    {
        lock (_gate)
            return _shells.Values
                .Where(s => s.Kind == BackgroundShellKind.Terminal && s.Owner == taskId &&
                    s.Binding!.OwnerGeneration == generation)
                .Select(s => (s.Binding!, s.Snapshot())).ToArray();
    }

    /// <summary>The last <paramref name="maxCharacters"/> characters of a shell's retained output.</summary>
    public string Peek(string owner, string id, int maxCharacters)
    {
        var shell = Find(owner, id) ?? throw new InvalidOperationException("That background shell is not listed.");
        var text = shell.Text();
        return text.Length <= maxCharacters ? text : text[^maxCharacters..];
    }

    /// <summary>
    /// A window of a task command's retained output: the tail, or, with <paramref name="search"/>, the part
    /// starting at its first match (case-insensitive), with the match count over all retained output.
    /// </summary>
    public Task<TaskCommandOutput> InspectForTaskAsync(string taskId, string id, string? search, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var shell = FindForTask(taskId, id);
        var text = shell.Text();
        var window = _options.MaxWindowCharacters;
        if (string.IsNullOrEmpty(search))
        {
            var start = Math.Max(0, text.Length - window);
            return Task.FromResult(new TaskCommandOutput(text[start..], 0, start, shell.Dropped));
        }
        var matches = 0;
        var first = -1;
        for (var at = text.IndexOf(search, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = text.IndexOf(search, at + search.Length, StringComparison.OrdinalIgnoreCase))
        {
            if (first < 0) first = at;
            matches++;
        }
        if (first < 0)
            return Task.FromResult(new TaskCommandOutput("", 0, text.Length, shell.Dropped));
        var length = Math.Min(window, text.Length - first);
        return Task.FromResult(new TaskCommandOutput(
            text.Substring(first, length), matches, text.Length - length, shell.Dropped));
    }

    /// <summary>Terminal bytes written after <paramref name="cursor"/>; a cursor before the retained output replays from its start.</summary>
    public TaskTerminalOutput ReadTerminal(TaskCommandBinding binding, string id, long cursor)
    {
        var shell = FindTerminal(binding, id);
        lock (shell.Gate)
        {
            var truncated = cursor < shell.ByteBase;
            var from = Math.Max(cursor, shell.ByteBase);
            var end = shell.ByteBase + shell.Bytes.Count;
            var bytes = from >= end ? [] : shell.Bytes.GetRange((int)(from - shell.ByteBase), (int)(end - from)).ToArray();
            return new TaskTerminalOutput(bytes, Math.Max(from, end), truncated);
        }
    }

    /// <summary>
    /// Sends keyboard input to a terminal. The shell runs on pipes, not a console, so input is echoed into the
    /// output and Enter (carriage return) is passed on as a line end.
    /// </summary>
    public async Task WriteTerminalAsync(TaskCommandBinding binding, string id, byte[] data, CancellationToken ct)
    {
        var shell = FindTerminal(binding, id);
        if (!shell.Snapshot().IsRunning)
            throw new InvalidOperationException("The terminal has ended.");
        var input = OperatingSystem.IsWindows()
            ? data
            : data.Select(b => b == (byte)'\r' ? (byte)'\n' : b).ToArray();
        var echo = data.SelectMany(b => b == (byte)'\r' ? new[] { (byte)'\r', (byte)'\n' } : new[] { b }).ToArray();
        shell.AppendBytes(echo, _options.MaxOutputCharacters);
        await shell.Process.StandardInput.BaseStream.WriteAsync(input, ct).ConfigureAwait(false);
        await shell.Process.StandardInput.BaseStream.FlushAsync(ct).ConfigureAwait(false);
        Raise(shell, BackgroundShellChangeKind.Output);
    }

    /// <summary>
    /// Records the terminal's new size. A pipe-backed shell has no console to resize; programs started later
    /// in it read COLUMNS and LINES from the size it started with.
    /// </summary>
    public Task ResizeTerminalAsync(TaskCommandBinding binding, string id, int columns, int rows, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(rows, 1);
        var shell = FindTerminal(binding, id);
        lock (shell.Gate)
        {
            shell.Columns = columns;
            shell.Rows = rows;
        }
        return Task.CompletedTask;
    }

    /// <summary>Stops one shell of <paramref name="owner"/>; null when the owner has no such shell.</summary>
    public BackgroundShellInfo? Stop(string owner, string id)
        => Find(owner, id) is { } shell ? StopShell(shell) : null;

    /// <summary>Stops one command run of the task.</summary>
    public BackgroundShellInfo StopForTask(string taskId, string id) => StopShell(FindForTask(taskId, id));

    public Task<BackgroundShellInfo> StopTerminalAsync(TaskCommandBinding binding, string id, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var shell = FindTerminal(binding, id);
        return Task.Run(() => StopShell(shell), ct);
    }

    /// <summary>Removes a finished shell and its output. A running shell must be stopped first.</summary>
    public bool Forget(string owner, string id) => Find(owner, id) is { } shell && Remove(shell);

    public bool ForgetForTask(string taskId, string id) => Remove(FindForTask(taskId, id));

    public bool RemoveTerminal(TaskCommandBinding binding, string id) => Remove(FindTerminal(binding, id));

    /// <summary>Stops every running shell of <paramref name="owner"/>.</summary>
    public void StopAll(string owner)
    {
        List<Shell> running;
        lock (_gate)
            running = _shells.Values.Where(s => s.Owner == owner && s.Snapshot().IsRunning).ToList();
        var failures = new List<Exception>();
        foreach (var shell in running)
        {
            if (StopShell(shell).Status == BackgroundShellStatus.CleanupPending)
                failures.Add(new InvalidOperationException($"Background shell {shell.Id} did not exit."));
        }
        if (failures.Count > 0) throw new AggregateException(failures);
    }

    /// <summary>Stops and removes every shell of a deleted session.</summary>
    public void PurgeSession(string owner)
    {
        StopAll(owner);
        List<Shell> shells;
        lock (_gate)
            shells = _shells.Values.Where(s => s.Owner == owner).ToList();
        foreach (var shell in shells) Remove(shell);
    }

    public void Dispose()
    {
        List<Shell> running;
        lock (_gate)
            running = _shells.Values.Where(s => s.Snapshot().IsRunning).ToList();
        foreach (var shell in running) StopShell(shell);
    }

    private Shell Prepare(
        string owner, string command, string workingDirectory, string? name, BackgroundShellKind kind,
        TaskCommandBinding? binding, ProcessStartInfo? start, Guid? invocation = null, Action? onExit = null)
    {
        if (!Directory.Exists(workingDirectory))
            throw new InvalidOperationException("The working folder does not exist.");
        if (start is null)
        {
            start = new ProcessStartInfo();
            PlatformShell.SetCommand(start, command);
            PlatformShell.UseVerbatimCommandLine(start);
        }
        start.WorkingDirectory = workingDirectory;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        var id = "sh-" + Interlocked.Increment(ref _nextId).ToString("D4");
        return new Shell(id, owner, name, command, workingDirectory, kind, binding, new Process { StartInfo = start, EnableRaisingEvents = true })
        {
            ProjectInvocation = invocation,
            OnExit = onExit ?? (() => { }),
        };
    }

    private BackgroundShellInfo Launch(Shell shell, Action<Action>? resume)
    {
        void Start()
        {
            shell.Process.Start();
            shell.StartedUtc = DateTime.UtcNow;
            lock (_gate) _shells[shell.Id] = shell;
        }
        try
        {
            if (resume is null) Start();
            else resume(Start);
        }
        catch
        {
            shell.Process.Dispose();
            throw;
        }
        _ownership?.Record(shell.Owner, shell.Process);
        // A command reads no input: its stdin is closed so a prompt ends instead of waiting forever.
        if (shell.Kind != BackgroundShellKind.Terminal)
        {
            try { shell.Process.StandardInput.Close(); }
            catch (IOException) { /* the process already exited */ }
        }
        var readers = new[]
        {
            PumpAsync(shell, shell.Process.StandardOutput.BaseStream),
            PumpAsync(shell, shell.Process.StandardError.BaseStream),
        };
        _ = Task.Run(async () =>
        {
            await Task.WhenAll(readers).ConfigureAwait(false);
            await shell.Process.WaitForExitAsync().ConfigureAwait(false);
            Finish(shell);
        });
        Raise(shell, BackgroundShellChangeKind.Started);
        return shell.Snapshot();
    }

    private async Task PumpAsync(Shell shell, Stream stream)
    {
        var decoder = Encoding.UTF8.GetDecoder();
        var buffer = new byte[8192];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                if (shell.Kind == BackgroundShellKind.Terminal)
                    shell.AppendBytes(buffer.AsSpan(0, read).ToArray(), _options.MaxOutputCharacters);
                else
                    shell.AppendText(chars.AsSpan(0, decoder.GetChars(buffer, 0, read, chars, 0)), _options.MaxOutputCharacters);
                Raise(shell, BackgroundShellChangeKind.Output);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The pipe closed with the process.
        }
    }

    private void Finish(Shell shell)
    {
        BackgroundShellChangeKind kind;
        lock (shell.Gate)
        {
            shell.ExitCode = shell.Process.ExitCode;
            shell.Status = shell.StopRequested ? BackgroundShellStatus.Stopped : BackgroundShellStatus.Exited;
            kind = shell.StopRequested ? BackgroundShellChangeKind.Stopped : BackgroundShellChangeKind.Exited;
            shell.OnExit();
            shell.Exited.TrySetResult();
        }
        _ownership?.Release(shell.Owner, shell.Process.Id);
        Raise(shell, kind);
    }

    private BackgroundShellInfo StopShell(Shell shell)
    {
        lock (shell.Gate)
        {
            if (!shell.Snapshot().IsRunning && shell.Status != BackgroundShellStatus.CleanupPending)
                return shell.Snapshot();
            shell.StopRequested = true;
            shell.Status = BackgroundShellStatus.Stopping;
        }
        try { shell.Process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { /* it already exited */ }
        if (!shell.Exited.Task.Wait(_options.StopTimeout))
        {
            lock (shell.Gate) shell.Status = BackgroundShellStatus.CleanupPending;
            Raise(shell, BackgroundShellChangeKind.Stopped);
        }
        return shell.Snapshot();
    }

    private bool Remove(Shell shell)
    {
        if (shell.Snapshot().IsRunning || shell.Status == BackgroundShellStatus.CleanupPending)
            throw new InvalidOperationException("Stop the command before removing it.");
        lock (_gate)
            if (!_shells.Remove(shell.Id)) return false;
        shell.Process.Dispose();
        Raise(shell, BackgroundShellChangeKind.Removed);
        return true;
    }

    private Shell? Find(string owner, string id)
    {
        lock (_gate)
            return _shells.TryGetValue(id, out var shell) && shell.Owner == owner ? shell : null;
    }

    private Shell FindForTask(string taskId, string id)
        => Find(taskId, id) is { Kind: not BackgroundShellKind.Terminal } shell
            ? shell
            : throw new InvalidOperationException("That command is not listed for this task.");

    private Shell FindTerminal(TaskCommandBinding binding, string id)
        => Find(binding.TaskId, id) is { Kind: BackgroundShellKind.Terminal } shell && shell.Binding == binding
            ? shell
            : throw new InvalidOperationException("That terminal is not listed for this task checkout.");

    private void Raise(Shell shell, BackgroundShellChangeKind kind)
        => Changed?.Invoke(new BackgroundShellChange(shell.Owner, shell.Id, kind));

    /// <summary>One tracked process with its retained output.</summary>
    private sealed class Shell(
        string id, string owner, string? name, string command, string workingDirectory,
        BackgroundShellKind kind, TaskCommandBinding? binding, Process process)
    {
        public readonly object Gate = new();
        public string Id { get; } = id;
        public string Owner { get; } = owner;
        public BackgroundShellKind Kind { get; } = kind;
        public TaskCommandBinding? Binding { get; } = binding;
        public Process Process { get; } = process;
        public TaskCompletionSource Exited { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public DateTime StartedUtc { get; set; }
        public BackgroundShellStatus Status { get; set; }
        public int? ExitCode { get; set; }
        public bool StopRequested { get; set; }
        public int Columns { get; set; }
        public int Rows { get; set; }
        public Guid? ProjectInvocation { get; init; }
        public string? ProjectCommandResult { get; set; }
        public Routing.CodingTestEvidence? ProjectEvidence { get; set; }
        /// <summary>Runs under <see cref="Gate"/> once the process has exited, before the exit is published.</summary>
        public Action OnExit { get; init; } = () => { };
        public StringBuilder Output { get; } = new();
        public List<byte> Bytes { get; } = [];
        public long ByteBase { get; set; }
        public long Dropped { get; private set; }

        public string Text()
        {
            lock (Gate) return Output.ToString();
        }

        public void AppendText(ReadOnlySpan<char> text, int limit)
        {
            lock (Gate)
            {
                Output.Append(text);
                if (Output.Length <= limit) return;
                var excess = Output.Length - limit;
                Output.Remove(0, excess);
                Dropped += excess;
            }
        }

        public void AppendBytes(byte[] bytes, int limit)
        {
            lock (Gate)
            {
                Bytes.AddRange(bytes);
                if (Bytes.Count <= limit) return;
                var excess = Bytes.Count - limit;
                Bytes.RemoveRange(0, excess);
                ByteBase += excess;
                Dropped += excess;
            }
        }

        public BackgroundShellInfo Snapshot()
        {
            lock (Gate)
                return new BackgroundShellInfo
                {
                    Id = Id,
                    Owner = Owner,
                    Name = name,
                    Command = command,
                    WorkingDirectory = workingDirectory,
                    Kind = Kind,
                    Status = Status,
                    ExitCode = ExitCode,
                    StartedUtc = StartedUtc,
                    ProjectInvocation = ProjectInvocation,
                    ProjectCommandResult = ProjectCommandResult,
                    OutputIncomplete = Dropped > 0,
                };
        }
    }
}
