using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HtmlAgilityPack;

namespace CodeurProjectWatcher.Core.Services;

/// <summary>
/// Reads the site's RSS 2.0 feed; malformed XML throws, so the caller reports it like any other
/// failed poll.
/// </summary>
public static class CodeurRssParser
{
    public static List<CodeurRssItem> Parse(string xml)
    {
        var items = new List<CodeurRssItem>();

        if (string.IsNullOrWhiteSpace(xml))
        {
            return items;
        }

        foreach (var element in XDocument.Parse(xml).Descendants("item"))
        {
            // The description is HTML escaped inside the XML; its text is the summary, and a
            // "Budget : ..." line in it gives the budget.
            var summary = HtmlToText(ReadValue(element, "description"));

            var budgetMatch = Regex.Match(
                summary,
                @"Budget(?:\s+indicatif)?\s*:\s*([^\n]+)",
                RegexOptions.IgnoreCase);

            items.Add(new CodeurRssItem
            {
                Title = HtmlToText(ReadValue(element, "title")),
                Url = ReadValue(element, "link").Trim(),
                ExternalId = ReadValue(element, "guid").Trim(),
                Budget = budgetMatch.Success ? budgetMatch.Groups[1].Value.Trim() : "",
                Summary = summary,
                PublishedAt = ParseDate(ReadValue(element, "pubDate"))
            });
        }

        return items;
    }

    private static string ReadValue(XElement item, string name)
    {
        return item.Element(name)?.Value ?? string.Empty;
    }

    /// <summary>
    /// RSS dates carry their offset (RFC 822), so they are turned into local time like the rest of
    /// the application's dates.
    /// </summary>
    private static DateTime? ParseDate(string value)
    {
        if (DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out var date))
        {
            return date.LocalDateTime;
        }

        return null;
    }

    /// <summary>
    /// Block ends and line breaks become newlines; other whitespace collapses to single spaces.
    /// </summary>
    private static string HtmlToText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        var withBreaks = Regex.Replace(
            html,
            @"<br\s*/?>|</p>|</li>|</div>",
            "\n",
            RegexOptions.IgnoreCase);

        var document = new HtmlDocument();
        document.LoadHtml(withBreaks);

        var text = HtmlEntity.DeEntitize(document.DocumentNode.InnerText)
            .Replace('\u00A0', ' ');

        var lines = text
            .Split('\n')
            .Select(line => Regex.Replace(line, @"[ \t\r]+", " ").Trim())
            .Where(line => line.Length > 0);

        return string.Join("\n", lines);
    }
}
