/*
 * Tests the loopback mailbox server, which routes token-authenticated JSON requests to an
 * IGoalMailbox and answers refusals with status codes. An in-memory one-goal mailbox stands behind
 * the server, so only the server's routing and checks are under test. The first test starts the
 * server and posts over HTTP with the published bearer token. The second calls HandleAsync
 * directly without starting the server.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using MileVan.Hosting.Goals;
using MileVan.Tests.Hosting;
using SydeTor.Agent.AppControl;
using SydeTor.Agent.Communication;

namespace MileVan.Tests.Goals;

public sealed class GoalMailboxServerTests
{
    /// <summary>A one-goal inbox held in memory, so the server's own routing and checks are what is tested.</summary>
    private sealed class OneGoalMailbox(Guid goalId) : IGoalMailbox
    {
        /// <summary>
        /// Public so tests can seed replies and inspect what the server sent.
        /// </summary>
        public readonly List<GoalInboxMessage> Messages = [];
        public readonly List<GoalReply> Replies = [];
        private GoalContact Contact => new(goalId, "c1", "Launch", "launch", 0);

        /// <summary>
        /// Reports instance id "inst-1", which requests must name in their instanceId field.
        /// </summary>
        public Task<GoalMailboxIdentity> GetIdentityAsync(CancellationToken ct = default) => Task.FromResult(new GoalMailboxIdentity("inst-1", "Test profile"));
        public Task<IReadOnlyList<GoalContact>> ListAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<GoalContact>>([Contact]);
        /// <summary>
        /// Returns the renamed contact with revision expectedRevision + 1, without comparing
        /// revisions.
        /// </summary>
        public Task<GoalContact> RenameAsync(Guid id, string name, string handle, long expectedRevision, CancellationToken ct = default) =>
            Task.FromResult(Contact with { Name = name, Handle = handle, Revision = expectedRevision + 1 });
        /// <summary>
        /// Returns the messages and replies whose sequence is strictly after afterSequence. The
        /// total counts both lists, and the more-pages flag is always false.
        /// </summary>
        public Task<GoalMessageThread> ReadAsync(Guid id, long afterSequence, int take, CancellationToken ct = default) =>
            Task.FromResult(new GoalMessageThread(Contact, Messages.Where(m => m.Sequence > afterSequence).ToArray(),
                Replies.Where(r => r.Sequence > afterSequence).ToArray(), Messages.Count + Replies.Count, false));
        public Task<GoalInboxMessage> SendAsync(Guid id, GoalMessageCommand message, CancellationToken ct = default)
        {
            // Any goal other than the one held is treated as finished; the server reports this as
            // goal_closed.
            if (id != goalId) throw new GoalMailboxClosedException("That goal is finished.");
            // The sequence continues after existing messages and replies. With two seeded replies,
            // the first sent message gets sequence 3.
            var saved = new GoalInboxMessage(message.Id, id, Messages.Count + Replies.Count + 1, message.Kind, message.Text,
                message.Origin, DateTimeOffset.UtcNow, GoalDeliveryState.Pending);
            Messages.Add(saved);
            return Task.FromResult(saved);
        }
        public Task<GoalReply> ReplyAsync(Guid id, string conversationId, string deliveryId, string messageId, string text,
            GoalDeliveryState disposition, CancellationToken ct = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task A_companion_with_the_token_sends_a_message_over_loopback_and_reads_only_agent_replies()
    {
        using var profile = new TempProfile();
        var goal = Guid.NewGuid();
        var mailbox = new OneGoalMailbox(goal);
        // Seeds one reply of code-status origin and one agent reply; only the agent one should
        // reach companions.
        mailbox.Replies.Add(new GoalReply("r1", goal, 1, "m0", "Status: paused", GoalDeliveryState.Read, GoalReplyOrigin.CodeStatus, DateTimeOffset.UtcNow));
        mailbox.Replies.Add(new GoalReply("r2", goal, 2, "m0", "Done with step 1", GoalDeliveryState.Replied, GoalReplyOrigin.Agent, DateTimeOffset.UtcNow));
        // Discovery files go under the profile directory; the last delegate returns null for any
        // input.
        await using var server = new GoalMailboxServer(mailbox, profile.Paths, NullLogger<GoalMailboxServer>.Instance,
            new LoopbackDiscoveryDirectory(Path.Combine(profile.Paths.RootDirectory, "discovery")), _ => null);
        await server.StartAsync();
        var endpoint = server.PublishedEndpoint!;
        using var http = new HttpClient();
        // Posts a JSON body to the published URL, with an optional bearer token. Every response,
        // including errors, must parse as a JSON object or the cast fails.
        async Task<(HttpStatusCode, JsonObject)> Post(object body, string? token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.Url) { Content = JsonContent.Create(body) };
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request);
            return (response.StatusCode, (JsonObject)JsonNode.Parse(await response.Content.ReadAsStringAsync())!);
        }

        // A send names the instance, the goal and a message with id, text, kind and origin.
        var (status, sent) = await Post(new { operation = "send", instanceId = "inst-1", goalId = goal.ToString(),
            message = new { id = "a1", text = "Also post the release notes", kind = "Instruction",
                origin = new { channel = "companion", externalId = "a1", author = "owner" } } }, endpoint.Token);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Also post the release notes", sent["message"]!["text"]!.GetValue<string>());
        Assert.Single(mailbox.Messages);

        var (_, thread) = await Post(new { operation = "read", instanceId = "inst-1", goalId = goal.ToString() }, endpoint.Token);
        // Only reply "r2" is returned; the code-status reply "r1" is filtered out.
        Assert.Equal(["r2"], thread["thread"]!["replies"]!.AsArray().Select(r => r!["id"]!.GetValue<string>()));
        Assert.Equal("a1", thread["thread"]!["messages"]![0]!["id"]!.GetValue<string>());

        // A wrong token yields 401 even for a simple hello.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(new { operation = "hello" }, "wrong")).Item1);
    }

    [Fact]
    public async Task Requests_for_another_profile_attachments_and_closed_goals_are_refused()
    {
        using var profile = new TempProfile();
        var goal = Guid.NewGuid();
        // Not started: requests go straight to HandleAsync, so no HTTP or token check is involved.
        var server = new GoalMailboxServer(new OneGoalMailbox(goal), profile.Paths, NullLogger<GoalMailboxServer>.Instance,
            new LoopbackDiscoveryDirectory(Path.Combine(profile.Paths.RootDirectory, "discovery")), _ => null);
        // Builds a send request; with attach set, it carries one attachment that points at a local
        // file path.
        JsonObject Send(Guid id, bool attach) => new()
        {
            ["operation"] = "send", ["instanceId"] = "inst-1", ["goalId"] = id.ToString(),
            ["message"] = new JsonObject
            {
                ["id"] = "a2", ["text"] = "hi", ["kind"] = "Note",
                ["origin"] = new JsonObject { ["channel"] = "c", ["externalId"] = "a2", ["author"] = "o" },
                ["attachments"] = attach ? new JsonArray(new JsonObject { ["id"] = "x", ["fileName"] = "a.txt", ["localPath"] = "/tmp/a.txt",
                    ["mediaType"] = "text/plain", ["length"] = 1, ["sha256"] = "00" }) : null,
            },
        };

        // A request naming another instance id gets 409.
        Assert.Equal(409, (await server.HandleAsync(new JsonObject { ["operation"] = "list", ["instanceId"] = "other" }, default)).StatusCode);
        // A read with no goal id is a bad request.
        Assert.Equal(400, (await server.HandleAsync(new JsonObject { ["operation"] = "read", ["instanceId"] = "inst-1" }, default)).StatusCode);
        // Attachments are refused with 400 even for the open goal.
        Assert.Equal(400, (await server.HandleAsync(Send(goal, attach: true), default)).StatusCode);
        // The mailbox's closed-goal exception surfaces as 409 with code "goal_closed".
        var closed = await server.HandleAsync(Send(Guid.NewGuid(), attach: false), default);
        Assert.Equal((409, "goal_closed"), (closed.StatusCode, closed.Body["code"]!.GetValue<string>()));
    }
}
