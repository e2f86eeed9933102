namespace SydeTor.Agent.Catalog;

/// <summary>A tool call failed before anything was sent or started, so it is safe to correct and repeat.</summary>
public sealed class ToolCallNotDispatchedException(string message, Exception? inner = null) : Exception(message, inner);
