namespace SydeTor.Coding.SelfImprovement;

/// <summary>The stable text form of hashes that self-improvement records compare.</summary>
public static class SelfImprovementFingerprints
{
    /// <summary>The hash bytes as lowercase hexadecimal, the form the artifact receipts record.</summary>
    public static string StableHash(byte[] hash) => Convert.ToHexStringLower(hash);
}
