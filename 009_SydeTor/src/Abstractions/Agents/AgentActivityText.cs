namespace SydeTor.Abstractions.Agents;

/// <summary>Says in a few words what a worker is doing from the tool it runs.</summary>
public static class AgentActivityText
{
    /// <summary>
    /// A short phrase for a worker running <paramref name="tool"/> (its dotted id or name):
    /// "Using tool &lt;name&gt;" while <paramref name="running"/>, else "Used tool &lt;name&gt;", with
    /// <paramref name="detail"/> after a colon when given.
    /// </summary>
    public static string Describe(string tool, bool running, string? detail)
    {
        var name = string.IsNullOrWhiteSpace(tool) ? "a tool" : tool.Trim();
        var text = (running ? "Using " : "Used ") + name;
        return string.IsNullOrWhiteSpace(detail) ? text : text + ": " + detail.Trim();
    }
}
