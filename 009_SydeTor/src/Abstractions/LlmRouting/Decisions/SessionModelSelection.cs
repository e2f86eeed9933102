namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>How a session's model was chosen, and whether it should be chosen again.</summary>
public sealed record SessionModelSelection
{
    /// <summary>The lane.</summary>
    public string? Route { get; init; }

    /// <summary>The model.</summary>
    public string? Model { get; init; }

    /// <summary>Bumped by each write; a write names the revision it read.</summary>
    public long Revision { get; init; }

    /// <summary>Whether the person chose it.</summary>
    public bool UserSelected { get; init; }

    /// <summary>Who or what chose it; null until anything has. An automatic choice that carries a
    /// <see cref="DelegationClass"/> was made for a delegated task.</summary>
    public ModelSelectionOrigin? Origin
    {
        get => field == ModelSelectionOrigin.AutoConversation && DelegationClass is not null ? ModelSelectionOrigin.DelegationAssessed : field;
        init;
    }

    /// <summary>Set on a session whose choice was carried over from before selections were recorded, so it is not
    /// sent for a first assessment.</summary>
    public bool InitialAssessmentComplete { get; init; }

    /// <summary>Why the next turn should choose again, or None.</summary>
    public ModelReassessment Reassessment { get; init; }

    /// <summary>For a delegated session, how its task was classed.</summary>
    public DelegationTaskClass? DelegationClass { get; init; }
}

/// <summary>Who or what chose a session's model.</summary>
public enum ModelSelectionOrigin
{
    /// <summary>The decision model, for a conversation turn.</summary>
    AutoConversation,
    /// <summary>The decision model, for a delegated task.</summary>
    DelegationAssessed,
    /// <summary>The person.</summary>
    User,
    /// <summary>Fixed by configuration; never reassessed.</summary>
    Pinned,
    /// <summary>Inherited from where the session was started.</summary>
    Domicile,
    /// <summary>A lane handed the turn to another.</summary>
    Handoff,
    /// <summary>A reassessment was asked for.</summary>
    Reassessment,
}

/// <summary>Why a session's model should be chosen again.</summary>
public enum ModelReassessment
{
    /// <summary>No reason.</summary>
    None,
    /// <summary>The session's first choice.</summary>
    Initial,
    /// <summary>The host asked for it.</summary>
    Requested,
    /// <summary>The person asked for it.</summary>
    Explicit,
    /// <summary>The last turn on this model failed.</summary>
    AfterFailure,
    /// <summary>A failed goal continues and needs a model that can recover it.</summary>
    FailureRecovery,
}

/// <summary>How a delegated task was classed.</summary>
public enum DelegationTaskClass
{
    /// <summary>Unclear; the coordinator reviews the result.</summary>
    Uncertain,
    /// <summary>Routine; a local worker may take it.</summary>
    Routine,
    /// <summary>Demanding; it needs a strong model.</summary>
    Complex,
}
