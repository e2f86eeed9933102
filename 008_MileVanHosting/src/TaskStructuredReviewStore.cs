/*
 * Keeps structured review state for one path and review side of one task session. The state lives
 * in a per-task ledger file capped at 16 rows, each keyed by a SHA-256 hash of the session fields,
 * root identity, path, original path and side. Observe only reads. Update reads the ledger, bumps
 * its version, lets the caller derive the new row from the current row and that version, evicts
 * one row when the ledger is full, and writes the ledger back.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding;
using SydeTor.Coding.Review;

namespace MileVan.Hosting;

/// <summary>
/// One edition of one path under one task worktree contract. The key inside this
/// task's file also carries the session identity and staged/worktree side.
/// </summary>
internal sealed class TaskStructuredReviewStore(
    MileVanDataPaths paths,
    WorkspaceSessionInfo session,
    string rootIdentity,
    string path,
    string? originalPath,
    GitReviewSide side)
{
    private string Key => Convert.ToHexString(SHA256.HashData(JsonSerializer
        .SerializeToUtf8Bytes(new
        {
            session.Id,
            session.CreatedUtc,
            session.RepositoryRoot,
            session.WorkingRoot,
            session.TaskWorktree,
            rootIdentity,
            path,
            originalPath,
            side,
        })));

    internal static string FileFor(MileVanDataPaths paths, string task)
    {
        StorageIds.Validate(task, "conversationId");
        return Path.Combine(paths.SessionsDirectory, task + ".review-findings.json");
    }

    private const int Limit = 16;

    private Ledger Read()
    {
        var file = FileFor(paths, session.Id);
        try
        {
            // The 16 MiB size check runs before any parsing.
            if (new FileInfo(file).Length > 16 * 1024 * 1024)
            {
                throw new InvalidDataException(
                    "The saved review file exceeds its size limit.");
            }
            var value = AtomicJsonFile.Read<Ledger>(file);
            // A negative version, a missing row map or more than 16 rows makes the whole file
            // unreadable rather than partially used.
            if (value is null || value.Version < 0 || value.Rows is null
                || value.Rows.Count > Limit)
            {
                throw new InvalidDataException(
                    "The saved reviews could not be read.");
            }
            return value;
        }
        catch (FileNotFoundException) { return new(0, [], 0L); }
        catch (DirectoryNotFoundException) { return new(0, [], 0L); }
    }

    internal StructuredReviewState Observe() => Read().At(Key);

    internal StructuredReviewState Update(
        Func<StructuredReviewState, long, StructuredReviewState> change)
    {
        var ledger = Read();
        var key = Key;
        var version = checked(ledger.Version + 1);
        // The change sees the row as it was before eviction, so a new key starts from the old
        // EvictedThrough value.
        var state = change(ledger.At(key), version);
        // When all 16 rows are taken and the key is new, the row with the lowest max of its viewed
        // and run versions is dropped. For example, a full ledger at version 9 gets version 10 and
        // EvictedThrough 10.
        if (ledger.Rows.Count == Limit && !ledger.Rows.ContainsKey(key))
        {
            ledger.Rows.Remove(ledger.Rows.MinBy(
                row => Math.Max(row.Value.ViewedVersion, row.Value.RunVersion)).Key);
            ledger = ledger with { EvictedThrough = version };
        }
        ledger.Rows[key] = state;
        AtomicJsonFile.Write(
            FileFor(paths, session.Id), ledger with { Version = version },
            maxBackups: 8);
        return state;
    }

    private sealed record Ledger(
        long Version,
        Dictionary<string, StructuredReviewState> Rows,
        long EvictedThrough = 0)
    {
        /// <summary>
        /// A key with no row reads as a default state built from EvictedThrough, which stays 0
        /// until the first eviction.
        /// </summary>
        public StructuredReviewState At(string key) => Rows.GetValueOrDefault(key)
            ?? new(EvictedThrough, null, EvictedThrough, null, false);
    }
}
