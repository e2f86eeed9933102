namespace SydeTor.Agent.Procedures;

/// <summary>
/// The stored revisions of one procedure. <see cref="Version"/> grows by one with each accepted
/// revision; the first stored history is version 1. <see cref="Revisions"/> holds each accepted revision, oldest first.
/// </summary>
public sealed record AgentProcedureHistory(AgentProcedureKey Key, long Version, IReadOnlyList<string> Revisions);
