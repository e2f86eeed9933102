using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Coding.Actions;

/// <summary>One step of a <see cref="CodingActionKind.CommandSequence"/> action.</summary>
public sealed record CodingActionStep(
    string Executable,
    IReadOnlyList<string>? Arguments = null,
    string? Name = null,
    bool Background = false);

/// <summary>A value an action asks for: its name (the <c>{name}</c> placeholder), a hint, the allowed choices and the value used when none is given.</summary>
public sealed record CodingActionParameter(
    string Name,
    string? Description = null,
    IReadOnlyList<string>? Choices = null,
    string? DefaultValue = null);

/// <summary>A saved coding action: what it runs and where it is pinned. Store-owned fields (revision, times, source path) are set on save.</summary>
public sealed record CodingActionDefinition
{
    public required string Id { get; init; }

    public string Name { get; init; } = "";

    public string? Description { get; init; }

    public string? Icon { get; init; }

    public CodingActionScope Scope { get; init; }

    public CodingActionKind Kind { get; init; }

    public IReadOnlyList<CodingActionStep>? Steps { get; init; }

    public string? Script { get; init; }

    public string? BuiltInHandler { get; init; }

    /// <summary>The values its <c>{name}</c> placeholders take, as the run asks for them.</summary>
    public IReadOnlyList<CodingActionParameter>? Parameters { get; init; }

    public IReadOnlyList<CodingActionPlacement> Placements { get; init; } = [];

    public long Revision { get; init; }

    public DateTimeOffset CreatedUtc { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }

    public string? SourcePath { get; init; }

    public bool IsDefaultInstalled { get; init; }

    /// <summary>SHA-256 (lowercase hex) of what the action does; store bookkeeping (revision, times, path, scope) is left out, so only a change of behaviour or placement changes it.</summary>
    public string ComputeContentSha256()
    {
        var content = this with
        {
            Scope = CodingActionScope.Global,
            Revision = 0,
            CreatedUtc = default,
            UpdatedUtc = default,
            SourcePath = null,
            IsDefaultInstalled = false
        };
        var json = JsonSerializer.Serialize(content, CodingActionJson.Options);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }
}
