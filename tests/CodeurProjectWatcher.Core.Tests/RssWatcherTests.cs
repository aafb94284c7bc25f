/*
 * Runs the feed watcher against a local stub site. The watcher polls the feed, fetches each recent
 * item's page and raises ProjectReceived with the page's data. Failures are reported through
 * ErrorOccurred and StatusChanged. Events go into concurrent queues because the watcher raises
 * them from its own background work. Each test waits in a bounded loop for an error, then calls
 * StopAsync and checks what was collected.
 */
using System.Collections.Concurrent;
using CodeurProjectWatcher.Core.Models;
using CodeurProjectWatcher.Core.Services;
using CodeurProjectWatcher.Stubs;
using static CodeurProjectWatcher.Core.Tests.ProjectPageTests;

namespace CodeurProjectWatcher.Core.Tests;

public class RssWatcherTests
{
    /// <summary>
    /// The feed title and budget differ from those on the page, so the assertions show which source
    /// the raised project's fields came from. The "r" format writes pubDate as RFC 1123.
    /// </summary>
    private static string Item(string guid, string url, DateTimeOffset published) =>
        $"<item><title>Titre du flux {guid}</title><link>{url}</link><guid>{guid}</guid>" +
        $"<pubDate>{published:r}</pubDate><description>Résumé {guid}. Budget : moins de 500 €</description></item>";

    [Fact]
    public async Task FirstPollSkipsOldListingsAndRaisesEachRecentOneOnceWithItsPage()
    {
        using var site = new CodeurSiteStub();
        var now = DateTimeOffset.Now;
        var recent = site.Serve("projects/2", ProjectPage("Application WPF", "1 000 € à 10 000 €", "", "Description de la page."));
        // This address is never served, so fetching its page fails while the feed item itself
        // stays valid.
        var missing = site.BaseUrl + "projects/3";
        var old = site.Serve("projects/1", ProjectPage("Ancienne", "", "", "Ancienne annonce."));
        // The old item is two hours back and the other two are within the last few minutes. Only
        // the old one should be skipped on the first poll.
        var feed = site.Serve("feed", "<rss version=\"2.0\"><channel>" +
            Item("g1", old, now.AddHours(-2)) + Item("g2", recent, now.AddMinutes(-2)) + Item("g3", missing, now.AddMinutes(-1)) +
            "</channel></rss>", "application/rss+xml");

        var received = new ConcurrentQueue<CodeurProject>();
        var errors = new ConcurrentQueue<Exception>();
        var statuses = new ConcurrentQueue<string>();
        using var watcher = new RssWatcherService(feed);
        watcher.ProjectReceived += received.Enqueue;
        watcher.ErrorOccurred += errors.Enqueue;
        watcher.StatusChanged += statuses.Enqueue;

        watcher.Start();
        // Waits at most 100 × 100 ms, ten seconds, for the failing page to be reported. The extra
        // 300 ms leaves room for remaining events before stopping.
        for (var i = 0; i < 100 && errors.IsEmpty; i++)
            await Task.Delay(100);
        await Task.Delay(300);
        await watcher.StopAsync();

        // Exactly one project is expected: g1 is too old and g3's page fails.
        var project = Assert.Single(received);
        Assert.Equal("Application WPF", project.Title);
        Assert.Equal("1 000 € à 10 000 €", project.Budget);
        Assert.Equal("Description de la page.", project.Description);
        Assert.Equal(recent, project.Url);
        Assert.Equal("RSS Codeur", project.Owner);
        // Compared through the "r" format, which keeps whole seconds only, so the sub-second part
        // of now drops out.
        Assert.Equal(now.AddMinutes(-2).ToString("r"), new DateTimeOffset(project.PublishedAt!.Value).ToString("r"));

        // The listing whose page fails is reported, not raised.
        Assert.IsType<HttpRequestException>(Assert.Single(errors));
        Assert.Contains("RSS actif — erreur lors de la récupération d'une annonce", statuses);
        // StopAsync must publish the stopped status last.
        Assert.Equal("RSS arrêté", statuses.Last());
    }

    [Fact]
    public async Task UnreachableFeedIsReportedAndStopStillEnds()
    {
        using var site = new CodeurSiteStub();
        var errors = new ConcurrentQueue<Exception>();
        var statuses = new ConcurrentQueue<string>();
        // The stub serves nothing at "absent", so the feed request fails with
        // HttpRequestException.
        using var watcher = new RssWatcherService(site.BaseUrl + "absent");
        watcher.ErrorOccurred += errors.Enqueue;
        watcher.StatusChanged += statuses.Enqueue;

        watcher.Start();
        // Waits up to 5 s. StopAsync must still return while the watcher is in its 60-second retry
        // wait.
        for (var i = 0; i < 50 && errors.IsEmpty; i++)
            await Task.Delay(100);
        await watcher.StopAsync();

        Assert.IsType<HttpRequestException>(Assert.Single(errors));
        Assert.Contains("RSS indisponible — nouvel essai dans 60 s", statuses);
    }
}
