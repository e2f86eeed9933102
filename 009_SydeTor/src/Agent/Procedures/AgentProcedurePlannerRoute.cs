namespace SydeTor.Agent.Procedures;

/// <summary>The model route that planned a procedure: its lane, provider and model.</summary>
public sealed record AgentProcedurePlannerRoute(string Lane, string Provider, string Model);
