/*
 * Converts coding attachments into goal message attachments for the goal identified by goalId,
 * asynchronously.
 */
using SydeTor.Agent.Communication;
using SydeTor.Coding.Files;

namespace MileVan.Hosting.Goals;

public interface IGoalAttachmentMailbox
{
    Task<IReadOnlyList<GoalMessageAttachment>> PrepareAttachmentsAsync(
        Guid goalId,
        IReadOnlyList<CodingAttachment> files,
        CancellationToken ct = default);
}
