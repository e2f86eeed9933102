namespace MileVan.Hosting.Improvement;

/// <summary>How a turn's latest tool/event was classified into a failure diagnostic.</summary>
public enum TurnDiagnosticKind
{
    /// <summary>ProviderCompleted carried a first-class exception.</summary>
    Exception,

    /// <summary>ProviderCompleted named a non-success stop reason without an exception.</summary>
    ErrorText,

    /// <summary>ProviderToolCompleted carried the error flag.</summary>
    ToolError,

    /// <summary>ModelProviderDeclined event (policy decline before output).</summary>
    Decline,
}
