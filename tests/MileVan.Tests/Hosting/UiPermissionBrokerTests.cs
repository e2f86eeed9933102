/*
 * Checks the permission broker that asks a subscribed client. A request is shown with its
 * permission names, and a conversation-scope answer approves it and covers later requests of that
 * same conversation. The grant can be revoked through the first request's id. With no subscriber,
 * a request is declined unless auto-approve is on.
 */
using MileVan.Hosting;
using SydeTor.Agent.Runtime;
using SydeTor.Skills.Models;

namespace MileVan.Tests.Hosting;

public sealed class UiPermissionBrokerTests
{
    private static PermissionConsentRequest Request(string session) => new()
    {
        SkillId = "shell", SkillName = "Shell", FunctionName = "exec", SessionId = session,
        MissingPermissions = [new SkillPermission { PermissionId = "tool.shell.exec", Name = "Run Shell Commands", Level = PermissionLevel.Admin }],
    };

    [Fact]
    public async Task A_conversation_grant_answers_later_requests_of_that_conversation_until_revoked()
    {
        var broker = new UiPermissionBroker();
        PendingPermissionRequest? shown = null;
        // The subscription captures the pending request so the test can answer it by id.
        using var _ = broker.Subscribe(pending => shown = pending);

        var first = broker.RequestAsync(Request("c1"));
        Assert.Equal(["Run Shell Commands"], shown!.Permissions);
        broker.Respond(shown.RequestId, true, PermissionGrantScope.Conversation);
        Assert.True((await first).Approved);
        // A request that has already been answered cannot be answered a second time.
        Assert.False(broker.TryRespond(shown.RequestId, false, PermissionGrantScope.Once));

        Assert.True((await broker.RequestAsync(Request("c1"))).AlreadyGranted);
        // The grant is tied to conversation c1, so c2 is still not granted.
        Assert.False(broker.IsGranted(Request("c2")));
        Assert.True(broker.RevokeGrant(shown.RequestId));
        Assert.False(broker.IsGranted(Request("c1")));
    }

    [Fact]
    public async Task Without_a_subscribed_client_a_request_is_declined_not_left_waiting()
    {
        var result = await new UiPermissionBroker().RequestAsync(Request("c1"));

        Assert.False(result.Approved);
        Assert.True((await new UiPermissionBroker { AutoApprove = true }.RequestAsync(Request("c1"))).Approved);
    }
}
