/*
 * A filing file's identity, SHA-256 digest and reviewed flag.
 */
namespace SydeTor.Knowledge;

public sealed record FilingCollectionFile(string Identity, string Sha256, bool Reviewed);
