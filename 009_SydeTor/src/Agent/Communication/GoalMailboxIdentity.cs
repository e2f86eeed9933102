namespace SydeTor.Agent.Communication;

/// <summary>Which profile's goal inbox a connection reached.</summary>
/// <param name="InstanceId">The inbox's stable instance id; every request but hello must name it.</param>
/// <param name="DisplayName">The name shown to companions.</param>
public sealed record GoalMailboxIdentity(string InstanceId, string DisplayName);
