using System.Text;

namespace SelveLix.Core.Deck;

/// <summary>A Claude/Codex session choice: its id, display name and last update.</summary>
public sealed record SessionChoice(string Id, string Name, DateTimeOffset? UpdatedAt = null)
{
    /// <summary>A session name for display: the text with its control and format characters removed,
    /// whitespace collapsed and cut on a character boundary. Whitespace-only text and a bare id carry no name.</summary>
    public static string? Label(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        System.Text.StringBuilder builder = new();
        bool gap = false;
        foreach (Rune rune in text.EnumerateRunes())
        {
            // A whitespace run becomes one space, and only between kept characters. Leading and
            // trailing whitespace never reaches the label.
            if (Rune.IsWhiteSpace(rune)) { gap = builder.Length > 0; continue; }
            // No control or format character may pass, not just newline: one such rune can break a button label apart.
            if (Rune.IsControl(rune) || Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.Format) continue;
            // The cap is checked before each rune, so a label is at most 140 UTF-16 units plus the
            // ellipsis. Surrogate pairs are never split.
            if (builder.Length >= 140) { builder.Append('…'); break; }
            if (gap) builder.Append(' ');
            builder.Append(rune);
            gap = false;
        }
        string label = builder.ToString();
        // Text that parses as a GUID counts as a bare id and yields null.
        return label.Length > 0 && !Guid.TryParse(label, out _) ? label : null;
    }
}
