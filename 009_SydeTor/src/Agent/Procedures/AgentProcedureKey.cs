namespace SydeTor.Agent.Procedures;

/// <summary>Names one learned procedure of an agent under a profile.</summary>
public sealed record AgentProcedureKey(string ProfileId, string AgentId, string Name);
