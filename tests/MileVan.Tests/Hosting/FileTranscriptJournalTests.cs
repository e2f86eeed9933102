using MileVan.Hosting;
using SydeTor.Coding.Comparison;

namespace MileVan.Tests.Hosting;

public sealed class FileTranscriptJournalTests
{
    [Fact]
    public void Rows_replay_in_order_with_later_versions_of_a_row_winning()
    {
        using var profile = new TempProfile();
        var journal = new FileTranscriptJournal(profile.Paths);
        var user = new UserEntry { Text = "fix the build" };
        var tool = new ToolCallEntry { ToolCallId = "c1", ToolName = "shell.exec", State = ToolCallState.Running };
        journal.AppendRange("task-1", [user, tool]);
        // The same row is changed and appended again; on load it keeps its first position but
        // shows the later state.
        tool.State = ToolCallState.Completed;
        tool.Result = "ok";
        journal.Append("task-1", tool);
        // A truncated last line is skipped on load.
        File.AppendAllText(Path.Combine(profile.Paths.SessionsDirectory, "presentation", "task-1.jsonl"), "{torn");

        var entries = new FileTranscriptJournal(profile.Paths).Load("task-1").Entries!;

        Assert.Equal([user.Id, tool.Id], entries.Select(e => e.Id));
        Assert.Equal("fix the build", Assert.IsType<UserEntry>(entries[0]).Text);
        var replayed = Assert.IsType<ToolCallEntry>(entries[1]);
        Assert.Equal(ToolCallState.Completed, replayed.State);
        Assert.Equal("ok", replayed.Result);
    }

    [Fact]
    public void A_clear_drops_earlier_rows_and_keeps_the_cleared_message_count()
    {
        using var profile = new TempProfile();
        var journal = new FileTranscriptJournal(profile.Paths);
        journal.Append("task-1", new UserEntry { Text = "before" });
        // Rows before the clear are dropped on load, and 7 comes back as ReconcileFromMessage.
        journal.AppendClear("task-1", 7);
        journal.Append("task-1", new NoticeEntry { Kind = NoticeKind.Info, Text = "after" });

        var contents = journal.Load("task-1");

        Assert.Equal(7, contents.ReconcileFromMessage);
        Assert.Equal("after", Assert.IsType<NoticeEntry>(Assert.Single(contents.Entries!)).Text);
    }

    [Fact]
    public void A_side_by_side_comparison_replays_with_both_sides()
    {
        using var profile = new TempProfile();
        var record = new SideBySideComparisonRecord
        {
            Id = "42",
            StartedUtc = DateTimeOffset.UtcNow,
            ModeLabel = "Versus",
            Prompt = "explain the cache",
            Left = new() { Label = "Left", Text = "a b c", Status = SideBySidePaneStatus.Done, Tools = [new("code.grep", false, false)] },
            Right = new() { Label = "Right", Status = SideBySidePaneStatus.Stopped },
        };
        new FileTranscriptJournal(profile.Paths).Append("task-1", new SideBySideComparisonEntry { Comparison = record });

        var replayed = Assert.IsType<SideBySideComparisonEntry>(
            Assert.Single(new FileTranscriptJournal(profile.Paths).Load("task-1").Entries!)).Comparison;

        Assert.Equal("explain the cache", replayed.Prompt);
        // "a b c" counts 3 words, and the one tool entry counts as a failed call.
        Assert.Equal((3, 1), (replayed.Left.WordCount, replayed.Left.FailedToolCalls));
        Assert.Equal(SideBySidePaneStatus.Stopped, replayed.Right.Status);
        // With the right pane Stopped, only the left side can be continued; Combine is refused.
        Assert.True(replayed.CanContinue(SideBySideContinueChoice.Left));
        Assert.False(replayed.CanContinue(SideBySideContinueChoice.Combine));
    }
}
