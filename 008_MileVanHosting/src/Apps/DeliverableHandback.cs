/*
 * Derives a deterministic Guid for one effect of a deliverable in one app, so a retried hand-back
 * reuses the same operation id instead of creating a duplicate. OperationId normalizes its three
 * inputs, hashes them together with a fixed namespace, and sets version and variant bits in the
 * layout of a name-based UUID.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MileVan.Hosting.Apps;

public static class DeliverableHandback
{
    /// <summary>
    /// This text matches, word for word, the hand-back and automation paragraphs at the end of
    /// ConnectedAppsTools.Guidance.
    /// </summary>
    public const string Guidance =
        "Summarize a finished deliverable (a file, document, change or report the person asked for): what " +
        "changed and where (paths, PR link). Hand it back into the person's apps only when they asked for it " +
        "(for example \"send it to Lanverel\", \"hand it to the CRM\", \"track this in Lanverel\"), and only to " +
        "apps that apps.list shows connected; never unprompted. When asked, call the matching tool once and pass " +
        "operation_id from apps.operation_id (deliverable, app, effect): in Lanverel, tasks.create titled " +
        "\"Review: <deliverable>\"; and only when the person named a client or case, a CRM note: find the exact " +
        "tool ids with apps.find_tools (for example assistant.preview_crm_mutation, then " +
        "assistant.apply_crm_mutation with the plan it returns). Never call a tool that prepares or performs a " +
        "send (email, message, invoice, payment) from a hand-back. If a call's result is uncertain, retry with " +
        "the same operation id, never a new one, so nothing is duplicated.\n" +
        "When asked to automate a business process: express it as a schedule (schedules.create) plus prepare-only " +
        "connected-app calls. State the inferred plan before saving it. Use user.ask once, for what cannot be " +
        "inferred; never ask for Review versus Autonomous, sender accounts or recipients, which are set in the app.";

    /// <summary>
    /// Every hash is salted with this value, so changing it changes every id, and ids issued before
    /// the change would no longer match on retry.
    /// </summary>
    private static readonly Guid Namespace = new("5b0f3c52-8f4e-4d0a-9a53-2c1d7e6b94a1");

    /// <summary>
    /// Equal inputs after trimming and lower-casing give the same Guid: (" Landing Page ",
    /// "LANVEREL", "task") and ("landing page", "lanverel", "task") produce one id.
    /// </summary>
    public static Guid OperationId(string deliverableId, string app, string effect)
    {
        // The newline separator keeps ("ab", "c", "task") and ("a", "bc", "task") from hashing the
        // same text.
        var name = string.Join(
            '\n',
            Normalize(deliverableId, nameof(deliverableId)),
            Normalize(app, nameof(app)),
            Normalize(effect, nameof(effect)));

        // Guid.ToByteArray stores the first three fields little-endian, and the swap puts them in
        // RFC 4122 big-endian order before hashing.
        var namespaceBytes = Namespace.ToByteArray();
        SwapGuidByteOrder(namespaceBytes);
        var nameBytes = Encoding.UTF8.GetBytes(name);
        var data = new byte[namespaceBytes.Length + nameBytes.Length];
        namespaceBytes.CopyTo(data, 0);
        nameBytes.CopyTo(data, namespaceBytes.Length);

        // Only the first 16 bytes of the SHA-256 digest are kept, one Guid's worth.
        var hash = SHA256.HashData(data)[..16];
        // Sets the version nibble to 5; for example 0xA7 becomes 0x57.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x50);
        // Sets the top two bits to 10 (the RFC variant); for example 0xF3 becomes 0xB3.
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        // Swaps back so the little-endian Guid constructor yields a Guid whose string form shows
        // the hash bytes in order.
        SwapGuidByteOrder(hash);
        return new Guid(hash);
    }

    /// <summary>
    /// A null, empty or whitespace-only part throws an ArgumentException naming that parameter, so
    /// apps.operation_id fails instead of returning an id.
    /// </summary>
    private static string Normalize(string value, string parameter) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException("A value is required.", parameter)
            : value.Trim().ToLowerInvariant();

    private static void SwapGuidByteOrder(byte[] b)
    {
        (b[0], b[3]) = (b[3], b[0]);
        (b[1], b[2]) = (b[2], b[1]);
        (b[4], b[5]) = (b[5], b[4]);
        (b[6], b[7]) = (b[7], b[6]);
    }
}
