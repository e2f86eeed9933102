namespace SydeTor.Coding.Routing;

/// <summary>
/// Repository acceptance settings (Coding:Acceptance): the commands that decide whether a turn's
/// change is accepted and how many repair turns a failed check may take.
/// </summary>
public sealed class CodingAcceptanceOptions
{
    /// <summary>Repair turns allowed after a failed check; zero reports the failure at once.</summary>
    public int MaxRepairAttempts { get; set; } = 1;

    /// <summary>Commands run in order after a turn that claims completion.</summary>
    public List<CodingAcceptanceCommand> Commands { get; set; } = [];

    /// <summary>Throws when a limit or a command cannot be used.</summary>
    public void Validate()
    {
        if (MaxRepairAttempts is < 0 or > 10)
            throw new InvalidOperationException("Use 0–10 repair attempts.");
        foreach (var command in Commands)
        {
            if (command.ValidationError() is { } error)
                throw new InvalidOperationException($"{command.Name}: {error}");
        }
    }
}
