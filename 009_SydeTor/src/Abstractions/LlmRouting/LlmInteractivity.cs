namespace SydeTor.Abstractions.LlmRouting;

/// <summary>How much a person waits on a call.</summary>
public enum LlmInteractivity
{
    /// <summary>Background work that nobody waits on.</summary>
    Background,
    /// <summary>A person sees the result in the session.</summary>
    Interactive,
    /// <summary>A person waits on it now.</summary>
    RealTimeUser,
}
