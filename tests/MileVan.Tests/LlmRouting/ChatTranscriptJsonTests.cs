using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Tests.LlmRouting;

public sealed class ChatTranscriptJsonTests
{
    [Fact]
    public void PartsSurviveTheStoredForm()
    {
        ChatContentPart[] parts =
        [
            new TextPart("a"), new ReasoningPart("b"), new ImagePart("AAAA", "image/png"),
            new ToolUsePart("c1", "read_file", new JsonObject { ["path"] = "x" }), new ToolResultPart("c1", "done", true),
        ];

        var back = ChatTranscriptJson.Deserialize(ChatTranscriptJson.Serialize(parts));

        Assert.Equal(parts.Length, back.Count);
        // Record equality checks every field of the tool result, including its flag.
        Assert.Equal(parts[4], back[4]);
        // A JsonObject has no value equality, so the tool input is checked field by field.
        Assert.Equal("x", (string?)Assert.IsType<ToolUsePart>(back[3]).Input["path"]);
        Assert.Equal(ChatRole.Tool, ChatTranscriptJson.RoleFromString(ChatTranscriptJson.RoleToString(ChatRole.Tool)));
        // An unknown part type must throw rather than be dropped from the transcript.
        Assert.Throws<FormatException>(() => ChatTranscriptJson.Deserialize("""[{"type":"video"}]"""));
    }
}
