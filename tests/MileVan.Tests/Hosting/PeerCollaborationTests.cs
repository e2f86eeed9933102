/*
 * Tests peer collaboration through SwarmSpanPeerBridge, backed by a fake HTTP handler that records
 * every request. The bridge gets its port and token from a token file. The tools from
 * PeerCollaborationTools take the conversation scope from a delegate and send it as the message
 * thread id. The test checks messages and inbox reads against the recorded request lines.
 * Screenshots are expected to be saved as files, with the base64 data removed from the result.
 * Status lines are collected through a callback.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MileVan.Hosting.Peers;
using SydeTor.Coding.Peers;

namespace MileVan.Tests.Hosting;

public class PeerCollaborationTests
{
    /// <summary>Answers like the SwarmSpan service: the paired peers, a message receipt, a screenshot.</summary>
    private sealed class SwarmSpan : HttpMessageHandler
    {
        /// <summary>
        /// Each entry holds the method, the path with its query, and the body, separated by spaces.
        /// An empty body leaves a trailing space.
        /// </summary>
        public readonly List<string> Requests = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            Requests.Add($"{request.Method} {request.RequestUri!.PathAndQuery} {body}");
            // Routing uses AbsolutePath, so the inbox query string does not affect the match. Any
            // path other than peers and screen gets a receipt with sequence 7.
            var json = request.RequestUri.AbsolutePath switch
            {
                "/v1/peers" => """[{"deviceId":"d-1","displayName":"Studio"}]""",
                "/v1/screen" => $$"""{"ok":true,"screenshot":"{{Convert.ToBase64String([137, 80, 78, 71])}}"}""",
                _ => """{"sequence":7}"""
            };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    [Fact]
    public async Task Messages_go_to_the_conversation_thread_and_screenshots_come_back_as_files()
    {
        using var profile = new TempProfile();
        var root = Directory.CreateDirectory(profile.Paths.RootDirectory).FullName;
        var token = Path.Combine(root, "token.json");
        // Port and token that the bridge is expected to read through the path delegate passed to
        // it.
        await File.WriteAllTextAsync(token, """{"port":4555,"token":"t"}""");
        var swarm = new SwarmSpan();
        using var bridge = new SwarmSpanPeerBridge(new HttpClient(swarm), () => token);
        var statuses = new List<string>();
        // The bridge fills both of the first two constructor roles. Screenshots go under
        // peer-captures, and each status is appended to the list.
        var collaboration = new PeerCollaboration(bridge, bridge, () => Path.Combine(root, "peer-captures"), statuses.Add);
        // Kept in a local so the test can clear it later, because the tool delegate reads it on
        // every call.
        string? scope = "scope-a";
        var tools = PeerCollaborationTools.Create(collaboration, () => scope).ToDictionary(t => t.ToolId);

        // studio is expected to match the display name Studio and resolve to device d-1, which
        // appears in the posted body.
        await tools["peers.message"].Invoke(new PeerCollaborationTools.MessageInput("studio", "run the tests"), default);
        Assert.Contains("POST /v1/messages {\"peer\":\"d-1\",\"threadId\":\"scope-a\",\"text\":\"run the tests\"}", swarm.Requests);
        await tools["peers.inbox"].Invoke(new PeerCollaborationTools.InboxInput(3), default);
        // The trailing space is the empty body of the GET, and since=3 comes from the inbox input.
        Assert.Contains("GET /v1/messages?threadId=scope-a&since=3 ", swarm.Requests);

        var shot = (JsonElement)(await tools["peers.screen"].Invoke(new PeerCollaborationTools.ScreenInput("d-1", "screenshot"), default))!;
        // The base64 screenshot is replaced by the path of the saved file.
        Assert.False(shot.TryGetProperty("screenshot", out _));
        Assert.Equal([137, 80, 78, 71], await File.ReadAllBytesAsync(shot.GetProperty("screenshotPath").GetString()!));
        // One status is collected for each outgoing action, naming the peer by its display name.
        Assert.Equal(["Messaging Studio", "Studio: screenshot"], statuses);

        // No peer is named laptop, so messaging it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tools["peers.message"].Invoke(new PeerCollaborationTools.MessageInput("laptop", "hi"), default));
        scope = null;
        // With no scope there is no thread to read, and the inbox call is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tools["peers.inbox"].Invoke(new PeerCollaborationTools.InboxInput(), default));
    }
}
