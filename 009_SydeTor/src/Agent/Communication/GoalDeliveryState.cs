using System.Text.Json.Serialization;

namespace SydeTor.Agent.Communication;

/// <summary>How far a goal message has come: saved, handed to the working goal, then read, incorporated or replied to.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<GoalDeliveryState>))]
public enum GoalDeliveryState
{
    /// <summary>Saved, not yet handed to the working goal.</summary>
    Pending,
    /// <summary>Handed to the working goal at a stopping point.</summary>
    Delivered,
    /// <summary>The goal read it.</summary>
    Read,
    /// <summary>The goal made it part of its plan.</summary>
    Incorporated,
    /// <summary>The goal answered it.</summary>
    Replied,
}
