/*
 * Turns pasted announcement text into a ManualProjectImportResult by cleaning it, splitting it
 * into trimmed lines and scanning those lines once per field. Budget and publication date come
 * from the first matching label line. The title comes from the first non-label line that passes a
 * length and greeting check. The description comes from the lines before the first label line,
 * minus daily-rate lines.
 */
using System.Globalization;
using CodeurProjectWatcher.Core.Models;

namespace CodeurProjectWatcher.Core.Services;

/// <summary>
/// Converts a manually copied announcement text into structured project fields.
/// </summary>
public static class ManualProjectTextParser
{
    public static ManualProjectImportResult Parse(string rawText)
    {
        var result = new ManualProjectImportResult();

        if (string.IsNullOrWhiteSpace(rawText))
            return result;

        // Unifies line endings, turns non-breaking spaces into plain spaces and removes bold
        // markers so the label matches below see plain text.
        var normalized = Normalize(rawText);

        var lines = normalized
            .Split('\n')
            .Select(line => line.Trim())
            .ToArray();

        foreach (var line in lines)
        {
            // Only the first budget line counts: "Budget indicatif : 500 € à 1 000 €" gives "500 €
            // à 1 000 €". With no colon the loop still stops and Budget stays unset.
            if (line.Contains("Budget indicatif", StringComparison.OrdinalIgnoreCase))
            {
                var colonIndex = line.IndexOf(':');

                if (colonIndex >= 0)
                    result.Budget = CleanMetadataValue(line[(colonIndex + 1)..]);

                break;
            }

            // Daily-rate lines carry no label, so the whole cleaned line is kept: "450 €/jour"
            // gives "TJM : 450 €/jour".
            if (line.Contains("€/jour", StringComparison.OrdinalIgnoreCase)
                || line.Contains("€ / jour", StringComparison.OrdinalIgnoreCase)
                || line.Contains("par jour", StringComparison.OrdinalIgnoreCase)
                || line.Contains("TJM", StringComparison.OrdinalIgnoreCase))
            {
                result.Budget = "TJM : " + CleanMetadataValue(line);
                break;
            }
        }

        foreach (var line in lines)
        {
            // Lines without a colon are skipped. The first Publication line with a colon ends the
            // search even if its date fails to parse, which leaves PublishedAt null.
            if (!line.Contains("Publication", StringComparison.OrdinalIgnoreCase))
                continue;

            var colonIndex = line.IndexOf(':');

            if (colonIndex < 0)
                continue;

            var dateText = CleanMetadataValue(line[(colonIndex + 1)..]);
            result.PublishedAt = ParseFrenchDate(dateText);

            break;
        }

        // If the first non-label line fails LooksLikeTitle, the title stays unset and no later
        // line is tried.
        var firstNonEmptyLine = lines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)
            && !IsMetadataLine(line));

        if (!string.IsNullOrWhiteSpace(firstNonEmptyLine) && LooksLikeTitle(firstNonEmptyLine))
            result.Title = firstNonEmptyLine;

        var descriptionLines = new List<string>();

        // Blank lines inside the text are kept as paragraph breaks. Collection stops at the first
        // label line, so a text that opens with a label line yields an empty description.
        foreach (var line in lines.SkipWhile(string.IsNullOrWhiteSpace))
        {
            if (line.Contains("Budget indicatif", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Publication", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Profils recherchés", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (line.Contains("€/jour", StringComparison.OrdinalIgnoreCase)
                || line.Contains("€ / jour", StringComparison.OrdinalIgnoreCase)
                || line.Contains("par jour", StringComparison.OrdinalIgnoreCase)
                || line.Contains("TJM", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            descriptionLines.Add(line);
        }

        // The title line is usually the first line collected, so it is dropped here to avoid
        // repeating it; the comparison ignores case.
        if (!string.IsNullOrWhiteSpace(result.Title)
            && descriptionLines.Count > 0
            && string.Equals(descriptionLines[0], result.Title, StringComparison.OrdinalIgnoreCase))
        {
            descriptionLines.RemoveAt(0);
        }

        result.Description = string.Join(Environment.NewLine, descriptionLines).Trim();

        return result;
    }

    private static string Normalize(string text)
    {
        return text
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Replace('\u00A0', ' ')
            .Replace("**", string.Empty)
            .Replace("svg", string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    private static string CleanMetadataValue(string value)
    {
        return value
            .Replace("**", string.Empty)
            .Replace('\u00A0', ' ')
            .Trim();
    }

    private static bool IsMetadataLine(string line)
    {
        return line.Contains("Budget indicatif", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Publication", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Profils recherchés", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects lines over 160 characters, greetings starting with Bonjour, and lines over 80
    /// characters ending in a period. A 90-character line without a final period still counts as a
    /// title.
    /// </summary>
    private static bool LooksLikeTitle(string value)
    {
        if (value.Length > 160)
            return false;

        if (value.StartsWith("Bonjour", StringComparison.OrdinalIgnoreCase))
            return false;

        if (value.EndsWith('.') && value.Length > 80)
            return false;

        return true;
    }

    /// <summary>
    /// Tries the French announcement layout first: day, French month name, year, 'à', then hours,
    /// 'h' and minutes, with a one- or two-digit day and hour. Anything else falls back to a
    /// general fr-FR parse, and null means both attempts failed.
    /// </summary>
    private static DateTime? ParseFrenchDate(string text)
    {
        var culture = CultureInfo.GetCultureInfo("fr-FR");

        var formats = new[]
        {
            "d MMMM yyyy 'à' HH'h'mm",
            "dd MMMM yyyy 'à' HH'h'mm",
            "d MMMM yyyy 'à' H'h'mm",
            "dd MMMM yyyy 'à' H'h'mm"
        };

        if (DateTime.TryParseExact(
            text,
            formats,
            culture,
            DateTimeStyles.AllowWhiteSpaces,
            out var parsedDate))
        {
            return parsedDate;
        }

        if (DateTime.TryParse(
            text,
            culture,
            DateTimeStyles.AllowWhiteSpaces,
            out parsedDate))
        {
            return parsedDate;
        }

        return null;
    }
}
