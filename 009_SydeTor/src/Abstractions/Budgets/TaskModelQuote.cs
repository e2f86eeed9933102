namespace SydeTor.Abstractions.Budgets;

/// <summary>The most one model request may cost, and how that ceiling was worked out.</summary>
public sealed record TaskModelQuote(string Provider, string Model, decimal CeilingUsd, string Basis);
