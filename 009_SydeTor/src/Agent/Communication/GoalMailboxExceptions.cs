namespace SydeTor.Agent.Communication;

/// <summary>The goal no longer takes messages (finished, cancelled or removed).</summary>
public sealed class GoalMailboxClosedException(string message) : InvalidOperationException(message);

/// <summary>The mailbox refused a message (invalid text, attachments or identity); nothing was saved.</summary>
public sealed class GoalMessageRejectedException(string message) : ArgumentException(message);
