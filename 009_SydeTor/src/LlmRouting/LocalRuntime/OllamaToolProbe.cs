namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>What a tool test showed.</summary>
public enum OllamaToolProbeVerdict
{
    /// <summary>The model called the test tool with the exact arguments.</summary>
    Passed,
    /// <summary>The model answered without the right tool call.</summary>
    Failed,
    /// <summary>The installed artifact was not the one to test, or the server could not be asked.</summary>
    Unavailable,
}

/// <summary>The exact artifact a tool test is about. <see cref="Revision"/> is the test's version.</summary>
public sealed record OllamaToolProbeKey(string Endpoint, string Model, string Digest, int Revision)
{
    /// <summary>The current test's key for the artifact; a blank digest throws.</summary>
    public static OllamaToolProbeKey Create(string endpoint, string model, string digest)
    {
        if (string.IsNullOrWhiteSpace(digest))
            throw new ArgumentException("A tool test needs the installed artifact's digest.", nameof(digest));
        return new(ManagedOllamaArtifact.EndpointKey(endpoint), ManagedOllamaArtifact.ModelKey(model), digest.Trim(), 1);
    }
}

/// <summary>A tool test's outcome.</summary>
public sealed record OllamaToolProbeResult(OllamaToolProbeVerdict Verdict, string Message, DateTimeOffset ObservedAtUtc)
{
    /// <summary>How long the test took.</summary>
    public TimeSpan Duration { get; init; }

    /// <summary>The outcome as a model test line.</summary>
    public OllamaModelTest AsModelTest() => new("", Verdict == OllamaToolProbeVerdict.Passed, Message);
}

/// <summary>A saved tool test: which artifact, and what it showed.</summary>
public sealed record OllamaToolProbeEvidence(OllamaToolProbeKey Key, OllamaToolProbeResult Result);
