using System.Text.Json.Nodes;

namespace SydeTor.Agent.AppControl;

/// <summary>The status code and JSON body a loopback endpoint answers with.</summary>
/// <param name="StatusCode">The HTTP status code.</param>
/// <param name="Body">The JSON object written as the response body.</param>
public sealed record LoopbackJsonResult(int StatusCode, JsonObject Body)
{
    /// <summary>A 200 answer: <paramref name="body"/> with <c>ok</c> set to true.</summary>
    public static LoopbackJsonResult Ok(JsonObject body)
    {
        body["ok"] = true;
        return new(200, body);
    }

    /// <summary>A refusal: <c>{ ok: false, error }</c> with <paramref name="statusCode"/>.</summary>
    public static LoopbackJsonResult Fail(int statusCode, string error) =>
        new(statusCode, new JsonObject { ["ok"] = false, ["error"] = error });
}
