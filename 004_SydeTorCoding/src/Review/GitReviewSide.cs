namespace SydeTor.Coding.Review;

/// <summary>Which side of a checkout's change a review reads: what is staged in the index, or what the working tree holds beyond it.</summary>
public enum GitReviewSide
{
    Staged,
    Unstaged,
}
