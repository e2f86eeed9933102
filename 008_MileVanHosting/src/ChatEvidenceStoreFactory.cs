namespace MileVan.Hosting;

/// <summary>The folder where reviews of chat events (such as a plan proposal) are filed, one file per event.</summary>
public sealed record ChatEvidenceStore(string Directory)
{
    /// <summary>The file of the review filed under <paramref name="eventId"/>.</summary>
    public string FileFor(string eventId) =>
        Path.Combine(Directory, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(eventId))) + ".json");
}

/// <summary>Opens the profile's chat evidence store.</summary>
public static class ChatEvidenceStoreFactory
{
    public static ChatEvidenceStore Create(MileVanDataPaths paths) =>
        new(Path.Combine(paths.ChatWorkspaceDirectory, "evidence"));
}
