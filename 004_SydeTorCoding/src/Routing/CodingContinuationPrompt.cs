using System.Text;

namespace SydeTor.Coding.Routing;

/// <summary>The prompt that resumes an interrupted or steered job from its <see cref="CodingContinuationContext"/>.</summary>
public static class CodingContinuationPrompt
{
    /// <summary>
    /// Asks the model to carry on with the original request, taking the user's updates into
    /// account, after checking what the interrupted work already did.
    /// </summary>
    public static string Resume(CodingContinuationContext context)
    {
        var prompt = new StringBuilder()
            .Append("Continue the interrupted task below. Check the workspace and the conversation for what is already done, ")
            .Append("and do not repeat finished steps.\n\nOriginal request:\n")
            .Append(context.OriginalRequest);
        if (context.Updates.Count > 0)
        {
            prompt.Append("\n\nUpdates from the user since then, oldest first; a later update wins over an earlier one:");
            foreach (var update in context.Updates)
                prompt.Append("\n- ").Append(update);
        }
        return prompt.ToString();
    }
}
