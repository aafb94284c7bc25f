/*
 * Checks four parsers against hand-built inputs: a notification mail for CodeurMailParser, pasted
 * listing text for ManualProjectTextParser, a signed-in page fragment for
 * CodeurAuthenticatedPageParser, and an RSS document for CodeurRssParser. NotificationMail and Row
 * are internal static so other tests can reuse them; MailWatcherTests imports NotificationMail
 * through a using static. Each test asserts the exact fields a parser extracts, including
 * trimming, entity decoding, and what stays empty or null when a marker is missing.
 */
using CodeurProjectWatcher.Core.Services;
using MimeKit;

namespace CodeurProjectWatcher.Core.Tests;

public class ParserTests
{
    /// <summary>
    /// Builds HTML with the French markers the mail parser reads. The link carries a query and a
    /// fragment, and an empty paragraph sits between the two description paragraphs.
    /// </summary>
    internal static MimeMessage NotificationMail(string title, string url, string description = "Application WPF en C# pour notre atelier.")
    {
        var html =
            "<html><body><table><tr><td>" +
            "<p>Nouveau projet publié</p>" +
            $"<p>Projet : <a href=\"{url}?utm_source=mail#top\">{title}</a></p>" +
            "<p>Porteur de projet : <a href=\"https://www.codeur.com/-jdupont\">Jean D.</a> (France)</p>" +
            "<p>Budget : 1&nbsp;000 € à 10&nbsp;000 €</p>" +
            "<p>Description</p>" +
            $"<p>{description}</p><p></p><p>Livraison sous un mois.</p>" +
            "</td></tr></table></body></html>";

        var message = new MimeMessage { Subject = "Nouveau projet : " + title, Date = DateTimeOffset.Now };
        message.From.Add(new MailboxAddress("Codeur", "notifications@codeur.com"));
        message.To.Add(new MailboxAddress("", "freelance@example.org"));
        message.Body = new BodyBuilder { HtmlBody = html }.ToMessageBody();
        return message;
    }

    [Fact]
    public void NotificationMailGivesTheProject()
    {
        var project = CodeurMailParser.Parse(NotificationMail("Application WPF", "https://www.codeur.com/projects/42-application-wpf"));

        Assert.NotNull(project);
        Assert.Equal("Application WPF", project.Title);
        // The utm query and the #top fragment from the href are gone from the expected URL.
        Assert.Equal("https://www.codeur.com/projects/42-application-wpf", project.Url);
        Assert.Equal("Jean D.", project.Owner);
        Assert.Equal("France", project.OwnerCountry);
        Assert.Equal("1 000 € à 10 000 €", project.Budget);
        // The empty paragraph between the two text paragraphs becomes a blank line, written with
        // Environment.NewLine twice.
        Assert.Equal(
            "Application WPF en C# pour notre atelier." + Environment.NewLine + Environment.NewLine + "Livraison sous un mois.",
            project.Description);
    }

    [Fact]
    public void MailWithoutTheMarkersIsNotAProject()
    {
        // The first body has only the first marker; the second is plain text containing both
        // phrases. Both are rejected, so a plain-text body is not read even with the markers
        // present.
        var message = new MimeMessage { Subject = "Newsletter" };
        message.Body = new BodyBuilder { HtmlBody = "<table><tr><td><p>Nouveau projet publié</p></td></tr></table>" }.ToMessageBody();
        Assert.Null(CodeurMailParser.Parse(message));

        message.Body = new TextPart("plain") { Text = "Nouveau projet publié. Porteur de projet : X" };
        Assert.Null(CodeurMailParser.Parse(message));
    }

    [Fact]
    public void PastedTextGivesTitleBudgetDateAndDescription()
    {
        // The first line becomes the title. The budget line loses its label and ** emphasis, and
        // the publication line becomes a DateTime. The budget, publication and profile lines are
        // all left out of the description.
        var result = ManualProjectTextParser.Parse(
            "Application WPF de suivi\r\n" +
            "Nous voulons une application WPF.\r\n" +
            "Elle remplace un tableur.\r\n" +
            "Budget indicatif : **500 € à 1 000 €**\r\n" +
            "Publication : 3 mars 2024 à 9h05\r\n" +
            "Profils recherchés : développeur C#");

        Assert.Equal("Application WPF de suivi", result.Title);
        Assert.Equal("500 € à 1 000 €", result.Budget);
        Assert.Equal(new DateTime(2024, 3, 3, 9, 5, 0), result.PublishedAt);
        Assert.Equal("Nous voulons une application WPF." + Environment.NewLine + "Elle remplace un tableur.", result.Description);
    }

    [Fact]
    public void PastedTextReadsDailyRatesAndLeavesAGreetingOutOfTheTitle()
    {
        // The first line opens with a greeting, so no title is taken and the line stays in the
        // description. The daily-rate line becomes the budget, with "TJM : " put before the whole
        // line.
        var result = ManualProjectTextParser.Parse("Bonjour, nous cherchons un développeur C#.\nTJM 450 €/jour\nMission longue.");

        Assert.Equal("", result.Title);
        Assert.Equal("TJM : TJM 450 €/jour", result.Budget);
        Assert.Null(result.PublishedAt);
        Assert.Equal("Bonjour, nous cherchons un développeur C#." + Environment.NewLine + "Mission longue.", result.Description);
        // Whitespace-only text gives an empty description, not null.
        Assert.Equal("", ManualProjectTextParser.Parse("  ").Description);
    }

    internal static string Row(string label, string value) =>
        $"<div class=\"d-flex justify-between p-3\"><span>{label}</span><span>{value}</span></div>";

    [Fact]
    public void SignedInPageGivesOfferAndClientDetails()
    {
        // An offer-edit link inside project-actions marks the listing as applied, and the offer id
        // is read from that link's path.
        var html =
            "<div id=\"project-actions\"><span>Offre déposée</span>" +
            "<a data-url=\"/projects/42/offers/123/edit\">Modifier</a></div>" +
            "<p><a href=\"/-jdupont\">jdupont</a> <span class=\"text-truncate\">75001</span>" +
            "<span data-controller=\"component--flag\" title=\"France\"></span></p>" +
            Row("Projets créés", "12 projets") +
            Row("Adresse email", "Vérifiée");

        var info = CodeurAuthenticatedPageParser.Parse(html);

        Assert.True(info.HasApplied);
        Assert.Equal("/projects/42/offers/123/edit", info.OfferEditUrl);
        Assert.Equal("123", info.OfferId);
        Assert.Equal("jdupont", info.ClientAlias);
        Assert.Equal("75001", info.ClientPostalCode);
        Assert.Equal("France", info.ClientCountry);
        Assert.Equal(12, info.ClientProjectsCount);
        Assert.True(info.ClientEmailVerified);

        // Without the rows, the count and the e-mail flag stay null rather than 0 or false.
        var empty = CodeurAuthenticatedPageParser.Parse("<p>Rien</p>");
        Assert.False(empty.HasApplied);
        Assert.Null(empty.ClientProjectsCount);
        Assert.Null(empty.ClientEmailVerified);
    }

    [Fact]
    public void FeedItemsAreReadWithLocalDatesAndTheirBudget()
    {
        // The link is padded with spaces and the description is escaped HTML inside XML; the
        // parser trims the first and decodes the second into lines of text.
        var items = CodeurRssParser.Parse(
            "<rss version=\"2.0\"><channel><title>Codeur</title>" +
            "<item><title>Application &amp; API</title><link> https://www.codeur.com/projects/1 </link>" +
            "<guid isPermaLink=\"false\">codeur-1</guid><pubDate>Mon, 14 Dec 2026 10:00:00 +0100</pubDate>" +
            "<description>&lt;p&gt;Une API en C#.&lt;/p&gt;&lt;p&gt;Budget : 500 € à 1 000 €&lt;/p&gt;</description></item>" +
            "<item><title>Sans date</title><link>https://www.codeur.com/projects/2</link></item>" +
            "</channel></rss>");

        Assert.Equal(2, items.Count);
        Assert.Equal("Application & API", items[0].Title);
        Assert.Equal("https://www.codeur.com/projects/1", items[0].Url);
        Assert.Equal("codeur-1", items[0].ExternalId);
        Assert.Equal("500 € à 1 000 €", items[0].Budget);
        Assert.Equal("Une API en C#.\nBudget : 500 € à 1 000 €", items[0].Summary);
        // pubDate carries a +0100 offset and the parser converts it to the machine's local time,
        // so the expected value goes through LocalDateTime as well.
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.FromHours(1)).LocalDateTime, items[0].PublishedAt);
        Assert.Null(items[1].PublishedAt);
        // A missing pubDate gives null, and a missing guid gives an empty ExternalId.
        Assert.Equal("", items[1].ExternalId);

        // Input that is not XML is not caught: the XmlException from reading it reaches the
        // caller.
        Assert.ThrowsAny<System.Xml.XmlException>(() => CodeurRssParser.Parse("<html>pas un flux"));
    }
}
