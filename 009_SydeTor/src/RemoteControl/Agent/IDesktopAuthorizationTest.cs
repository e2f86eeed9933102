namespace SydeTor.RemoteControl.Agent;

/// <summary>Tries the saved desktop account and password in a real system authorization prompt.</summary>
public interface IDesktopAuthorizationTest
{
    /// <summary>Runs the test once and tells how it went.</summary>
    Task<DesktopAuthorizationTestResult> RunAsync(CancellationToken ct = default);
}

/// <summary>The outcome of an authorization test: whether the system granted it, in words for the person.</summary>
public sealed record DesktopAuthorizationTestResult(bool Succeeded, string Message);
