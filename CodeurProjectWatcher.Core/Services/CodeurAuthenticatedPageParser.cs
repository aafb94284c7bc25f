/*
 * Extracts facts shown on a logged-in project page. These are whether an offer was already
 * submitted along with its edit URL and id, the client's alias, postal code and country, and the
 * client's created-project count and email status. Parse loads the HTML once and reads each fact
 * independently, so a missing section only leaves its fields at their defaults. FindValueByLabel
 * reads label/value rows, and CleanText normalises each extracted string.
 */
using System.Text.RegularExpressions;
using CodeurProjectWatcher.Core.Models;
using HtmlAgilityPack;

namespace CodeurProjectWatcher.Core.Services;

public static class CodeurAuthenticatedPageParser
{
    /// <summary>
    /// The label/value rows of a project page, read here and by CodeurProjectPageParser.
    /// </summary>
    internal const string LabelRowsXPath =
        "//div[contains(@class,'justify-between') and contains(@class,'p-3')]";

    public static CodeurAuthenticatedProjectInfo Parse(string html)
    {
        var info = new CodeurAuthenticatedProjectInfo();

        // Blank input returns an object with every field at its default.
        if (string.IsNullOrWhiteSpace(html))
        {
            return info;
        }

        var document = new HtmlDocument();
        document.LoadHtml(html);

        var actions =
            document.DocumentNode.SelectSingleNode("//*[@id='project-actions']");

        if (actions is not null)
        {
            var actionsText = CleanText(actions.InnerText);

            // Applied status comes from a case-insensitive search of the whole actions block's
            // text.
            info.HasApplied =
                actionsText.Contains(
                    "Offre déposée",
                    StringComparison.OrdinalIgnoreCase);

            var editLink =
                actions.SelectSingleNode(".//a[@data-url]");

            if (editLink is not null)
            {
                info.OfferEditUrl =
                    editLink.GetAttributeValue("data-url", string.Empty);

                // Takes the numeric id from a path like /offers/123/edit, giving "123". Without
                // that segment, OfferId stays unset while OfferEditUrl keeps the raw value.
                var offerIdMatch = Regex.Match(
                    info.OfferEditUrl,
                    @"/offers/(\d+)/edit",
                    RegexOptions.IgnoreCase);

                if (offerIdMatch.Success)
                {
                    info.OfferId = offerIdMatch.Groups[1].Value;
                }
            }
        }

        // The client link is the first anchor whose href is "/-" followed by exactly its visible
        // text, ignoring case. For example, href "/-abc" with text "ABC" matches, and other "/-"
        // links are skipped.
        var identityLink = document.DocumentNode
            .SelectNodes("//a[starts-with(@href,'/-')]")
            ?.FirstOrDefault(link =>
            {
                var href =
                    link.GetAttributeValue("href", string.Empty);

                var text =
                    CleanText(link.InnerText);

                if (string.IsNullOrWhiteSpace(href) ||
                    string.IsNullOrWhiteSpace(text) ||
                    href.Length <= 2)
                {
                    return false;
                }

                var alias = href[2..];

                return alias.Equals(text,
                    StringComparison.OrdinalIgnoreCase);
            });

        if (identityLink is not null)
        {
            info.ClientAlias =
                CleanText(identityLink.InnerText);

            // Postal code and flag are looked up only inside the nearest enclosing paragraph, so
            // matching spans elsewhere on the page are ignored.
            var identityParagraph =
                identityLink.Ancestors("p").FirstOrDefault();

            var postalCodeNode =
                identityParagraph?.SelectSingleNode(
                    ".//span[contains(@class,'truncate')]");

            if (postalCodeNode is not null)
            {
                info.ClientPostalCode =
                    CleanText(postalCodeNode.InnerText);
            }

            var flagNode =
                identityParagraph?.SelectSingleNode(
                    ".//span[contains(@data-controller,'component--flag')]");

            if (flagNode is not null)
            {
                info.ClientCountry =
                    flagNode.GetAttributeValue(
                        "data-bs-original-title",
                        string.Empty);

                // The plain title attribute is used when the tooltip attribute is missing or
                // blank.
                if (string.IsNullOrWhiteSpace(info.ClientCountry))
                {
                    info.ClientCountry =
                        flagNode.GetAttributeValue(
                            "title",
                            string.Empty);
                }
            }
        }

        var createdProjectsText =
            FindValueByLabel(document, "Projets créés");

        // Takes the first run of digits, so "12 projets" gives 12. A missing label yields an empty
        // string and no match, so the count stays unset.
        var createdProjectsMatch =
            Regex.Match(createdProjectsText, @"\d+");

        if (createdProjectsMatch.Success &&
            int.TryParse(
                createdProjectsMatch.Value,
                out var createdProjectsCount))
        {
            info.ClientProjectsCount =
                createdProjectsCount;
        }

        var emailStatus =
            FindValueByLabel(
                document,
                "Adresse email");

        // Verification keeps its default when the row is missing and is otherwise set by a
        // case-insensitive search.
        if (!string.IsNullOrWhiteSpace(emailStatus))
        {
            info.ClientEmailVerified =
                emailStatus.Contains(
                    "Vérifiée",
                    StringComparison.OrdinalIgnoreCase);
        }

        return info;
    }

    /// <summary>
    /// Returns the cleaned second direct-child span of the first row whose first span equals the
    /// label, ignoring case. It returns an empty string when no row matches, and rows with fewer
    /// than two direct spans are skipped.
    /// </summary>
    internal static string FindValueByLabel(
        HtmlDocument document,
        string label)
    {
        var rows = document.DocumentNode
            .SelectNodes(
                LabelRowsXPath);

        if (rows is null)
        {
            return string.Empty;
        }

        foreach (var row in rows)
        {
            var spans =
                row.SelectNodes("./span");

            if (spans is null ||
                spans.Count < 2)
            {
                continue;
            }

            var rowLabel =
                CleanText(spans[0].InnerText);

            if (!rowLabel.Equals(
                label,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return
                CleanText(spans[1].InnerText);
        }

        return string.Empty;
    }

    /// <summary>
    /// Decodes entities, collapses every whitespace run including line breaks into one space, and
    /// trims, so " a\n  b " becomes "a b".
    /// </summary>
    internal static string CleanText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var cleaned =
            HtmlEntity.DeEntitize(text);

        cleaned =
            Regex.Replace(
                cleaned,
                @"\s+",
                " ");

        return cleaned.Trim();
    }
}
