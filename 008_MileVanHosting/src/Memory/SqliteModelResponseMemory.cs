/*
 * Stores model-response observations as JSON payloads in a SQLite table keyed by (ScopeId, Id),
 * opening a fresh unpooled connection per call. AppendAsync validates the observation and runs all
 * its checks in one transaction. For a correction, the predecessor must exist with the same
 * provider, model and task fingerprint, must not be newer, and must have no other correction. The
 * insert ignores an existing key and then reads the row back. An identical repeat therefore
 * succeeds without change, while a different payload under the same key throws. ReadAsync returns
 * up to 10000 rows for a scope, newest inserted first, and throws on any invalid row.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting.Memory;

/// <summary>Append-only private model-response evidence. Parameters are always bound.</summary>
public sealed class SqliteModelResponseMemory : IModelResponseMemory
{
    MileVanDataPaths _paths;

    public SqliteModelResponseMemory(MileVanDataPaths paths)
    {
        _paths = paths;
    }

    public Task AppendAsync(ModelResponseObservation observation, CancellationToken ct = default)
        => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        if (!Valid(observation))
        {
            throw new ArgumentException("Model response observation identity is incomplete.");
        }

        // Opening the connection creates the database file, so its directory must exist first.
        Directory.CreateDirectory(_paths.MemoryDirectory);
        using var connection = Open();
        using (var create = connection.CreateCommand())
        {
            create.CommandText = "CREATE TABLE IF NOT EXISTS ModelResponses " +
                                 "(ScopeId TEXT NOT NULL, Id TEXT NOT NULL, Payload TEXT NOT NULL, PRIMARY KEY(ScopeId, Id))";
            create.ExecuteNonQuery();
        }

        using var transaction = connection.BeginTransaction();
        // Only corrections, meaning observations with SupersedesId set, go through the predecessor
        // checks.
        if (observation.SupersedesId is { } priorId)
        {
            using var read = connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText = "SELECT Payload FROM ModelResponses WHERE ScopeId=$scope AND Id=$id";
            read.Parameters.AddWithValue("$scope", observation.ScopeId);
            read.Parameters.AddWithValue("$id", priorId);
            var priorPayload = read.ExecuteScalar() as string;
            var prior = priorPayload is null
                ? null
                : JsonSerializer.Deserialize<ModelResponseObservation>(priorPayload);
            // Example: a prior observed at 10:05 cannot be corrected by an observation stamped
            // 10:00, but equal timestamps pass.
            if (prior is null || prior.Provider != observation.Provider
                || prior.Model != observation.Model
                || prior.TaskFingerprint != observation.TaskFingerprint
                || prior.ObservedUtc > observation.ObservedUtc)
            {
                throw new InvalidOperationException("A correction must reference an existing observation of the same request and model.");
            }

            using (var duplicate = connection.CreateCommand())
            {
                duplicate.Transaction = transaction;
                // Excluding the observation's own Id lets a repeat of the same correction pass
                // here and reach the idempotent insert.
                duplicate.CommandText = "SELECT COUNT(*) FROM ModelResponses WHERE ScopeId=$scope AND Id<>$id " +
                                        "AND json_extract(Payload,'$.SupersedesId')=$prior";
                duplicate.Parameters.AddWithValue("$scope", observation.ScopeId);
                duplicate.Parameters.AddWithValue("$id", observation.Id);
                duplicate.Parameters.AddWithValue("$prior", priorId);
                if (Convert.ToInt64(duplicate.ExecuteScalar()) != 0)
                {
                    throw new InvalidOperationException("This observation already has a correction; review the current revision.");
                }
            }
        }

        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            // OR IGNORE leaves an existing row untouched; the read-back below decides whether that
            // is a harmless repeat or a collision.
            insert.CommandText = "INSERT OR IGNORE INTO ModelResponses(ScopeId,Id,Payload) VALUES($scope,$id,$payload)";
            var payload = JsonSerializer.Serialize(observation);
            insert.Parameters.AddWithValue("$scope", observation.ScopeId);
            insert.Parameters.AddWithValue("$id", observation.Id);
            insert.Parameters.AddWithValue("$payload", payload);
            insert.ExecuteNonQuery();
            using var verify = connection.CreateCommand();
            verify.Transaction = transaction;
            verify.CommandText = "SELECT Payload FROM ModelResponses WHERE ScopeId=$scope AND Id=$id";
            verify.Parameters.AddWithValue("$scope", observation.ScopeId);
            verify.Parameters.AddWithValue("$id", observation.Id);
            var stored = JsonSerializer.Deserialize<ModelResponseObservation>((string)verify.ExecuteScalar()!);
            // The comparison runs on the JSON round-trip of the stored row, so it separates an
            // identical repeat from a different observation under the same key.
            if (stored != observation)
            {
                throw new InvalidOperationException("A different model response observation already owns this identity.");
            }

            // Cancelling here throws before Commit, and disposing the uncommitted transaction
            // rolls the insert back.
            ct.ThrowIfCancellationRequested();
            transaction.Commit();
        }
    }, ct);

    public Task<IReadOnlyList<ModelResponseObservation>> ReadAsync(string scopeId, CancellationToken ct = default)
        => Task.Run<IReadOnlyList<ModelResponseObservation>>(() =>
    {
        ct.ThrowIfCancellationRequested();
        // Reading never creates the database; a missing file simply means no history.
        if (!File.Exists(_paths.ModelResponseMemoryPath))
        {
            return Array.Empty<ModelResponseObservation>();
        }

        using var connection = Open();
        using var command = connection.CreateCommand();
        // Ordering by rowid descending puts the most recently inserted rows first; at most 10000
        // are returned.
        command.CommandText = "SELECT Payload FROM ModelResponses WHERE ScopeId=$scope ORDER BY rowid DESC LIMIT 10000";
        command.Parameters.AddWithValue("$scope", scopeId);
        using var reader = command.ExecuteReader();
        List<ModelResponseObservation> rows = new();
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            var row = JsonSerializer.Deserialize<ModelResponseObservation>(reader.GetString(0))
                      ?? throw new InvalidDataException("Model response history contains an invalid row.");
            // Each row's ScopeId is checked against the requested scope, and the row is
            // revalidated against the current rules.
            if (row.ScopeId != scopeId || !Valid(row))
            {
                throw new InvalidDataException("Model response history scope or schema does not match.");
            }

            rows.Add(row);
        }

        return rows;
    }, ct);

    /// <summary>
    /// Requires non-blank identity fields, an exact model name, a 64-character hex task
    /// fingerprint, schema version 1, a defined outcome and an evidence kind. SupersedesId may be
    /// null, but if set it must be non-blank and differ from the row's own Id.
    /// </summary>
    static bool Valid(ModelResponseObservation row)
        => !string.IsNullOrWhiteSpace(row.Id)
            && !string.IsNullOrWhiteSpace(row.ScopeId)
            && !string.IsNullOrWhiteSpace(row.Provider)
            && ModelResponseLearning.IsExactModel(row.Model)
            && row.TaskFingerprint?.Length == 64
            && row.TaskFingerprint.All(Uri.IsHexDigit)
            && (row.SupersedesId is null || (!string.IsNullOrWhiteSpace(row.SupersedesId) && row.SupersedesId != row.Id))
            && row.SchemaVersion == 1
            && Enum.IsDefined(row.Outcome)
            && !string.IsNullOrWhiteSpace(row.EvidenceKind);

    SqliteConnection Open()
    {
        // DefaultTimeout sets the command timeout to 5 seconds; with pooling off, disposing the
        // connection closes the file handle.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _paths.ModelResponseMemoryPath,
            DefaultTimeout = 5,
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }
}
