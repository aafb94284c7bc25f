/*
 * Loads one project from the site given a project id or URL, and classifies the outcome. LoadAsync
 * normalises the input with BuildProjectUrl, fetches the page through one shared HttpClient, and
 * hands the HTML to CreateResultFromHtml. That method parses it with CodeurProjectPageParser and
 * returns Success, Restricted or EmptyContent; InvalidInput is returned before any request.
 * Because CreateResultFromHtml takes HTML directly, it runs without a network call.
 */
using System.Net.Http;
using CodeurProjectWatcher.Core.Models;

namespace CodeurProjectWatcher.Core.Services;

public static class CodeurManualProjectService
{
    /// <summary>
    /// A single client serves every call; the static constructor creates it with redirects enabled
    /// and a 20-second timeout.
    /// </summary>
    private static readonly HttpClient _httpClient;

    /// <summary>
    /// Accepts a positive integer id or an absolute URL on the site's host, with or without www,
    /// whose path starts with /projects/. Query and fragment are dropped. "42" gives the
    /// projects/42 URL. "0" or "-3" parse as numbers but fail the positive check and then fail as
    /// absolute URIs, so they return null, as do other hosts.
    /// </summary>
    public static string? BuildProjectUrl(string idOrUrl)
    {
        if (string.IsNullOrWhiteSpace(idOrUrl))
            return null;

        var value = idOrUrl.Trim();

        if (long.TryParse(value, out var projectId)
            && projectId > 0)
        {
            return
                $"https://www.codeur.com/projects/{projectId}";
        }

        if (!Uri.TryCreate(
            value,
            UriKind.Absolute,
            out var uri))
        {
            return null;
        }

        var validHost =
            uri.Host.Equals(
                "www.codeur.com",
                StringComparison.OrdinalIgnoreCase)
            ||
            uri.Host.Equals(
                "codeur.com",
                StringComparison.OrdinalIgnoreCase);

        if (!validHost)
            return null;

        if (!uri.AbsolutePath.StartsWith(
            "/projects/",
            StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return uri.GetLeftPart(UriPartial.Path);
    }
    public static async Task<CodeurManualProjectLoadResult>
        LoadAsync(
            string idOrUrl,
            CancellationToken cancellationToken = default)
    {
        var projectUrl =
            BuildProjectUrl(idOrUrl);

        if (string.IsNullOrWhiteSpace(projectUrl))
        {
            return new CodeurManualProjectLoadResult
            {
                Status =
                    CodeurManualProjectLoadStatus
                        .InvalidInput,

                Message =
                    "L'identifiant ou l'URL Codeur n'est pas valide."
            };
        }

        // Network failures, the timeout and cancellation surface as exceptions rather than as a
        // result status.
        using var response =
            await _httpClient.GetAsync(
                projectUrl,
                cancellationToken);

        // A non-success HTTP status throws HttpRequestException here, so a 404 or 500 page reaches
        // the caller as an exception, not as EmptyContent.
        response.EnsureSuccessStatusCode();

        var html =
            await response.Content.ReadAsStringAsync(
                cancellationToken);

        // The returned URL comes from the response's request message when present, with query and
        // fragment removed; otherwise the built URL is used.
        var finalUrl =
            response.RequestMessage?
                .RequestUri?
                .GetLeftPart(
                    UriPartial.Path)
            ?? projectUrl;

        return CreateResultFromHtml(
            html,
            finalUrl);
    }
    /// <summary>
    /// Checks run in a fixed order and the first hit decides: blank HTML, subscriber-only page, no
    /// title and no description, no description, then success. Restriction is tested before
    /// content, so a locked page reports Restricted with whatever title, budget and date were
    /// parsed.
    /// </summary>
    public static CodeurManualProjectLoadResult
        CreateResultFromHtml(
            string html,
            string projectUrl)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return new CodeurManualProjectLoadResult
            {
                Status =
                    CodeurManualProjectLoadStatus
                        .EmptyContent,

                Url = projectUrl,

                Message =
                    "La page Codeur ne contient aucun contenu exploitable."
            };
        }

        var pageInfo =
            CodeurProjectPageParser.Parse(html);

        if (IsRestrictedProject(pageInfo))
        {
            return new CodeurManualProjectLoadResult
            {
                Status =
                    CodeurManualProjectLoadStatus
                        .Restricted,

                Url = projectUrl,

                Title = pageInfo.Title,

                Budget = pageInfo.Budget,

                PublishedAt =
                    pageInfo.PublishedAt,

                Message =
                    "Cette annonce est réservée aux prestataires abonnés."
            };
        }

        // With neither title nor description nothing parsed is passed on; with only the
        // description missing, the title, budget and date are still returned.
        if (string.IsNullOrWhiteSpace(
            pageInfo.Title)
            &&
            string.IsNullOrWhiteSpace(
            pageInfo.Description))
        {
            return new CodeurManualProjectLoadResult
            {
                Status =
                    CodeurManualProjectLoadStatus
                        .EmptyContent,

                Url = projectUrl,

                Message =
                    "La page a été trouvée mais les informations de l'annonce n'ont pas pu être extraites."
            };
        }

        if (string.IsNullOrWhiteSpace(
            pageInfo.Description))
        {
            return new CodeurManualProjectLoadResult
            {
                Status =
                    CodeurManualProjectLoadStatus
                        .EmptyContent,

                Url = projectUrl,

                Title = pageInfo.Title,

                Budget = pageInfo.Budget,

                PublishedAt =
                    pageInfo.PublishedAt,

                Message =
                    "L'annonce a été trouvée mais sa description est indisponible."
            };
        }

        // Manual projects get a fixed placeholder owner, no country and the local load time as
        // ReceivedAt, while PublishedAt comes from the page.
        var project = new CodeurProject
        {
            Title = pageInfo.Title,

            Budget = pageInfo.Budget,

            Url = projectUrl,

            Description =
                pageInfo.Description,

            Owner =
                "Annonce manuelle",

            OwnerCountry = "",

            ReceivedAt =
                DateTime.Now,

            PublishedAt =
                pageInfo.PublishedAt
        };

        return new CodeurManualProjectLoadResult
        {
            Status =
                CodeurManualProjectLoadStatus
                    .Success,

            Project = project,

            Url = projectUrl,

            Title = pageInfo.Title,

            Budget = pageInfo.Budget,

            PublishedAt =
                pageInfo.PublishedAt
        };
    }

    /// <summary>
    /// Title and description are joined with a newline, so a phrase is found in either one but not
    /// across the two.
    /// </summary>
    private static bool IsRestrictedProject(
        CodeurProjectPageInfo pageInfo)
    {
        var content =
            pageInfo.Title + "\n" +
            pageInfo.Description;

        return IsRestrictedContent(content);
    }

    /// <summary>
    /// A case-insensitive search for four French subscriber-only phrases; blank content is never
    /// treated as restricted.
    /// </summary>
    private static bool IsRestrictedContent(
        string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        return content.Contains(
            "accessible aux prestataires abonnés",
            StringComparison.OrdinalIgnoreCase)
            || content.Contains(
                "réservée aux abonnés",
                StringComparison.OrdinalIgnoreCase)
            || content.Contains(
                "réservé aux abonnés",
                StringComparison.OrdinalIgnoreCase)
            || content.Contains(
                "offre réservée",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs once, before any member of the class first uses the shared client.
    /// </summary>
    static CodeurManualProjectService()
    {
        _httpClient = new HttpClient(
            new HttpClientHandler()
            {
                AllowAutoRedirect = true
            })
        {
            Timeout =
                TimeSpan.FromSeconds(20)
        };
    }
}
