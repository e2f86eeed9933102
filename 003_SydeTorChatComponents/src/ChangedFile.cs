namespace SydeTor.Chat.Components;

public sealed record ChangedFile(string Path, string Status, string? OriginalPath = null)
{
    public string Kind =>
        (Status ?? "").Trim() switch
        {
            var s when s.Contains('?') || s.Contains('A') => "add",
            var s when s.Contains('D') => "del",
            _ => "mod",
        };
}
