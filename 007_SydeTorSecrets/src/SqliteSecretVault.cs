/*
 * Keeps secrets in one SQLite table keyed by a name that compares without regard to case. Every
 * public method opens its own connection through OpenAsync, which creates the table and adds a
 * missing last_used_at column on the first call. Writes pass the request through Seal first, which
 * protects value, username and notes and records whether the value came back encrypted. Times are
 * stored as UTC ticks, and every write raises updated_at by at least one tick, so TrySetAsync and
 * TryDeleteAsync can treat the pair created_at and updated_at as a version that shows whether the
 * row changed since the caller read it.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SydeTor.Secrets;

/// <summary>
/// The secret vault as one SQLite file: a row a secret, its value, username and notes sealed by the
/// <see cref="ISecretProtector"/>, its name, kind and site in the clear. Names compare without
/// regard to case.
/// </summary>
public sealed class SqliteSecretVault : ISecretVault, IConditionalSecretVault
{
    /// <summary>
    /// The order here is the order ReadEntry reads by index, 0 to 7, so the two change together;
    /// value, username and notes are left out, so listing never unprotects anything.
    /// </summary>
    private const string Columns = "name, kind, site, username_hint, encrypted, created_at, updated_at, last_used_at";

    private readonly string _connectionString;
    private readonly ISecretProtector _protector;
    private readonly ILogger<SqliteSecretVault> _logger;
    /// <summary>
    /// Serializes only the schema setup in OpenAsync; queries themselves run without it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Read without the gate as a fast path and checked again under it, so setup runs once per
    /// instance.
    /// </summary>
    private bool _initialized;

    /// <summary>Opens (creating on first write) the vault at <paramref name="databasePath"/>.</summary>
    public SqliteSecretVault(string databasePath, ISecretProtector protector, ILogger<SqliteSecretVault> logger)
    {
        // Pooling is off, so each connection is opened and closed with its using block.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString();
        _protector = protector;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<SecretEntry> SetAsync(SecretWriteRequest request, CancellationToken ct = default)
    {
        // Sealing comes before the connection opens, so a blank name or a failing protector throws
        // without touching the file.
        var row = Seal(request);
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        // On a name clash the row keeps its stored name spelling, created_at and last_used_at.
        // updated_at becomes the later of now and the old value plus one tick: old 1000 and now
        // 990 after a clock step back gives 1001, so any version read earlier no longer matches.
        await using var command = Command(connection, """
            INSERT INTO secrets (name, kind, site, value, username, username_hint, notes, encrypted, created_at, updated_at)
            VALUES ($name, $kind, $site, $value, $username, $hint, $notes, $encrypted, $now, $now)
            ON CONFLICT(name) DO UPDATE SET kind = excluded.kind, site = excluded.site, value = excluded.value,
                username = excluded.username, username_hint = excluded.username_hint, notes = excluded.notes,
                encrypted = excluded.encrypted, updated_at = MAX(excluded.updated_at, secrets.updated_at + 1)
            """, row);
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        _logger.LogDebug("Stored secret {Name}.", row.Name);
        // Read back on the same connection to return the row as stored, which may carry the
        // earlier spelling of the name and its original created_at.
        return await GetEntryAsync(connection, row.Name, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"The secret {row.Name} was not stored.");
    }

    /// <inheritdoc />
    public async Task<bool> TryCreateAsync(SecretWriteRequest request, CancellationToken ct = default)
    {
        var row = Seal(request);
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = Command(connection, """
            INSERT INTO secrets (name, kind, site, value, username, username_hint, notes, encrypted, created_at, updated_at)
            VALUES ($name, $kind, $site, $value, $username, $hint, $notes, $encrypted, $now, $now)
            ON CONFLICT(name) DO NOTHING
            """, row);
        // DO NOTHING leaves the change count at 0 when the name exists in any case, so 1 means
        // this call created the row.
        return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 1;
    }

    /// <inheritdoc />
    public async Task<bool> TrySetAsync(SecretWriteRequest request, SecretEntry expected, CancellationToken ct = default)
    {
        var row = Seal(request);
        // Both names are only trimmed, so the request and the expected row must match ignoring
        // case: "Api" and "api " match, while a different name returns false before anything is
        // opened.
        if (!string.Equals(row.Name, Key(expected.Name), StringComparison.OrdinalIgnoreCase)) return false;
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = Command(connection, """
            UPDATE secrets SET kind = $kind, site = $site, value = $value, username = $username, username_hint = $hint,
                notes = $notes, encrypted = $encrypted, updated_at = MAX($now, updated_at + 1)
            WHERE name = $name AND created_at = $expectedCreated AND updated_at = $expectedUpdated
            """, row);
        // The update applies only when both stored times still equal the caller's copy; any write
        // in between raised updated_at, so no row matches and false comes back.
        command.Parameters.AddWithValue("$expectedCreated", expected.CreatedUtc.UtcTicks);
        command.Parameters.AddWithValue("$expectedUpdated", expected.UpdatedUtc.UtcTicks);
        return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 1;
    }

    /// <inheritdoc />
    public async Task<bool> TryDeleteAsync(SecretEntry expected, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The same version check as TrySetAsync: a row written since the caller read it is left in
        // place and false comes back.
        command.CommandText = "DELETE FROM secrets WHERE name = $name AND created_at = $created AND updated_at = $updated";
        command.Parameters.AddWithValue("$name", Key(expected.Name));
        command.Parameters.AddWithValue("$created", expected.CreatedUtc.UtcTicks);
        command.Parameters.AddWithValue("$updated", expected.UpdatedUtc.UtcTicks);
        return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 1;
    }

    /// <inheritdoc />
    public async Task<string?> GetValueAsync(string name, CancellationToken ct = default) =>
        (await GetLoginAsync(name, ct).ConfigureAwait(false))?.Password;

    /// <inheritdoc />
    public async Task<SecretEntry?> GetEntryAsync(string name, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        // Key only trims; the column's NOCASE collation makes the equality ignore case.
        return await GetEntryAsync(connection, Key(name), ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<SecretLogin?> GetLoginAsync(string name, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Notes are not read here; only value and username are unprotected.
        command.CommandText = "SELECT name, value, username, site FROM secrets WHERE name = $name";
        command.Parameters.AddWithValue("$name", Key(name));
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false)) return null;
        var login = new SecretLogin(
            reader.GetString(0),
            _protector.Unprotect(reader.GetString(1)),
            reader.IsDBNull(2) ? null : _protector.Unprotect(reader.GetString(2)),
            reader.IsDBNull(3) ? null : reader.GetString(3));
        // A value read for use marks the row as used (the settings' "Last used" column).
        await using var used = connection.CreateCommand();
        // last_used_at is the only column touched, so reading a value does not move updated_at or
        // spoil a version held for TrySetAsync.
        used.CommandText = "UPDATE secrets SET last_used_at = $now WHERE name = $name";
        used.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcTicks);
        // The name read from the row is used, so the stored spelling is matched.
        used.Parameters.AddWithValue("$name", login.Name);
        await used.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return login;
    }

    /// <inheritdoc />
    public async Task<bool> HasAsync(string name, CancellationToken ct = default) =>
        await GetEntryAsync(name, ct).ConfigureAwait(false) is not null;

    /// <inheritdoc />
    public async Task<IReadOnlyList<SecretEntry>> ListAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The name column's NOCASE collation makes this order ignore case, so "Beta" sorts after
        // "alpha".
        command.CommandText = $"SELECT {Columns} FROM secrets ORDER BY name";
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var entries = new List<SecretEntry>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false)) entries.Add(ReadEntry(reader));
        return entries;
    }

    /// <inheritdoc />
    public async Task<bool> DeleteAsync(string name, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM secrets WHERE name = $name";
        command.Parameters.AddWithValue("$name", Key(name));
        // The name is the primary key, so at most one row goes and greater than zero means it
        // existed.
        return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) > 0;
    }

    /// <inheritdoc />
    public async Task<bool> TrySetSiteAsync(string name, string site, bool overwriteExisting, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // With $overwrite false, a site that is NULL or the empty string counts as unbound and any
        // other binding stays; a change also raises updated_at, so versions read earlier go stale.
        command.CommandText = """
            UPDATE secrets SET site = $site, updated_at = MAX($now, updated_at + 1)
            WHERE name = $name AND ($overwrite OR site IS NULL OR site = '')
            """;
        command.Parameters.AddWithValue("$name", Key(name));
        command.Parameters.AddWithValue("$site", site.Trim());
        command.Parameters.AddWithValue("$overwrite", overwriteExisting);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcTicks);
        return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) > 0;
    }

    /// <summary>
    /// Only trims; case is left to the column's collation, and the name's characters are not
    /// checked.
    /// </summary>
    private static string Key(string name) => name.Trim();

    private SealedRow Seal(SecretWriteRequest request)
    {
        var name = Key(request.Name);
        if (name.Length == 0) throw new ArgumentException("A secret needs a name.", nameof(request));
        // The value is protected even when it is empty; username and notes are protected only when
        // they are non-empty.
        var value = _protector.Protect(request.Value);
        return new SealedRow(
            name,
            string.IsNullOrWhiteSpace(request.Kind) ? SecretKinds.Generic : request.Kind.Trim(),
            string.IsNullOrWhiteSpace(request.Site) ? null : request.Site.Trim(),
            value,
            string.IsNullOrEmpty(request.Username) ? null : _protector.Protect(request.Username),
            HintFor(request.Username),
            string.IsNullOrEmpty(request.Notes) ? null : _protector.Protect(request.Notes),
            !EnvelopeSecretProtector.IsPlaintext(value));
    }

    /// <summary>A username shown masked: its first character, and for an e-mail address its domain.</summary>
    private static string? HintFor(string? username)
    {
        // Masks the trimmed username: "x@y" gives "x***@y", "bob" gives "b***", and "@y", where
        // "@" is the first character, gives "@***".
        if (string.IsNullOrWhiteSpace(username)) return null;
        var user = username.Trim();
        var at = user.IndexOf('@');
        return at > 0 ? user[0] + "***" + user[at..] : user[0] + "***";
    }

    /// <summary>
    /// Binds every sealed field and $now for the INSERT and UPDATE statements that share these
    /// parameter names; absent optional fields go in as DBNull, which SQLite stores as NULL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, SealedRow row)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$name", row.Name);
        command.Parameters.AddWithValue("$kind", row.Kind);
        command.Parameters.AddWithValue("$site", (object?)row.Site ?? DBNull.Value);
        command.Parameters.AddWithValue("$value", row.Value);
        command.Parameters.AddWithValue("$username", (object?)row.Username ?? DBNull.Value);
        command.Parameters.AddWithValue("$hint", (object?)row.UsernameHint ?? DBNull.Value);
        command.Parameters.AddWithValue("$notes", (object?)row.Notes ?? DBNull.Value);
        command.Parameters.AddWithValue("$encrypted", row.Encrypted);
        // $now is read once per command, so a new row gets equal created_at and updated_at.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcTicks);
        return command;
    }

    /// <summary>
    /// Uses a connection that is already open and a name already passed through Key, so SetAsync
    /// can read back inside its own connection.
    /// </summary>
    private static async Task<SecretEntry?> GetEntryAsync(SqliteConnection connection, string name, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {Columns} FROM secrets WHERE name = $name";
        command.Parameters.AddWithValue("$name", name);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await reader.ReadAsync(ct).ConfigureAwait(false) ? ReadEntry(reader) : null;
    }

    /// <summary>
    /// Stored ticks become times with a zero offset, matching the UtcTicks written by every
    /// command.
    /// </summary>
    private static SecretEntry ReadEntry(SqliteDataReader reader) => new()
    {
        Name = reader.GetString(0),
        Kind = reader.GetString(1),
        Site = reader.IsDBNull(2) ? null : reader.GetString(2),
        UsernameHint = reader.IsDBNull(3) ? null : reader.GetString(3),
        IsEncrypted = reader.GetBoolean(4),
        CreatedUtc = new DateTimeOffset(reader.GetInt64(5), TimeSpan.Zero),
        UpdatedUtc = new DateTimeOffset(reader.GetInt64(6), TimeSpan.Zero),
        LastUsedUtc = reader.IsDBNull(7) ? null : new DateTimeOffset(reader.GetInt64(7), TimeSpan.Zero),
    };

    /// <summary>
    /// Returns a new open connection that the caller owns and disposes; the first call also
    /// prepares the schema.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        if (_initialized) return connection;

        // Two first callers can both get here; the second finds the flag set under the gate and
        // skips setup.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_initialized)
            {
                await using var command = connection.CreateCommand();
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS secrets (
                        name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                        kind TEXT NOT NULL,
                        site TEXT NULL,
                        value TEXT NOT NULL,
                        username TEXT NULL,
                        username_hint TEXT NULL,
                        notes TEXT NULL,
                        encrypted INTEGER NOT NULL,
                        created_at INTEGER NOT NULL,
                        updated_at INTEGER NOT NULL,
                        last_used_at INTEGER NULL);
                    """;
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                // A vault made before rows kept their last use gets the column.
                command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('secrets') WHERE name = 'last_used_at'";
                // Zero means the table was created without last_used_at, so the column is added
                // and rows that exist keep NULL.
                if (Convert.ToInt64(await command.ExecuteScalarAsync(ct).ConfigureAwait(false)) == 0)
                {
                    command.CommandText = "ALTER TABLE secrets ADD COLUMN last_used_at INTEGER NULL";
                    await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                // Set only after both steps succeed, so a failed setup is tried again on the next
                // call.
                _initialized = true;
            }
        }
        finally
        {
            _gate.Release();
        }
        return connection;
    }

    /// <summary>
    /// Value, Username and Notes hold protector output; Name, Kind and Site are stored as given
    /// after trimming.
    /// </summary>
    private sealed record SealedRow(string Name, string Kind, string? Site, string Value, string? Username, string? UsernameHint, string? Notes, bool Encrypted);
}
