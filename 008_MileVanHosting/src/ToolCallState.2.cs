/*
 * Lists the four states a tool call can be reported in.
 */
namespace MileVan.Hosting;

public enum ToolCallState
{
    Running,
    Completed,
    Failed,
    Unknown,
}
