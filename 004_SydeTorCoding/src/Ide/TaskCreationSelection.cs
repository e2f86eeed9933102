using System.Security.Cryptography;
using System.Text;
using SydeTor.Coding.Agents;

namespace SydeTor.Coding.Ide;

/// <summary>
/// What the person chose from a task creation preview: the previewed source, its destination checkout and
/// either a new branch, an existing checkout, or neither (work in the project's own checkout).
/// </summary>
public sealed record TaskCreationSelection(string SourceId, TaskCheckout Destination, TaskBranch? Branch = null, TaskCreationCheckout? Checkout = null)
{
    /// <summary>Whether the selection names its source and at most one starting point.</summary>
    public bool Valid => !string.IsNullOrWhiteSpace(SourceId) && Destination is not null && (Branch is null || Checkout is null);

    /// <summary>A hash binding this selection to <paramref name="root"/> and <paramref name="profile"/>, so a saved request resumes only there.</summary>
    public string Fingerprint(string root, string profile)
    {
        var text = string.Join('\n', root, profile, SourceId, Destination.Path, Destination.Ref, Destination.Commit,
            Branch?.Ref, Branch?.Commit, Checkout?.Path, Checkout?.Ref, Checkout?.Commit, Checkout?.Identity);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
