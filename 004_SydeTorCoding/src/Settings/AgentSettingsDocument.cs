using System.Text.Json.Nodes;

namespace SydeTor.Coding.Settings;

/// <summary>
/// One settings document as the settings tools show it: its id and description, the revision an
/// edit must name, its current values, their JSON schema, and when a change takes effect.
/// </summary>
public sealed record AgentSettingsDocument(
    string Id,
    string Description,
    string Revision,
    JsonObject Values,
    JsonNode Schema,
    string Applies);

/// <summary>An edit of one document: the revision it was read at and the values to change.</summary>
public sealed record SettingsUpdateInput(string Document, string Revision, JsonObject Changes);

/// <summary>What an edit did: a sentence for the model and whether anything changed.</summary>
public sealed record SettingsChangeResult(string Message, bool Changed);
