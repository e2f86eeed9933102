using System.Security.Cryptography;
using System.Text;
using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Supervision;

/// <summary>The rules that bind a supervisor to the goals it watches.</summary>
public static class SupervisionPolicy
{
    /// <summary>
    /// The goal's work intent, hashed: its id, partition, conversation and objective. A supervisor bound
    /// to one intent does not follow a goal whose user changed the work; status, lease and payload are
    /// left out, so pausing or resuming keeps the intent.
    /// </summary>
    public static string Intent(ContinualObjectiveSnapshot goal)
    {
        ArgumentNullException.ThrowIfNull(goal);
        var text = goal.Id.ToString("N") + "\n" + goal.PartitionKey + "\n" + goal.ConversationId + "\n" + goal.ObjectiveText;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
