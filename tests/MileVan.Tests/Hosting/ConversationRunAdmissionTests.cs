/*
 * Checks run admission. A restart waits for running turns and blocks new turns until it is
 * released. A change commits only when no work has entered since the revision it was based on.
 */
using MileVan.Hosting;
using SydeTor.Coding;

namespace MileVan.Tests.Hosting;

public sealed class ConversationRunAdmissionTests
{
    [Fact]
    public void Restart_waits_for_running_turns_and_holds_new_turns_off_until_released()
    {
        var admission = new ConversationRunAdmission(new RuntimeWorkAdmission());
        var available = 0;
        admission.Available += () => available++;

        var turn = admission.TryEnterTurn();
        Assert.NotNull(turn);
        // A quiesce is refused while a turn is held.
        Assert.Null(admission.TryQuiesce());

        turn!.Dispose();
        var restart = admission.TryQuiesce();
        Assert.NotNull(restart);
        // While the restart is held, no turn may enter.
        Assert.Null(admission.TryEnterTurn());

        restart!.Dispose();
        // Releasing the restart raises Available once.
        Assert.Equal(1, available);
        Assert.NotNull(admission.TryEnterTurn());
    }

    [Fact]
    public void A_change_commits_only_when_no_work_entered_since_its_revision()
    {
        var work = new RuntimeWorkAdmission();
        var revision = work.Revision;
        work.TryEnter()!.Dispose();
        // Work entered after the revision was taken, so a change based on it is refused.
        Assert.Null(work.TryBeginChange(revision));

        using var change = work.TryBeginChange(work.Revision);
        Assert.True(change!.TryCommit());
        // A committed change blocks turns until it is disposed.
        Assert.Null(new ConversationRunAdmission(work).TryEnterTurn());
        change.Dispose();
        Assert.NotNull(work.TryEnter());
    }
}
