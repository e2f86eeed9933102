namespace SydeTor.Missions;

/// <summary>Records which goal owns each scratch checkout, so one goal's verified checkout is never counted as another's.</summary>
public interface IOwnedScratchClaims
{
    /// <summary>The claim on <paramref name="physicalPath"/>, or null when none holds it.</summary>
    OwnedScratchClaim? Find(string physicalPath);

    /// <summary>Records the claim; false when another goal or conversation already holds the path.</summary>
    bool TryRecord(OwnedScratchClaim claim);

    /// <summary>Drops any claim on <paramref name="physicalPath"/>.</summary>
    void Release(string physicalPath);
}
