namespace SydeTor.Coding.Sessions;

/// <summary>
/// The identity of one logical run of a session (what a route switch or an approval is keyed by),
/// written as 32 hex digits.
/// </summary>
public readonly record struct SessionIdentity(Guid Value)
{
    /// <summary>A fresh identity.</summary>
    public static SessionIdentity New() => new(Guid.NewGuid());

    /// <summary>Reads an identity written by <see cref="ToString"/> (or any GUID form); false for other text.</summary>
    public static bool TryParse(string? text, out SessionIdentity identity)
    {
        var ok = Guid.TryParse(text, out var value);
        identity = new(value);
        return ok;
    }

    public override string ToString() => Value.ToString("N");
}
