namespace SydeTor.Agent.Catalog;

/// <summary>Which data a tool reads or hands on beyond its own input.</summary>
public enum ToolDataAccessClass
{
    None,
    Private,
    External,
    ExternalService
}
