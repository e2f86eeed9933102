using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>
/// Records, per owner, the processes that background shells started, in files under the profile root, so a
/// later owner of the same task can tell whether a shell from an earlier process may still be running.
/// </summary>
public sealed class BackgroundShellOwnership
{
    private readonly object _gate = new();
    private readonly string _directory;

    public BackgroundShellOwnership(string rootDirectory)
    {
        _directory = Path.Combine(rootDirectory, "background-shells");
    }

    private sealed record Worker(int ProcessId, DateTime StartedUtc);

    /// <summary>Notes a started shell process for <paramref name="owner"/>; one that already exited needs no record.</summary>
    public void Record(string owner, Process process)
    {
        DateTime started;
        // A process that already exited (and was reaped) has no start time left to read, and no process to track.
        try { started = process.StartTime.ToUniversalTime(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { return; }
        var worker = new Worker(process.Id, started);
        lock (_gate)
        {
            var workers = Read(owner);
            workers.Add(worker);
            Write(owner, workers);
        }
    }

    /// <summary>Drops a process that has exited from the owner's record.</summary>
    public void Release(string owner, int processId)
    {
        lock (_gate)
        {
            var workers = Read(owner);
            if (workers.RemoveAll(w => w.ProcessId == processId) > 0)
                Write(owner, workers);
        }
    }

    /// <summary>
    /// True when no recorded process of <paramref name="owner"/> is still alive. Processes that are gone, or
    /// whose id now names another process (a different start time), are dropped from the record.
    /// </summary>
    public Task<bool> PreviousWorkersStoppedAsync(string owner, ILogger logger, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            var alive = Read(owner).Where(IsAlive).ToList();
            foreach (var worker in alive)
                logger.LogWarning("Background shell process {ProcessId} of {Owner} is still running.", worker.ProcessId, owner);
            Write(owner, alive);
            return Task.FromResult(alive.Count == 0);
        }
    }

    private static bool IsAlive(Worker worker)
    {
        try
        {
            using var process = Process.GetProcessById(worker.ProcessId);
            // Start times are compared to a second, so a reused process id does not count as ours.
            return !process.HasExited &&
                Math.Abs((process.StartTime.ToUniversalTime() - worker.StartedUtc).TotalSeconds) < 1;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private string FileFor(string owner) => Path.Combine(_directory,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))) + ".json");

    private List<Worker> Read(string owner)
    {
        var path = FileFor(owner);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<List<Worker>>(File.ReadAllText(path)) ?? []
            : [];
    }

    private void Write(string owner, List<Worker> workers)
    {
        var path = FileFor(owner);
        if (workers.Count == 0)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        Directory.CreateDirectory(_directory);
        File.WriteAllText(path, JsonSerializer.Serialize(workers));
    }
}
