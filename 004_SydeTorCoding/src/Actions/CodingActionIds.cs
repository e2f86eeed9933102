using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Coding.Actions;

/// <summary>Action ids (folder names and slash names) and the built-in default action.</summary>
public static class CodingActionIds
{
    /// <summary>1 to 64 characters of lowercase letters, digits, hyphens or underscores, starting with a letter or digit. Upper case is accepted and lowered by the store.</summary>
    public static bool IsValid(string? id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > 64 || !char.IsAsciiLetterOrDigit(id[0]))
            return false;
        foreach (var c in id)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')
                return false;
        }
        return true;
    }

    /// <summary>The built-in "build-run-test" action offered until a global action of that id replaces it.</summary>
    public static CodingActionDefinition CreateDefaultBuildRunTest() => new()
    {
        Id = "build-run-test",
        Name = "Build, run & test",
        Description = "Build the project, run it and run its tests.",
        Scope = CodingActionScope.Global,
        Kind = CodingActionKind.BuiltIn,
        BuiltInHandler = "build-run-test",
        Placements =
        [
            new CodingActionPlacement(CodingActionPlacementSurface.ResultsFooter, CodingActionCondition.AfterCommitsOrPushes, 0),
            new CodingActionPlacement(CodingActionPlacementSurface.CommandPalette, CodingActionCondition.Always, 1),
        ],
        IsDefaultInstalled = true
    };
}

/// <summary>JSON settings of action files: camelCase, indented, enums as names.</summary>
public static class CodingActionJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
