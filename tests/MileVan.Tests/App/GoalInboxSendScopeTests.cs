/*
 * Checks how a goal inbox send scope routes a composer message when Launch is the fallback goal.
 * An "@goal:" prefix with a known handle sends the rest of the text to that goal, and plain text
 * goes to the fallback. An unknown handle, or an address naming a lane such as "@openai", sends
 * nothing but is still handled and carries a warning. A fake mailbox with two goals records every
 * send.
 */
using MileVan.App.Components.Chat;
using SydeTor.Agent.Communication;
using SydeTor.Coding.Files;

namespace MileVan.Tests.App;

public sealed class GoalInboxSendScopeTests
{
    /// <summary>Two goals held in memory, keeping what each is sent.</summary>
    private sealed class TwoGoalMailbox : IGoalMailbox
    {
        public readonly GoalContact Launch = new(Guid.NewGuid(), "c1", "Launch", "launch", 0);
        public readonly GoalContact Docs = new(Guid.NewGuid(), "c2", "Docs", "docs", 0);
        public readonly List<(Guid Goal, string Text)> Sent = [];

        public Task<GoalMailboxIdentity> GetIdentityAsync(CancellationToken ct = default) => Task.FromResult(new GoalMailboxIdentity("i", "p"));
        public Task<IReadOnlyList<GoalContact>> ListAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<GoalContact>>([Launch, Docs]);
        public Task<GoalContact> RenameAsync(Guid goalId, string name, string handle, long expectedRevision, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<GoalMessageThread> ReadAsync(Guid goalId, long afterSequence, int take, CancellationToken ct = default) => throw new NotSupportedException();
        /// <summary>
        /// Records the goal and text, then numbers the message with the count after adding it, so
        /// the first send gets 1. The other members throw NotSupportedException, so any call to
        /// them fails the test.
        /// </summary>
        public Task<GoalInboxMessage> SendAsync(Guid goalId, GoalMessageCommand message, CancellationToken ct = default)
        {
            Sent.Add((goalId, message.Text));
            return Task.FromResult(new GoalInboxMessage(message.Id, goalId, Sent.Count, message.Kind, message.Text, message.Origin,
                DateTimeOffset.UtcNow, GoalDeliveryState.Pending));
        }
        public Task<GoalReply> ReplyAsync(Guid goalId, string conversationId, string deliveryId, string messageId, string text,
            GoalDeliveryState disposition, CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Each call builds a fresh draft under a random key, so sends do not share state. The final
    /// list holds "openai", which the lane case addresses.
    /// </summary>
    private static GoalInboxSendScope Scope(TwoGoalMailbox mailbox, string text, Guid? fallback) =>
        new("session", mailbox, GoalInboxDraft.For(mailbox, Guid.NewGuid().ToString()), fallback, true, text,
            GoalMessageKind.Note, Array.Empty<CodingAttachment>(), ["openai"]);

    [Fact]
    public async Task An_addressed_message_goes_to_the_named_goal_without_its_address_and_an_unknown_one_saves_nothing()
    {
        var mailbox = new TwoGoalMailbox();

        var addressed = await Scope(mailbox, "@goal:docs fix the intro", mailbox.Launch.GoalId).SendAsync("@goal:docs fix the intro");
        var plain = await Scope(mailbox, "ship it", mailbox.Launch.GoalId).SendAsync("ship it");
        var unknown = await Scope(mailbox, "@goal:nobody hi", mailbox.Launch.GoalId).SendAsync("@goal:nobody hi");
        var lane = await Scope(mailbox, "@openai hi", mailbox.Launch.GoalId).SendAsync("@openai hi");

        // Only two sends are made, in order. The addressed one loses its "@goal:docs " prefix; the
        // unknown and lane messages add nothing.
        Assert.Equal([(mailbox.Docs.GoalId, "fix the intro"), (mailbox.Launch.GoalId, "ship it")], mailbox.Sent);
        Assert.True(addressed.Handled && plain.Handled);
        // Handled, with nothing saved and a warning, tells the caller the message was consumed
        // without reaching any goal.
        Assert.All([unknown, lane], result => Assert.True(result.Handled && result.Saved is null && result.Warning is not null));
    }
}
