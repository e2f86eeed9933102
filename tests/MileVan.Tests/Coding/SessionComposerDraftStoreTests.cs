/*
 * Tests the per-conversation composer draft store. An editor opened on a key holds the draft text
 * and attached files, and file writes can carry an expected revision. A captured send clears the
 * draft once it is accepted. An attachment registered with a release callback is released when its
 * hold is disposed if it was dropped from the draft, while a sent one passes to the conversation.
 * Clear keeps dropped text recoverable until it is forgotten, and removing a conversation discards
 * it.
 */
using SydeTor.Coding.Files;

namespace MileVan.Tests.Coding;

public sealed class SessionComposerDraftStoreTests
{
    private static CodingAttachment File(string id, string sha) => new(id, id + ".txt", "/tmp/" + id, "text/plain", 1, sha);

    [Fact]
    public void A_sent_draft_gives_its_files_to_the_conversation_and_a_dropped_unsent_copy_is_released()
    {
        using var store = new SessionComposerDraftStore(4);
        var released = new List<string>();
        var key = new ComposerDraftKey("/repo", Guid.NewGuid(), "task-1");
        using var editor = store.Open(key, "");
        var (sent, dropped) = (File("a", new string('a', 64)), File("b", new string('b', 64)));
        var holdA = store.RegisterAttachment("task-1", sent, () => released.Add("a"));
        var holdB = store.RegisterAttachment("task-1", dropped, () => released.Add("b"));

        Assert.True(editor.SetText("fix it"));
        Assert.True(editor.SetFiles([sent, dropped]));
        // After the previous SetFiles, revision 0 no longer matches, so this write is refused.
        Assert.False(editor.SetFiles([sent], expectedRevision: 0));
        // A send is captured only when its text matches the draft, so other text returns null.
        Assert.Null(editor.CaptureSend("other text", [sent]));
        using (var send = editor.CaptureSend("fix it", [sent])!)
        {
            // Files can still be set during an open send if the current revision is passed.
            Assert.True(editor.SetFiles([sent], editor.Read()!.FilesRevision));
            send.Complete(accepted: true);
        }
        holdA.Dispose();
        holdB.Dispose();

        // The accepted send left the draft with empty text and no files, even though files were
        // set again while it was open.
        Assert.Equal(("", 0), (editor.Read()!.Text, editor.Read()!.Files.Count));
        // Only the dropped attachment's callback ran; the sent one was not released.
        Assert.Equal(["b"], released);
        store.RemoveConversation("task-1");
        Assert.Null(editor.Read());
    }

    [Fact]
    public void A_workspace_change_keeps_the_dropped_text_until_it_is_taken_back_and_a_deleted_chat_keeps_none()
    {
        using var store = new SessionComposerDraftStore(4);
        store.Open(new("/repo", Guid.NewGuid(), "task-1"), "half a thought").Dispose();
        store.Open(new("/repo", Guid.NewGuid(), "task-2"), "other").Dispose();

        store.Clear();

        // Clear dropped both drafts, but their text can still be recovered per conversation.
        Assert.Equal("half a thought", store.Recoverable("task-1"));
        store.Forget("task-1");
        store.RemoveConversation("task-2");
        // Forget removes the recoverable text of task-1, and removing the task-2 conversation
        // leaves nothing to recover either.
        Assert.Equal<string?>([null, null], [store.Recoverable("task-1"), store.Recoverable("task-2")]);
    }
}
