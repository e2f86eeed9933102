namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>
/// Gives an installed model image input by adding a vision projector: the original artifact is read
/// pinned to its digest, a candidate with the projector is staged and checked, and only a candidate
/// that passes takes the original's place. A failed or outdated candidate is removed.
/// </summary>
public sealed class OllamaVisionRepair(IOllamaVisionArtifactStore store)
{
    /// <summary>
    /// Repairs <paramref name="model"/> at <paramref name="expectedDigest"/> with <paramref name="projector"/>
    /// (fetched through <paramref name="download"/> when not cached), checked by <paramref name="verify"/>.
    /// </summary>
    public async Task<VisionRepairResult> RepairAsync(
        string model,
        string expectedDigest,
        VisionProjector projector,
        Func<Stream, CancellationToken, Task> download,
        Func<string, CancellationToken, Task<VisionProof>> verify,
        CancellationToken ct)
    {
        var original = await store.ReadAsync(model, expectedDigest, ct).ConfigureAwait(false);
        // Opening proves the projector file is present and verified before anything is staged.
        await (await store.OpenProjectorAsync(projector, download, ct).ConfigureAwait(false)).DisposeAsync().ConfigureAwait(false);
        var candidate = await store.StageAsync(original, projector, ct).ConfigureAwait(false);
        try
        {
            var proof = await verify(candidate, ct).ConfigureAwait(false);
            var result = new VisionRepairResult(proof.Passed, original.Digest, proof.ArtifactDigest, projector, proof);
            if (proof.Passed && await store.ActivateAsync(original, candidate, result, ct).ConfigureAwait(false))
                return result;
            await store.RemoveCandidateAsync(candidate, ct).ConfigureAwait(false);
            return result with { Repaired = false };
        }
        catch
        {
            await store.RemoveCandidateAsync(candidate, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
