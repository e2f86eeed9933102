// Stand-in for the Lanverel app's MCP endpoint (see Program.cs): the web app and the mailbox it reads.
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Server;

namespace Lanverel.Stub;

/// <summary>The stand-in's web app: MCP at /mcp with the mailbox tools.</summary>
public static class StubServer
{
    /// <summary>The app listening at <paramref name="address"/> over <paramref name="mailbox"/>.</summary>
    public static WebApplication Build(Uri address, Mailbox mailbox)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(address.GetLeftPart(UriPartial.Authority));
        builder.Services.AddSingleton(mailbox);
        builder.Services.AddMcpServer(options => options.ServerInfo = new() { Name = "lanverel", Version = "0.0.0-stand-in" })
            .WithHttpTransport().WithTools<MailboxTools>();
        var app = builder.Build();
        app.MapMcp("/mcp");
        return app;
    }
}

/// <summary>The mailbox's MCP tools.</summary>
[McpServerToolType]
public sealed class MailboxTools(Mailbox mailbox)
{
    [McpServerTool(Name = "message_watch.wait"), Description("Read the mailbox for messages from a sender to an account received between sinceUtc and deadlineUtc, waiting up to waitSeconds for one. Answers waiting, matched (with the messages, without their bodies) or expired, with this profile's identity.")]
    public Task<string> WaitAsync(string accountId, string sender, string sinceUtc, string deadlineUtc,
        string? subjectContains = null, string? threadKey = null, int waitSeconds = 0, string? expectedProfileIdentity = null,
        CancellationToken cancellationToken = default) =>
        mailbox.WaitAsync(new WatchCriteria(Guid.Parse(accountId), sender, DateTimeOffset.Parse(sinceUtc), DateTimeOffset.Parse(deadlineUtc),
            subjectContains, threadKey), TimeSpan.FromSeconds(Math.Clamp(waitSeconds, 0, 60)), expectedProfileIdentity, cancellationToken);
}

/// <summary>What a watch waits for.</summary>
public sealed record WatchCriteria(Guid AccountId, string Sender, DateTimeOffset SinceUtc, DateTimeOffset DeadlineUtc,
    string? SubjectContains, string? ThreadKey);

/// <summary>One received message as the folder holds it.</summary>
public sealed record ReceivedMessage(Guid AccountId, string MessageId, string Sender, DateTimeOffset ReceivedAtUtc,
    string? ThreadKey = null, string? Subject = null);

/// <summary>The messages in <paramref name="folder"/>, served as the profile <paramref name="profile"/>.</summary>
public sealed class Mailbox(string folder, string profile)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The profile's identity: the SHA-256 of its name, 64 hex digits.</summary>
    public string ProfileIdentity { get; } = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(profile)));

    /// <summary>
    /// The watch's state, read again each second for up to <paramref name="wait"/> until a message matches: matched,
    /// expired once the deadline has passed with none (the whole window read), else waiting.
    /// </summary>
    public async Task<string> WaitAsync(WatchCriteria criteria, TimeSpan wait, string? expectedProfileIdentity, CancellationToken ct)
    {
        if (expectedProfileIdentity is not null && expectedProfileIdentity != ProfileIdentity)
            throw new InvalidOperationException("This mailbox serves another profile.");
        var until = DateTimeOffset.UtcNow + wait;
        while (true)
        {
            var matched = Read().Where(m => m.AccountId == criteria.AccountId
                && string.Equals(m.Sender, criteria.Sender, StringComparison.OrdinalIgnoreCase)
                && m.ReceivedAtUtc >= criteria.SinceUtc && m.ReceivedAtUtc <= criteria.DeadlineUtc
                && (criteria.SubjectContains is null || m.Subject?.Contains(criteria.SubjectContains, StringComparison.OrdinalIgnoreCase) == true)
                && (criteria.ThreadKey is null || m.ThreadKey == criteria.ThreadKey)).OrderBy(m => m.ReceivedAtUtc).ToArray();
            var now = DateTimeOffset.UtcNow;
            var status = matched.Length > 0 ? "matched" : now > criteria.DeadlineUtc ? "expired" : "waiting";
            if (status != "waiting" || now >= until)
                return new JsonObject
                {
                    ["status"] = status,
                    ["complete"] = status == "expired",
                    ["profileIdentity"] = ProfileIdentity,
                    ["criteria"] = JsonSerializer.SerializeToNode(criteria, Json),
                    ["messages"] = JsonSerializer.SerializeToNode(matched, Json),
                }.ToJsonString();
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
    }

    private IEnumerable<ReceivedMessage> Read() => Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder, "*.json").Select(path => JsonSerializer.Deserialize<ReceivedMessage>(File.ReadAllText(path), Json)).OfType<ReceivedMessage>()
        : [];
}
