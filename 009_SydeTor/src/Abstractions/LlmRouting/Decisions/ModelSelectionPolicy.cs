namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>The rules for when a session's model is chosen automatically, and what a choice writes.</summary>
public static class ModelSelectionPolicy
{
    /// <summary>Whether the decision model should choose: never over a person's or a pinned choice; otherwise
    /// when nothing has chosen yet (and no carried-over choice completed the first assessment) or a reassessment is pending.</summary>
    public static bool ShouldAssess(SessionModelSelection? state) =>
        state is not null
        && !state.UserSelected
        && state.Origin is not (ModelSelectionOrigin.User or ModelSelectionOrigin.Pinned)
        && (state.Origin is null && !state.InitialAssessmentComplete || state.Reassessment != ModelReassessment.None);

    /// <summary>The person's choice of <paramref name="lane"/> and <paramref name="model"/>.</summary>
    public static SessionModelSelection UserChoice(SessionModelSelection current, string lane, string? model) =>
        current with
        {
            Route = lane,
            Model = model,
            UserSelected = true,
            Origin = ModelSelectionOrigin.User,
            Reassessment = ModelReassessment.None,
        };

    /// <summary>The decision model's choice, which settles any pending reassessment.</summary>
    public static SessionModelSelection Assessed(SessionModelSelection current, ModelDecisionCandidate choice) =>
        current with
        {
            Route = choice.Route,
            Model = choice.Model,
            UserSelected = false,
            Origin = ModelSelectionOrigin.AutoConversation,
            Reassessment = ModelReassessment.None,
        };
}
