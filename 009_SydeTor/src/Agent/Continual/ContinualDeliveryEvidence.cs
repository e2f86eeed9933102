using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Agent.Continual;

/// <summary>The digests that bind an accepted delivery to exactly what was judged.</summary>
public static class ContinualDeliveryEvidence
{
    /// <summary>The SHA-256 (lowercase hex) of an objective's final output.</summary>
    public static string OutputDigest(string output) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(output ?? "")));
}
