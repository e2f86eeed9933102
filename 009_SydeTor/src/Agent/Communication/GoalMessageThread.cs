namespace SydeTor.Agent.Communication;

/// <summary>One page of a goal's thread: the messages and replies after a sequence number.</summary>
/// <param name="Contact">The goal the thread belongs to.</param>
/// <param name="Messages">Messages on this page, oldest first.</param>
/// <param name="Replies">Replies on this page, oldest first.</param>
/// <param name="NextSequence">The sequence to read after for the next page.</param>
/// <param name="HasMore">Whether entries remain after this page.</param>
public sealed record GoalMessageThread(
    GoalContact Contact,
    IReadOnlyList<GoalInboxMessage> Messages,
    IReadOnlyList<GoalReply> Replies,
    long NextSequence,
    bool HasMore);
