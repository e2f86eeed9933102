namespace SydeTor.HarnessLearning;

/// <summary>Settings of harness learning (configuration section <c>HarnessLearning</c>).</summary>
public sealed class HarnessLearningOptions
{
    /// <summary>Whether harness learning runs at all.</summary>
    public bool Enabled { get; set; } = true;
}
