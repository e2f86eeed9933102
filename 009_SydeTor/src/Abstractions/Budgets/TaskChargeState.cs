namespace SydeTor.Abstractions.Budgets;

/// <summary>Where an admitted charge stands.</summary>
public enum TaskChargeState
{
    /// <summary>Admitted; its ceiling is reserved until the request reports.</summary>
    Held,

    /// <summary>The request spent nothing.</summary>
    Released,

    /// <summary>The request reported its cost.</summary>
    Recorded,

    /// <summary>The process that held it ended without reporting; its ceiling stays reserved.</summary>
    Unknown,

    /// <summary>Counted at its full ceiling.</summary>
    Accounted
}
