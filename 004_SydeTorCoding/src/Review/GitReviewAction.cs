namespace SydeTor.Coding.Review;

/// <summary>What a person can do with a reviewed change, a whole file or one hunk.</summary>
public enum GitReviewAction
{
    /// <summary>Add the working tree's change to the index.</summary>
    Stage,

    /// <summary>Take the staged change back out of the index, leaving the working file as it is.</summary>
    Unstage,

    /// <summary>Drop the working tree's change, restoring what the index holds.</summary>
    Undo,
}
