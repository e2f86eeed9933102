namespace SydeTor.Abstractions.LlmRouting;

/// <summary>What kind of failure a model call met.</summary>
public enum LlmFailureCategory
{
    /// <summary>Not known.</summary>
    Unknown,
    /// <summary>The key is missing or refused.</summary>
    Authentication,
    /// <summary>Too many requests.</summary>
    RateLimited,
    /// <summary>The plan or credit is used up.</summary>
    QuotaExceeded,
    /// <summary>The model is not offered.</summary>
    ModelNotFound,
    /// <summary>The request is too long for the model.</summary>
    ContextTooLong,
    /// <summary>The request was refused as malformed.</summary>
    InvalidRequest,
    /// <summary>The server could not be reached.</summary>
    Network,
    /// <summary>The server failed.</summary>
    ServerError,
    /// <summary>The call took too long.</summary>
    Timeout,
}

/// <summary>Whether a failed call is worth trying again.</summary>
public enum LlmFailureRetryability
{
    /// <summary>Trying again may succeed at once.</summary>
    Retryable,
    /// <summary>Trying again may succeed after a wait.</summary>
    RetryAfterDelay,
    /// <summary>Trying again will fail the same way.</summary>
    NotRetryable,
}
