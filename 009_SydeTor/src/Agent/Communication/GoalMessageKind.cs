using System.Text.Json.Serialization;

namespace SydeTor.Agent.Communication;

/// <summary>What a message sent to a working goal asks of it.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<GoalMessageKind>))]
public enum GoalMessageKind
{
    /// <summary>An instruction the goal takes into its plan.</summary>
    Instruction,
    /// <summary>A question the goal answers with a reply.</summary>
    Question,
    /// <summary>Information for the goal; no action is asked.</summary>
    Note,
}
