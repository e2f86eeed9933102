/*
 * Converts MemoryScope to and from a JSON object with tenantId, subjectId and partition. Reading
 * matches these names ignoring case and skips other properties with string or null values. If the
 * tenant or subject is missing or blank, the result is the default scope instead of an exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.PersonalMemory;

namespace MileVan.Hosting.Memory;

/// <summary>
/// Serializes the environment-isolation scope with explicit, stable property
/// names.
/// </summary>
internal sealed class MemoryScopeJsonConverter : JsonConverter<MemoryScope>
{
    public override MemoryScope Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("Expected a memory scope object.");
        }

        string? tenantId = null;
        string? subjectId = null;
        string? partition = null;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                // Partition may stay null; only tenant and subject are required for a real scope.
                if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(subjectId))
                {
                    return default!;
                }

                return new MemoryScope(tenantId, subjectId, partition);
            }

            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                throw new JsonException("Invalid memory scope.");
            }

            var name = reader.GetString();
            reader.Read();
            // Each value must be a string or null; GetString throws on any other token type.
            var value = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
            if (string.Equals(name, "tenantId", StringComparison.OrdinalIgnoreCase))
            {
                tenantId = value;
            }
            else if (string.Equals(name, "subjectId", StringComparison.OrdinalIgnoreCase))
            {
                subjectId = value;
            }
            else if (string.Equals(name, "partition", StringComparison.OrdinalIgnoreCase))
            {
                partition = value;
            }
        }

        // Reached only when the input ends before the closing brace.
        throw new JsonException("Unterminated memory scope.");
    }

    public override void Write(Utf8JsonWriter writer, MemoryScope value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("tenantId", value.TenantId);
        writer.WriteString("subjectId", value.SubjectId);
        // A null partition is written as JSON null.
        writer.WriteString("partition", value.Partition);
        writer.WriteEndObject();
    }
}
