/*
 * Persists services and their numbered revisions in two SQLite tables, opening a new unpooled
 * connection for every call. A services row holds the kind, the description and the active
 * version, which is 0 until activated; a revisions row holds the config JSON, the creation time
 * and the latest test outcome. AddRevisionAsync reads the current revisions, checks the baseline
 * and the kind, then writes both rows in one transaction. InitializeAsync has to run first so the
 * tables exist.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Sqlite;

/// <summary>Settings of a <see cref="SqliteServiceStore"/>.</summary>
public sealed class SqliteServiceStoreOptions
{
    /// <summary>The database file.</summary>
    public string DatabasePath { get; init; } = "services.db";

    /// <summary>A new revision must name the latest version its writer read; a stale writer is refused.</summary>
    public bool RequireReadBaseline { get; init; }
}

/// <summary>Saved services and their revisions in one SQLite database.</summary>
public sealed class SqliteServiceStore(SqliteServiceStoreOptions options) : IServiceStore
{
    /// <summary>
    /// With pooling off, disposing a connection closes the database file instead of keeping it open
    /// in a pool.
    /// </summary>
    private string Connection => new SqliteConnectionStringBuilder { DataSource = options.DatabasePath, Pooling = false }.ToString();

    /// <inheritdoc />
    public async Task InitializeAsync(CancellationToken ct)
    {
        // The parent folder is created first because SQLite creates the file but not its folder;
        // the default "services.db" lands in the current directory.
        if (Path.GetDirectoryName(Path.GetFullPath(options.DatabasePath)) is { } folder) Directory.CreateDirectory(folder);
        await using var db = await OpenAsync(ct).ConfigureAwait(false);
        // IF NOT EXISTS lets initialization run repeatedly; COLLATE NOCASE makes "Weather" and
        // "weather" the same service for lookups, keys and ordering.
        await ExecuteAsync(db, """
            CREATE TABLE IF NOT EXISTS services (name TEXT PRIMARY KEY COLLATE NOCASE, kind TEXT NOT NULL, description TEXT NOT NULL, active INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS revisions (name TEXT NOT NULL COLLATE NOCASE, version INTEGER NOT NULL, config TEXT NOT NULL, created TEXT NOT NULL,
                test_passed INTEGER NOT NULL DEFAULT 0, tested TEXT, PRIMARY KEY (name, version));
            """, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SavedService>> ListAsync(CancellationToken ct)
    {
        await using var db = await OpenAsync(ct).ConfigureAwait(false);
        var names = new List<string>();
        await using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT name FROM services ORDER BY name";
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false)) names.Add(reader.GetString(0));
        }
        var services = new List<SavedService>();
        // The names are collected and their reader closed before each service is read with its own
        // queries on the same connection.
        foreach (var name in names)
            if (await ReadAsync(db, name, ct).ConfigureAwait(false) is { } service) services.Add(service);
        return services;
    }

    /// <inheritdoc />
    public async Task<SavedService?> GetAsync(string name, CancellationToken ct)
    {
        await using var db = await OpenAsync(ct).ConfigureAwait(false);
        return await ReadAsync(db, name, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ServiceRevision> AddRevisionAsync(string name, ServiceKind kind, string description, JsonElement config,
        int baselineVersion, CancellationToken ct)
    {
        await using var db = await OpenAsync(ct).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await db.BeginTransactionAsync(ct).ConfigureAwait(false);
        var existing = await ReadAsync(db, name, ct).ConfigureAwait(false);
        // The highest stored version, or 0 for a new service: with versions 1 to 3, the new
        // revision is 4.
        var latest = existing?.Revisions.Max(r => r.Version) ?? 0;
        // With the option on, the baseline must equal that highest version (0 for a new service):
        // a writer who read 3 while another added 4 is refused. With it off, the baseline is
        // ignored.
        if (options.RequireReadBaseline && latest != baselineVersion)
            throw new InvalidOperationException($"Service '{name}' changed since it was read (now at revision {latest}). Read it again before revising.");
        // A service's kind is fixed by its first revision.
        if (existing is not null && existing.Kind != kind)
            throw new InvalidOperationException($"Service '{name}' is a {existing.Kind} service.");
        // The config is cloned so the returned revision does not depend on the caller's document.
        var revision = new ServiceRevision(latest + 1, config.Clone(), DateTimeOffset.UtcNow);
        // A new service starts with active 0; an existing one only gets the new description and
        // keeps its kind and the casing of its first stored name.
        await ExecuteAsync(db, existing is null
            ? "INSERT INTO services (name, kind, description) VALUES ($name, $kind, $description)"
            : "UPDATE services SET description = $description WHERE name = $name", ct,
            ("$name", name), ("$kind", kind.ToString()), ("$description", description)).ConfigureAwait(false);
        // The time is written in round-trip "O" format, which ReadAsync parses back; test_passed
        // starts at 0.
        await ExecuteAsync(db, "INSERT INTO revisions (name, version, config, created) VALUES ($name, $version, $config, $created)", ct,
            ("$name", name), ("$version", revision.Version), ("$config", config.GetRawText()), ("$created", revision.CreatedAt.ToString("O"))).ConfigureAwait(false);
        // An exception before this commit leaves the transaction uncommitted, and disposing it
        // rolls back both writes.
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        return revision;
    }

    /// <inheritdoc />
    public async Task RecordTestAsync(string name, int version, bool passed, CancellationToken ct)
    {
        await using var db = await OpenAsync(ct).ConfigureAwait(false);
        // Overwrites the previous outcome and time; an unknown name or version matches no row and
        // changes nothing, without error.
        await ExecuteAsync(db, "UPDATE revisions SET test_passed = $passed, tested = $tested WHERE name = $name AND version = $version", ct,
            ("$passed", passed ? 1 : 0), ("$tested", DateTimeOffset.UtcNow.ToString("O")), ("$name", name), ("$version", version)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task ActivateAsync(string name, int version, CancellationToken ct)
    {
        await using var db = await OpenAsync(ct).ConfigureAwait(false);
        // No test is checked here; an unknown name updates nothing.
        await ExecuteAsync(db, "UPDATE services SET active = $version WHERE name = $name", ct, ("$version", version), ("$name", name)).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var db = new SqliteConnection(Connection);
        await db.OpenAsync(ct).ConfigureAwait(false);
        return db;
    }

    private static async Task<SavedService?> ReadAsync(SqliteConnection db, string name, CancellationToken ct)
    {
        await using var command = db.CreateCommand();
        command.CommandText = "SELECT name, kind, description, active FROM services WHERE name = $name";
        command.Parameters.AddWithValue("$name", name);
        // The kind text is parsed with Enum.Parse, matching the ToString value that
        // AddRevisionAsync writes.
        string stored, description; ServiceKind kind; int active;
        await using (var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            if (!await reader.ReadAsync(ct).ConfigureAwait(false)) return null;
            (stored, kind, description, active) = (reader.GetString(0), Enum.Parse<ServiceKind>(reader.GetString(1)), reader.GetString(2), reader.GetInt32(3));
        }
        // The same command is reused with its $name parameter; revisions come back in ascending
        // version order.
        command.CommandText = "SELECT version, config, created, test_passed, tested FROM revisions WHERE name = $name ORDER BY version";
        var revisions = new List<ServiceRevision>();
        await using (var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false))
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // The root is cloned so it survives the disposal of its document at the end of
                // each iteration.
                using var config = JsonDocument.Parse(reader.GetString(1));
                revisions.Add(new ServiceRevision(reader.GetInt32(0), config.RootElement.Clone(), DateTimeOffset.Parse(reader.GetString(2)))
                {
                    // Only 1 counts as passed; a NULL tested column means the revision was never
                    // tested.
                    TestPassed = reader.GetInt32(3) == 1,
                    TestedAt = reader.IsDBNull(4) ? null : DateTimeOffset.Parse(reader.GetString(4))
                });
            }
        // The stored name is returned, so a lookup of "WEATHER" yields the casing first saved.
        return new SavedService(stored, kind, description, revisions) { ActiveRevision = active };
    }

    private static async Task ExecuteAsync(SqliteConnection db, string sql, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        await using var command = db.CreateCommand();
        command.CommandText = sql;
        // Values are bound as parameters rather than spliced into the SQL text.
        foreach (var (parameter, value) in parameters) command.Parameters.AddWithValue(parameter, value);
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
