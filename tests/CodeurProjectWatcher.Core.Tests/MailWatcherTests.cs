/*
 * Exercises MailWatcherService against a real IMAP server whose host, port and password come from
 * environment variables. Each test instance uses a user name made from a fresh GUID, so tests do
 * not share mail. The watcher's three events feed concurrent queues. Tests read those queues after
 * StartAsync returns, or poll them with WaitUntilAsync, because live mails arrive on the watcher's
 * own thread. The cases cover loading recent projects as history, resuming after a stored UID
 * validity and UID, a refused login, and reconnecting after the server drops the session.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using CodeurProjectWatcher.Core.Models;
using CodeurProjectWatcher.Core.Services;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using static CodeurProjectWatcher.Core.Tests.ParserTests;

namespace CodeurProjectWatcher.Core.Tests;

/// <summary>
/// Runs against the Dovecot server that stubs/dovecot.sh starts; each test has a mailbox of its own.
/// </summary>
public sealed class MailWatcherTests : IAsyncDisposable
{
    /// <summary>
    /// These are static initializers, so a missing variable makes the type initializer throw and
    /// every test in the class fails with this message.
    /// </summary>
    private static readonly string Host = Environment.GetEnvironmentVariable("IMAP_TEST_HOST")
        ?? throw new InvalidOperationException("Start the IMAP stand-in first: . stubs/dovecot.sh");
    private static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("IMAP_TEST_PORT")!);
    private static readonly string Password = Environment.GetEnvironmentVariable("IMAP_TEST_PASSWORD")!;

    /// <summary>
    /// Eight hex characters of a new GUID give each test its own user name, and with it its own
    /// mailbox.
    /// </summary>
    private readonly string _user = "freelance-" + Guid.NewGuid().ToString("N")[..8];
    private readonly MailWatcherService _watcher = new() { Host = Host, Port = Port };
    private readonly ConcurrentQueue<(CodeurProject Project, bool Historical)> _received = new();
    private readonly ConcurrentQueue<(uint Validity, uint Uid)> _syncStates = new();
    private readonly ConcurrentQueue<string> _statuses = new();

    public MailWatcherTests()
    {
        // IsLoadingHistoricalProjects is read at the moment the event fires, which tags each
        // project as history or live.
        _watcher.ProjectReceived += project => _received.Enqueue((project, _watcher.IsLoadingHistoricalProjects));
        _watcher.SyncStateChanged += (validity, uid) => _syncStates.Enqueue((validity, uid));
        _watcher.StatusChanged += _statuses.Enqueue;
    }

    /// <summary>
    /// StopAsync runs after every test, so a watcher left running does not keep its IMAP session
    /// open.
    /// </summary>
    public async ValueTask DisposeAsync() => await _watcher.StopAsync();

    /// <summary>Puts mails into the test mailbox and returns its UID validity.</summary>
    private async Task<uint> AppendAsync(params MimeMessage[] messages)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(Host, Port, SecureSocketOptions.None);
        await client.AuthenticateAsync(_user, Password);
        await client.Inbox.OpenAsync(FolderAccess.ReadWrite);
        foreach (var message in messages)
            await client.Inbox.AppendAsync(message);
        // UidValidity is read while the folder is still open; tests compare it with the validity
        // the watcher reports.
        var validity = client.Inbox.UidValidity;
        await client.DisconnectAsync(true);
        return validity;
    }

    private static MimeMessage Mail(int id) => NotificationMail($"Projet {id}", $"https://www.codeur.com/projects/{id}");

    private static MimeMessage OtherMail()
    {
        var message = new MimeMessage { Subject = "Facture" };
        message.Body = new TextPart("plain") { Text = "Votre facture." };
        return message;
    }

    /// <summary>
    /// Polls every 50 ms for up to the given number of seconds, then asserts once more, so a
    /// timeout fails the test instead of returning silently.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition, int seconds = 15)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(seconds))
            await Task.Delay(50);
        Assert.True(condition(), "timed out");
    }

    [Fact]
    public async Task FirstStartLoadsTheLastProjectsAsHistoryThenHandsOnLiveMails()
    {
        var validity = await AppendAsync(Mail(1), Mail(2), Mail(3), OtherMail());

        // History count 2 with no stored position (validity and UID both 0).
        await _watcher.StartAsync(_user, Password, 2, 0, 0);

        Assert.True(_watcher.IsRunning);
        Assert.False(_watcher.IsLoadingHistoricalProjects);
        // The four appended mails get UIDs 1 to 4. A history count of 2 keeps the last two
        // projects, and the non-project mail at UID 4 is skipped yet still advances the sync state
        // to 4.
        Assert.Equal(["Projet 2", "Projet 3"], _received.Select(r => r.Project.Title));
        Assert.All(_received, r => Assert.True(r.Historical));
        Assert.Equal([(validity, 2u), (validity, 3u), (validity, 4u)], _syncStates);
        Assert.Equal((validity, 4u), (_watcher.UidValidity, _watcher.LastProcessedUid));
        Assert.Equal("Surveillance active", _statuses.Last());

        await AppendAsync(Mail(5));
        await WaitUntilAsync(() => _received.Count == 3);

        var live = _received.Last();
        Assert.Equal("https://www.codeur.com/projects/5", live.Project.Url);
        Assert.False(live.Historical);
        // The UID is waited for on its own rather than assumed from the received count.
        await WaitUntilAsync(() => _watcher.LastProcessedUid == 5);
        Assert.Equal((validity, 5u), _syncStates.Last());

        await _watcher.StopAsync();
        Assert.False(_watcher.IsRunning);

        // Stopped: a new mail is no longer handed on.
        await AppendAsync(Mail(6));
        // A fixed pause, because when nothing should arrive there is no event to wait for.
        await Task.Delay(500);
        Assert.Equal(3, _received.Count);
    }

    [Fact]
    public async Task RestartResumesAfterTheStoredUid()
    {
        var validity = await AppendAsync(Mail(1), Mail(2), OtherMail(), Mail(4));

        // Stored UID 2 skips UIDs 1 and 2. UID 3 is the non-project mail, and UID 4 is handed on
        // as live despite a history count of 10.
        await _watcher.StartAsync(_user, Password, 10, validity, 2);

        Assert.Equal(["Projet 4"], _received.Select(r => r.Project.Title));
        Assert.False(_received.Single().Historical);
        Assert.Equal([(validity, 3u), (validity, 4u)], _syncStates);
    }

    [Fact]
    public async Task WrongPasswordThrowsAndLeavesTheWatcherStopped()
    {
        await AppendAsync(Mail(1));

        // Authentication fails inside StartAsync, so the exception reaches the caller and
        // IsRunning stays false.
        await Assert.ThrowsAsync<AuthenticationException>(() => _watcher.StartAsync(_user, "mauvais", 10, 0, 0));

        Assert.False(_watcher.IsRunning);
        Assert.Empty(_received);
    }

    [Fact]
    public async Task LostConnectionIsReopenedAndTheMailsReceivedMeanwhileHandedOn()
    {
        var validity = await AppendAsync(Mail(1));
        // History count 0 and stored UID 1 leave nothing to load; the 300 ms pause comes before
        // the session is dropped.
        await _watcher.StartAsync(_user, Password, 0, validity, 1);
        await Task.Delay(300);

        // doveadm drops the watcher's connection, as a network cut would.
        var kick = Process.Start("doveadm", ["-c", Environment.GetEnvironmentVariable("IMAP_TEST_DOVECOT_CONF")!, "kick", _user]);
        await kick.WaitForExitAsync();
        await WaitUntilAsync(() => _statuses.Any(s => s.StartsWith("Connexion perdue — reconnexion")));
        // These mails are appended only after the status shows the loss, so they arrive during the
        // outage and must be picked up when the watcher resumes.
        await AppendAsync(Mail(2), Mail(3));

        await WaitUntilAsync(() => _statuses.LastOrDefault() == "Surveillance rétablie");

        Assert.Contains("2 messages reçus pendant la coupure", _statuses);
        Assert.Equal(["Projet 2", "Projet 3"], _received.Select(r => r.Project.Title));
        Assert.Equal(3u, _watcher.LastProcessedUid);
        Assert.True(_watcher.IsRunning);
    }
}
