using HtmlAgilityPack;

namespace CodeurProjectWatcher.Core.Services;

/// <summary>
/// Reads a public project page: the h1 title, the paragraphs after it as description, and the
/// "Budget indicatif" and "Publication" label/value rows. A page without them gives empty fields.
/// </summary>
public static class CodeurProjectPageParser
{
    public static CodeurProjectPageInfo Parse(string html)
    {
        var info = new CodeurProjectPageInfo();

        if (string.IsNullOrWhiteSpace(html))
        {
            return info;
        }

        var document = new HtmlDocument();
        document.LoadHtml(html);

        var rows = document.DocumentNode
            .SelectNodes(CodeurAuthenticatedPageParser.LabelRowsXPath)
            ?.ToList()
            ?? [];

        info.Budget = CodeurAuthenticatedPageParser.FindValueByLabel(document, "Budget indicatif");

        // The date is written as on the page ("3 mars 2024 à 9h05"), which the pasted-text parser
        // already reads from a "Publication :" line.
        var publication = CodeurAuthenticatedPageParser.FindValueByLabel(document, "Publication");

        if (!string.IsNullOrWhiteSpace(publication))
        {
            info.PublishedAt =
                ManualProjectTextParser.Parse("Publication : " + publication).PublishedAt;
        }

        var heading = document.DocumentNode.SelectSingleNode("//h1");

        if (heading is null)
        {
            return info;
        }

        info.Title = CodeurAuthenticatedPageParser.CleanText(heading.InnerText);

        // Only paragraphs of the same main block as the title count, so header and footer text
        // never reaches the description; paragraphs inside label rows are metadata.
        var main = heading.Ancestors("main").FirstOrDefault();

        var paragraphs = heading.SelectNodes("following::p")
            ?.Where(p => main is null || p.Ancestors("main").Contains(main))
            .Where(p => !p.Ancestors("div").Any(rows.Contains))
            .Select(p => CodeurAuthenticatedPageParser.CleanText(p.InnerText))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            ?? [];

        info.Description = string.Join(
            Environment.NewLine + Environment.NewLine,
            paragraphs);

        return info;
    }
}
