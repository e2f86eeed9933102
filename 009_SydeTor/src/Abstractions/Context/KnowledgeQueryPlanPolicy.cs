namespace SydeTor.Abstractions.Context;

/// <summary>Settles a query plan's evidence ceilings against its policy envelope.</summary>
public static class KnowledgeQueryPlanPolicy
{
    /// <summary>Token ceiling when neither plan nor policy sets one.</summary>
    public const int DefaultMaximumTokens = 4000;

    /// <summary>Source ceiling when neither plan nor policy sets one.</summary>
    public const int DefaultMaximumSources = 24;

    /// <summary>
    /// The plan owns the ceilings: a positive plan value stands, otherwise the policy's positive
    /// value, otherwise the default. An inverted explicit window (From after To) is swapped.
    /// </summary>
    public static ContextQueryPlan Normalize(ContextQueryPlan? plan, ContextPolicy policy, string? query)
    {
        ArgumentNullException.ThrowIfNull(policy);
        plan ??= new ContextQueryPlan();
        var (from, to) = plan is { From: { } f, To: { } t } && f > t ? (plan.To, plan.From) : (plan.From, plan.To);
        return plan with
        {
            MaximumTokens = Pick(plan.MaximumTokens, policy.MaxTokens, DefaultMaximumTokens),
            MaximumSources = Pick(plan.MaximumSources, policy.MaxSources, DefaultMaximumSources),
            From = from,
            To = to,
            ClaimSlots = plan.ClaimSlots ?? []
        };
    }

    private static int Pick(int planValue, int policyValue, int fallback) =>
        planValue > 0 ? planValue : policyValue > 0 ? policyValue : fallback;
}
