namespace SydeTor.Agent.Communication;

/// <summary>The goal inbox of one profile: contacts, threads, messages sent to goals and their replies.</summary>
public interface IGoalMailbox
{
    /// <summary>This inbox's identity.</summary>
    Task<GoalMailboxIdentity> GetIdentityAsync(CancellationToken ct = default);

    /// <summary>Every goal that takes messages.</summary>
    Task<IReadOnlyList<GoalContact>> ListAsync(CancellationToken ct = default);

    /// <summary>Renames a goal; refused when <paramref name="expectedRevision"/> is not the current revision.</summary>
    Task<GoalContact> RenameAsync(Guid goalId, string name, string handle, long expectedRevision, CancellationToken ct = default);

    /// <summary>Up to <paramref name="take"/> entries of the goal's thread after <paramref name="afterSequence"/>.</summary>
    Task<GoalMessageThread> ReadAsync(Guid goalId, long afterSequence, int take, CancellationToken ct = default);

    /// <summary>Saves a message for the goal; a retried command returns the message saved first.</summary>
    Task<GoalInboxMessage> SendAsync(Guid goalId, GoalMessageCommand message, CancellationToken ct = default);

    /// <summary>Records the working goal's reply to a delivered message.</summary>
    Task<GoalReply> ReplyAsync(Guid goalId, string conversationId, string deliveryId, string messageId, string text,
        GoalDeliveryState disposition, CancellationToken ct = default);
}
