/*
 * The one-line preview that list rows show for longer text.
 */
namespace ZenbeRa.Windows.Models;

internal static class TextPreview
{
    /// <summary>Line breaks and runs of spaces become one space; longer text is cut and ends in "…".</summary>
    public static string Of(string? text, int maxLength)
    {
        var flat = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return flat.Length > maxLength ? flat[..maxLength] + "…" : flat;
    }
}
