/*
 * Checks the service that loads one listing page: it turns an id or an address into a project URL,
 * refuses bad input, and turns page HTML into a result whose status depends on what the page
 * shows. ProjectPage builds a synthetic page with header and footer paragraphs around the title,
 * the description paragraphs and two labelled rows. That checks the parser keeps only the
 * listing's own content. The RSS watcher tests reuse the same builder to serve pages from a stub
 * site.
 */
using CodeurProjectWatcher.Core.Services;
using static CodeurProjectWatcher.Core.Tests.ParserTests;

namespace CodeurProjectWatcher.Core.Tests;

public class ProjectPageTests
{
    /// <summary>
    /// Each paragraph becomes its own &lt;p&gt;, in order. With no paragraphs the page has only the
    /// title and the two rows, which the empty-content test relies on. Row comes from ParserTests
    /// through the using static.
    /// </summary>
    internal static string ProjectPage(string title, string budget, string publication, params string[] paragraphs) =>
        "<html><body><header><p>Codeur.com</p></header><main>" +
        $"<h1>{title}</h1>" +
        string.Concat(paragraphs.Select(p => $"<p>{p}</p>")) +
        Row("Budget indicatif", budget) +
        Row("Publication", publication) +
        "</main><footer><p>Mentions légales</p></footer></body></html>";

    /// <summary>
    /// A bare number becomes the www address. Surrounding spaces, the query and the fragment are
    /// dropped, but the slug and a host without www are kept as given. The id 0, another host, a
    /// non-project path and free text all give null.
    /// </summary>
    [Theory]
    [InlineData("42", "https://www.codeur.com/projects/42")]
    [InlineData(" https://codeur.com/projects/42-app?src=mail#offres ", "https://codeur.com/projects/42-app")]
    [InlineData("0", null)]
    [InlineData("https://www.example.org/projects/42", null)]
    [InlineData("https://www.codeur.com/users/42", null)]
    [InlineData("pas une adresse", null)]
    public void IdOrUrlGivesTheProjectAddressOfTheSiteOnly(string input, string? expected)
    {
        Assert.Equal(expected, CodeurManualProjectService.BuildProjectUrl(input));
    }

    [Fact]
    public async Task BadInputIsRefusedWithoutAnyRequest()
    {
        // The host is not the site's, so this must end as InvalidInput with a fixed message rather
        // than as a failed load.
        var result = await CodeurManualProjectService.LoadAsync("https://www.example.org/projects/42");

        Assert.Equal(CodeurManualProjectLoadStatus.InvalidInput, result.Status);
        Assert.False(result.IsSuccess);
        Assert.Equal("L'identifiant ou l'URL Codeur n'est pas valide.", result.Message);
    }

    [Fact]
    public void FullPageGivesAProject()
    {
        // The publication text "3 mars 2024 à 9h05" must parse to 3 March 2024 09:05 local time,
        // as asserted below.
        var html = ProjectPage("Application WPF", "1 000 € à 10 000 €", "3 mars 2024 à 9h05",
            "Nous voulons une application WPF.", "Elle remplace un tableur.");

        var result = CodeurManualProjectService.CreateResultFromHtml(html, "https://www.codeur.com/projects/42");

        Assert.True(result.IsSuccess);
        Assert.Equal("Application WPF", result.Project!.Title);
        Assert.Equal("1 000 € à 10 000 €", result.Project.Budget);
        Assert.Equal(new DateTime(2024, 3, 3, 9, 5, 0), result.Project.PublishedAt);
        Assert.Equal("https://www.codeur.com/projects/42", result.Project.Url);
        // Description paragraphs are joined with one blank line, so two newlines come between
        // them.
        Assert.Equal(
            "Nous voulons une application WPF." + Environment.NewLine + Environment.NewLine + "Elle remplace un tableur.",
            result.Project.Description);
    }

    [Fact]
    public void RestrictedPageKeepsWhatItShows()
    {
        // The subscriber-only paragraph makes the page Restricted. No Project is built, but the
        // title, budget and date the page still shows are copied onto the result.
        var html = ProjectPage("Application WPF", "500 € à 1 000 €", "4 mars 2024 à 10h00",
            "Cette annonce est accessible aux prestataires abonnés.");

        var result = CodeurManualProjectService.CreateResultFromHtml(html, "https://www.codeur.com/projects/42");

        Assert.Equal(CodeurManualProjectLoadStatus.Restricted, result.Status);
        Assert.Null(result.Project);
        Assert.Equal("Application WPF", result.Title);
        Assert.Equal("500 € à 1 000 €", result.Budget);
        Assert.Equal(new DateTime(2024, 3, 4, 10, 0, 0), result.PublishedAt);
    }

    [Fact]
    public void PagesWithoutAListingGiveEmptyContent()
    {
        // Covers three cases: a page with no listing markup gives an empty title, a title-only
        // page keeps its title with a specific message, and whitespace-only HTML also gives
        // EmptyContent. The URL "u" is only passed through.
        var unrecognised = CodeurManualProjectService.CreateResultFromHtml("<html><body><p>Erreur</p></body></html>", "u");
        var titleOnly = CodeurManualProjectService.CreateResultFromHtml(ProjectPage("Application WPF", "", ""), "u");
        var blank = CodeurManualProjectService.CreateResultFromHtml(" ", "u");

        Assert.Equal(CodeurManualProjectLoadStatus.EmptyContent, unrecognised.Status);
        Assert.Equal("", unrecognised.Title);
        Assert.Equal(CodeurManualProjectLoadStatus.EmptyContent, titleOnly.Status);
        Assert.Equal("Application WPF", titleOnly.Title);
        Assert.Equal("L'annonce a été trouvée mais sa description est indisponible.", titleOnly.Message);
        Assert.Equal(CodeurManualProjectLoadStatus.EmptyContent, blank.Status);
    }
}
