using System.Text.Json;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Improvement;

/// <summary>The goal that an installed repair was made for, saved beside the install as JSON.</summary>
public static class GoalRepairLinkStore
{
    /// <summary>The link saved at <paramref name="path"/>; <c>null</c> when there is none.</summary>
    public static GoalRepairLink? Load(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<GoalRepairLink>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            : null;
}
