using SydeTor.Coding.Interaction;

namespace MileVan.Hosting;

/// <summary>
/// A clarifying question awaiting the user's answer. <see cref="RequestId"/>
/// is the correlation key for the answer.
/// </summary>
public sealed record PendingUserQuestion(
    string RequestId,
    string? ConversationId,
    UserQuestionRequest Request);
