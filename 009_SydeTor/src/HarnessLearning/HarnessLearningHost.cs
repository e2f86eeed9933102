namespace SydeTor.HarnessLearning;

/// <summary>
/// Where a product keeps its harness learning: the folder its experiment reports and state live in, the
/// workload its experiments run, and whether the credentials the experiments need are at hand.
/// </summary>
public sealed class HarnessLearningHost(string rootDirectory, string workload, Func<bool> secretsAvailable)
{
    /// <summary>The absolute folder harness learning keeps its files in.</summary>
    public string RootDirectory { get; } = Path.GetFullPath(rootDirectory);

    /// <summary>The workload its experiments run (for example <c>code</c>).</summary>
    public string Workload { get; } = workload;

    /// <summary>The folder experiment reports are kept in.</summary>
    public string ReportsDirectory => Path.Combine(RootDirectory, "reports");

    /// <summary>Whether the credentials the experiments need are available now.</summary>
    public bool SecretsAvailable => secretsAvailable();
}
