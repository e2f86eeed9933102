namespace MileVan.Ui;

/// <summary>
/// How a session's most recently completed turn resolved.
/// </summary>
public enum TurnOutcome
{
    /// <summary>
    /// Default value, so an unset outcome reads as no result yet.
    /// </summary>
    None,
    Completed,
    Errored,
    Exhausted,
    Abandoned,
    AcceptanceFailed
}
