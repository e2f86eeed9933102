/*
 * Flags text as needing an optical read when it is null or blank, or holds replacement,
 * private-use or control characters other than tab, LF and CR.
 */
using System.Text;

namespace SydeTor.Knowledge;

public static class EvidenceTextQuality
{
    public static bool RequiresOpticalRead(string? text)
    {
        return string.IsNullOrWhiteSpace(text) || text.EnumerateRunes().Any(rune =>
            rune == Rune.ReplacementChar
            || Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.PrivateUse
            || (Rune.IsControl(rune)
                && rune.Value is not 0x09 and not 0x0A and not 0x0D));
    }
}
