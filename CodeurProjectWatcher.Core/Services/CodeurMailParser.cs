/*
 * Turns a project-notification email into a CodeurProject by reading its HTML body, or returns
 * null when there is no HTML body or no cell with both markers. Inside that cell, paragraphs are
 * picked by their leading label. The project line gives title and URL, the owner line gives name
 * and country, then comes the budget line, and every non-empty paragraph after the description
 * label becomes the description. The same file defines the result type for manually loaded
 * projects.
 */
using System.Linq;
using System.Text.RegularExpressions;
using CodeurProjectWatcher.Core.Models;
using HtmlAgilityPack;
using MimeKit;

namespace CodeurProjectWatcher.Core.Services;

public static class CodeurMailParser
{
    public static CodeurProject? Parse(MimeMessage message)
    {
        var htmlBody = message.HtmlBody;

        if (string.IsNullOrWhiteSpace(htmlBody))
        {
            return null;
        }

        var document = new HtmlDocument();
        document.LoadHtml(htmlBody);

        // Cells come in document order and InnerText includes descendants, so with nested tables
        // the first match can be an enclosing cell.
        var contentTable = document.DocumentNode
            .SelectNodes("//td")
            ?.FirstOrDefault(node =>
            {
                var text = Normalize(node.InnerText);

                return text.Contains(
                    "Nouveau projet publié",
                    StringComparison.OrdinalIgnoreCase) &&
                    text.Contains(
                    "Porteur de projet",
                    StringComparison.OrdinalIgnoreCase);
            });

        if (contentTable is null)
        {
            return null;
        }

        var paragraphs = contentTable.SelectNodes(".//p")
            ?.ToList()
            ?? [];

        var projectParagraph = paragraphs.FirstOrDefault(p =>
            Normalize(p.InnerText)
                .StartsWith(
                    "Projet",
                    StringComparison.OrdinalIgnoreCase));

        // The title falls back to the message subject when the paragraph or its link is missing,
        // then to an empty string.
        var title = projectParagraph?.SelectSingleNode(".//a")?.InnerText
            ?? message.Subject
            ?? string.Empty;

        title = Normalize(title);

        var projectUrl = string.Empty;

        var href = projectParagraph?.SelectSingleNode(".//a")
            ?.GetAttributeValue("href", null!);

        if (!string.IsNullOrWhiteSpace(href))
        {
            // Entities are decoded before parsing, and GetLeftPart drops the query and fragment,
            // so ".../projects/42?utm=x" becomes ".../projects/42". A relative href leaves the URL
            // empty.
            href = HtmlEntity.DeEntitize(href);

            if (Uri.TryCreate(
                href,
                UriKind.Absolute,
                out var uri))
            {
                projectUrl = uri.GetLeftPart(UriPartial.Path);
            }
        }

        var ownerParagraph = paragraphs.FirstOrDefault(p =>
            Normalize(p.InnerText)
                .StartsWith(
                    "Porteur de projet",
                    StringComparison.OrdinalIgnoreCase));

        var owner = Normalize(
            ownerParagraph?.SelectSingleNode(".//a")?.InnerText ?? "");

        var ownerCountry = string.Empty;

        if (ownerParagraph is not null)
        {
            // The country is the first parenthesised text, as in "Porteur de projet : abc
            // (France)" giving "France".
            var match = Regex.Match(
                Normalize(ownerParagraph.InnerText),
                @"\(([^)]+)\)");

            if (match.Success)
            {
                ownerCountry = match.Groups[1].Value.Trim();
            }
        }

        var budgetParagraph = paragraphs.FirstOrDefault(p =>
            Normalize(p.InnerText)
                .StartsWith(
                    "Budget",
                    StringComparison.OrdinalIgnoreCase));

        var budget = Normalize(budgetParagraph?.InnerText ?? "");

        // Keeps what follows the first colon, so "Budget : 500 à 1 000 €" becomes "500 à 1 000 €";
        // without a colon the whole line is kept.
        var colonIndex = budget.IndexOf(':');

        if (colonIndex >= 0)
        {
            budget = budget[(colonIndex + 1)..].Trim();
        }

        var descriptionStartIndex =
            paragraphs.FindIndex(p =>
                Normalize(p.InnerText)
                    .StartsWith(
                        "Description",
                        StringComparison.OrdinalIgnoreCase));

        var description = "";

        if (descriptionStartIndex >= 0)
        {
            // Every later non-empty paragraph counts as description, separated by blank lines.
            var descriptionParagraphs =
                paragraphs
                    .Skip(descriptionStartIndex + 1)
                    .Select(p => Normalize(p.InnerText))
                    .Where(text => !string.IsNullOrWhiteSpace(text));

            description =
                string.Join(
                    Environment.NewLine + Environment.NewLine,
                    descriptionParagraphs);
        }

        return new CodeurProject
        {
            Title = title,
            Url = projectUrl,
            Owner = owner,
            OwnerCountry = ownerCountry,
            Budget = budget,
            Description = description,
            ReceivedAt = message.Date.LocalDateTime
        };
    }

    /// <summary>
    /// Decodes entities, turns non-breaking spaces into spaces and collapses spaces and tabs, but
    /// keeps line breaks.
    /// </summary>
    private static string Normalize(string text)
    {
        text = HtmlEntity.DeEntitize(text);

        text = text.Replace('\u00A0', ' ');

        text = Regex.Replace(
            text,
            @"[ \t]+",
            " ");

        return text.Trim();
    }
}

public sealed class CodeurManualProjectLoadResult
{
    public CodeurManualProjectLoadStatus Status { get; init; }

    public CodeurProject? Project { get; init; }

    public string Url { get; init; } = "";

    public string Title { get; init; } = "";

    public string Budget { get; init; } = "";

    public DateTime? PublishedAt { get; init; }

    public string Message { get; init; } = "";

    /// <summary>
    /// Both a Success status and a project are required, so results carrying only title and budget
    /// report false.
    /// </summary>
    public bool IsSuccess =>
        Status == CodeurManualProjectLoadStatus.Success
        && Project is not null;
}
