using CodeurProjectWatcher.Core.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;

namespace CodeurProjectWatcher.Core.Services;

/// <summary>
/// Watches the INBOX of the IONOS mailbox over IMAP and hands each notification mail to
/// CodeurMailParser. The sync point (UID validity, last processed UID) lets the next start resume
/// after the last mail it handled.
/// </summary>
public sealed class MailWatcherService
{
    /// <summary>
    /// Waits before each reconnection attempt; once they are all spent the failure is reported
    /// through ErrorOccurred.
    /// </summary>
    private static readonly TimeSpan[] ReconnectDelays =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120)
    ];

    // Servers end an IDLE after about 30 minutes, so it is renewed well before.
    private static readonly TimeSpan IdleRenewal = TimeSpan.FromMinutes(9);

    private CancellationTokenSource? _cancellation;
    private Task? _watchTask;
    private string _email = "";
    private string _password = "";
    private int _existingProjectsToLoad;

    public event Action<string>? StatusChanged;
    public event Action<CodeurProject>? ProjectReceived;
    public event Action<Exception>? ErrorOccurred;
    public event Action<uint, uint>? SyncStateChanged;

    /// <summary>
    /// Port 993 connects over SSL; another port (a local test server) uses STARTTLS when the
    /// server offers it.
    /// </summary>
    public string Host { get; set; } = "imap.ionos.fr";
    public int Port { get; set; } = 993;

    public bool IsRunning { get; private set; }
    public bool IsLoadingHistoricalProjects { get; private set; }
    public uint UidValidity { get; private set; }
    public uint LastProcessedUid { get; private set; }

    /// <summary>
    /// Connects, signs in and catches up before returning; any failure up to then is thrown to
    /// the caller. Watching then goes on in the background.
    /// </summary>
    public async Task StartAsync(
        string email,
        string password,
        int existingProjectsToLoad,
        uint inboxUidValidity,
        uint lastProcessedUid)
    {
        if (IsRunning)
        {
            return;
        }

        _email = email;
        _password = password;
        _existingProjectsToLoad = existingProjectsToLoad;
        UidValidity = inboxUidValidity;
        LastProcessedUid = lastProcessedUid;

        var cancellation = new CancellationTokenSource();
        var (client, _) = await ConnectAndSynchronizeAsync(cancellation.Token);

        // A watcher that gave up after failed reconnections leaves its token behind.
        _cancellation?.Dispose();
        _cancellation = cancellation;
        IsRunning = true;
        StatusChanged?.Invoke("Surveillance active");
        _watchTask = Task.Run(() => WatchLoopAsync(client, cancellation.Token));
    }

    public async Task StopAsync()
    {
        if (_cancellation is null)
        {
            return;
        }

        _cancellation.Cancel();

        if (_watchTask is not null)
        {
            await _watchTask;
        }

        _cancellation.Dispose();
        _cancellation = null;
        _watchTask = null;
        IsRunning = false;
        StatusChanged?.Invoke("Surveillance arrêtée");
    }

    /// <summary>
    /// Returns the connection with the number of mails handed on while catching up; a failure at any
    /// step disposes the connection and is thrown.
    /// </summary>
    private async Task<(ImapClient Client, int Received)> ConnectAndSynchronizeAsync(CancellationToken cancellationToken)
    {
        var client = new ImapClient();

        try
        {
            await client.ConnectAsync(Host, Port, SecureSocketOptions.Auto, cancellationToken);
            await client.AuthenticateAsync(_email, _password, cancellationToken);
            await client.Inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
            return (client, await SynchronizeAsync(client, cancellationToken));
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// With the same UID validity, the mails after the last processed UID are handed on; otherwise
    /// the stored UIDs mean nothing, and the last projects of the mailbox are loaded as history.
    /// Returns the number of mails handled.
    /// </summary>
    private async Task<int> SynchronizeAsync(ImapClient client, CancellationToken cancellationToken)
    {
        var inbox = client.Inbox;

        if (inbox.UidValidity == UidValidity)
        {
            var range = new UniqueIdRange(new UniqueId(LastProcessedUid + 1), UniqueId.MaxValue);
            var uids = await inbox.SearchAsync(SearchQuery.Uids(range), cancellationToken);

            // "n:*" still returns the last mail when its UID is below n, so it is filtered out.
            var newUids = uids.Where(uid => uid.Id > LastProcessedUid).ToList();

            foreach (var uid in newUids)
            {
                await ProcessMessageAsync(inbox, uid, cancellationToken);
            }

            return newUids.Count;
        }

        IsLoadingHistoricalProjects = true;

        try
        {
            return await LoadHistoryAsync(inbox, cancellationToken);
        }
        finally
        {
            IsLoadingHistoricalProjects = false;
        }
    }

    /// <summary>
    /// Reads the mailbox from its newest mail back until enough projects are found, then hands
    /// them on oldest first; every older mail counts as processed.
    /// </summary>
    private async Task<int> LoadHistoryAsync(IMailFolder inbox, CancellationToken cancellationToken)
    {
        var uids = await inbox.SearchAsync(SearchQuery.All, cancellationToken);

        StatusChanged?.Invoke($"Chargement des {_existingProjectsToLoad} dernières annonces...");

        var history = new List<(UniqueId Uid, CodeurProject Project)>();

        foreach (var uid in uids.Reverse())
        {
            if (history.Count >= _existingProjectsToLoad)
            {
                break;
            }

            var project = CodeurMailParser.Parse(await inbox.GetMessageAsync(uid, cancellationToken));

            if (project is not null)
            {
                history.Add((uid, project));
            }
        }

        history.Reverse();

        foreach (var (uid, project) in history)
        {
            ProjectReceived?.Invoke(project);
            AdvanceSyncPoint(inbox.UidValidity, uid.Id);
        }

        AdvanceSyncPoint(inbox.UidValidity, uids.Count > 0 ? uids.Max(uid => uid.Id) : 0);
        return history.Count;
    }

    private async Task ProcessMessageAsync(IMailFolder inbox, UniqueId uid, CancellationToken cancellationToken)
    {
        var project = CodeurMailParser.Parse(await inbox.GetMessageAsync(uid, cancellationToken));

        if (project is not null)
        {
            ProjectReceived?.Invoke(project);
        }

        AdvanceSyncPoint(inbox.UidValidity, uid.Id);
    }

    private void AdvanceSyncPoint(uint uidValidity, uint uid)
    {
        if (uidValidity == UidValidity && uid == LastProcessedUid)
        {
            return;
        }

        UidValidity = uidValidity;
        LastProcessedUid = uid;
        SyncStateChanged?.Invoke(UidValidity, LastProcessedUid);
    }

    private async Task WatchLoopAsync(ImapClient client, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await WaitForNewMailAsync(client, cancellationToken);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    await SynchronizeAsync(client, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception)
                {
                    client.Dispose();

                    var reconnected = await ReconnectAsync(cancellationToken);

                    if (reconnected is null)
                    {
                        return;
                    }

                    client = reconnected;
                }
            }
        }
        finally
        {
            await DisconnectAsync(client);
        }
    }

    /// <summary>
    /// Returns when the inbox count changes, when the IDLE is due for renewal or on stop; the IDLE
    /// is always ended with DONE, so the connection stays usable.
    /// </summary>
    private static async Task WaitForNewMailAsync(ImapClient client, CancellationToken cancellationToken)
    {
        using var done = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        done.CancelAfter(IdleRenewal);

        void OnCountChanged(object? sender, EventArgs e) => done.Cancel();

        client.Inbox.CountChanged += OnCountChanged;

        try
        {
            await client.IdleAsync(done.Token);
        }
        finally
        {
            client.Inbox.CountChanged -= OnCountChanged;
        }
    }

    /// <summary>
    /// Returns the new connection once it has handed on the mails received meanwhile, or null when
    /// stopped or when every attempt failed, the last failure then going to ErrorOccurred.
    /// </summary>
    private async Task<ImapClient?> ReconnectAsync(CancellationToken cancellationToken)
    {
        Exception? lastError = null;

        for (var attempt = 0; attempt < ReconnectDelays.Length; attempt++)
        {
            StatusChanged?.Invoke($"Connexion perdue — reconnexion dans {(int)ReconnectDelays[attempt].TotalSeconds} s...");

            try
            {
                await Task.Delay(ReconnectDelays[attempt], cancellationToken);

                var (client, received) = await ConnectAndSynchronizeAsync(cancellationToken);

                if (received > 0)
                {
                    StatusChanged?.Invoke($"{received} messages reçus pendant la coupure");
                }

                StatusChanged?.Invoke("Surveillance rétablie");
                return client;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception exception)
            {
                lastError = exception;
            }
        }

        IsRunning = false;
        ErrorOccurred?.Invoke(lastError!);
        return null;
    }

    private static async Task DisconnectAsync(ImapClient client)
    {
        try
        {
            if (client.IsConnected)
            {
                await client.DisconnectAsync(true);
            }
        }
        catch (Exception)
        {
            // The connection is being dropped anyway.
        }
        finally
        {
            client.Dispose();
        }
    }
}
