/*
 * Checks how ConversationSearch splits a query into terms and how it filters and orders in-memory
 * session documents. Session sets last activity to a fixed instant plus the given hours, so a
 * larger hour means a newer session, and each turn gets a fresh id.
 */
using SydeTor.Coding.History;

namespace MileVan.Tests.Coding;

public sealed class ConversationSearchTests
{
    private static readonly DateTime At = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);

    private static HistorySessionDocument Session(string id, string project, int hour, params (string Ask, string Reply)[] turns) =>
        new(id, "Session " + id, project, At, At.AddHours(hour),
            [.. turns.Select(t => new HistoryTurn(Guid.NewGuid(), t.Ask, t.Reply, At, At, false))]);

    [Fact]
    public void Every_term_must_match_and_replies_count_only_when_asked()
    {
        var fix = Session("a", "/repo", 1, ("fix the release build", "Updated the release note"), ("and the note", "done"));
        var other = Session("b", "/repo", 2, ("write docs", "the release note is ready"));

        // Quoted text stays one term and keeps its order before the unquoted word.
        Assert.Equal(["release note", "fix"], ConversationSearch.Terms("\"release note\" fix"));
        // Unquoted, the query is two terms and only request text is searched. Session a's first
        // request holds "release" and its second holds "note", so a hits with 2 matching turns and
        // the first turn's id. Session b has the words only in its reply.
        var requestsOnly = ConversationSearch.Search([fix, other], new HistorySearchOptions("release note"));
        var hit = Assert.Single(requestsOnly);
        Assert.Equal(("a", HistoryMatchField.Request, 2), (hit.Session.Id, hit.Field, hit.MatchingTurns));
        Assert.Equal(fix.Turns[0].Id, hit.TurnId);

        // With replies included, both sessions contain the phrase in a reply. b comes first
        // because it is newer (hour 2 against hour 1).
        var withReplies = ConversationSearch.Search([fix, other], new HistorySearchOptions("\"release note\"") { IncludeResponses = true });
        Assert.Equal(["b", "a"], withReplies.Select(r => r.Session.Id));
        Assert.Equal(HistoryMatchField.Response, withReplies[0].Field);
    }

    [Fact]
    public void An_empty_query_lists_the_projects_sessions_newest_first_up_to_the_limit()
    {
        var sessions = new[] { Session("a", "/one", 1), Session("b", "/two", 3), Session("c", "/one", 2) };

        // An empty query in project "/one" returns c (hour 2) before a (hour 1). A whitespace-only
        // query with limit 1 across all projects returns just b, the newest.
        Assert.Equal(["c", "a"], ConversationSearch.Search(sessions, new HistorySearchOptions("") { Project = "/one" }).Select(r => r.Session.Id));
        Assert.Equal(["b"], ConversationSearch.Search(sessions, new HistorySearchOptions(" "), limit: 1).Select(r => r.Session.Id));
    }
}
