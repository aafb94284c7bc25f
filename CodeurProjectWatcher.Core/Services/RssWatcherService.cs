/*
 * Polls an RSS feed every 60 seconds in a background loop. For each new item it downloads the
 * item's page and raises ProjectReceived with a CodeurProject built from that page, using feed
 * fields wherever the page value is blank. Start launches the loop and StopAsync cancels it and
 * waits for it to end; both use the shared token-source and task fields. A case-insensitive set of
 * item keys prevents repeats, and a key is added only after its page was fetched, so a failed item
 * is retried on the next poll. On the first poll, items published more than 15 minutes ago are
 * marked as known without being raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CodeurProjectWatcher.Core.Models;

namespace CodeurProjectWatcher.Core.Services;

public sealed class RssWatcherService:IDisposable
{
 /// <summary>
 /// Default feed address. The constructor's rssUrl argument replaces it.
 /// </summary>
 private const string RssUrl="https://www.codeur.com/projects?c=developpement&format=rss";
 private static readonly TimeSpan PollInterval=TimeSpan.FromSeconds(60);
 private static readonly TimeSpan StartupLookback=TimeSpan.FromMinutes(15);
 /// <summary>
 /// One client serves both feed and page requests, with a 30-second timeout, and is disposed in
 /// Dispose.
 /// </summary>
 private readonly HttpClient _httpClient;
 private readonly string _rssUrl;
 private readonly HashSet<string>_knownItems=new(StringComparer.OrdinalIgnoreCase);
 private CancellationTokenSource?_cancellationTokenSource;
 private Task?_watchTask;
 public event Action<CodeurProject>? ProjectReceived;
 public event Action<string>? StatusChanged;
 public event Action<Exception>? ErrorOccurred;
 /// <summary>
 /// Set to local time after each feed that downloads and parses, even when it is empty. A failed
 /// poll leaves the previous value.
 /// </summary>
 public DateTime?LastSuccessfulCheckAt{get;private set;}
 public RssWatcherService(string rssUrl=RssUrl)
 {
  _rssUrl=rssUrl;
  _httpClient=new HttpClient { Timeout=TimeSpan.FromSeconds(30)};
  _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CodeurProjectWatcher/1.0");
 }
 public void Start()
 {
  // Calling Start again while a loop exists does nothing. Once StopAsync clears _watchTask, the
  // watcher can be started again.
  if(_watchTask is not null)return;
  _cancellationTokenSource=new CancellationTokenSource();
  StatusChanged?.Invoke("Démarrage de la surveillance RSS...");_watchTask=WatchLoopAsync(_cancellationTokenSource.Token);
 }
 public async Task StopAsync()
 {
  if(_cancellationTokenSource is null)return;
  StatusChanged?.Invoke("Arrêt de la surveillance RSS...");
  _cancellationTokenSource.Cancel();
  // Cancellation coming out of the loop is swallowed so that stopping stays quiet.
  if(_watchTask is not null)try{await _watchTask;}catch(OperationCanceledException){}
  // The token source is disposed only after the loop has finished, so the loop never reads a
  // disposed token.
  _cancellationTokenSource.Dispose();
  _cancellationTokenSource=null;
  _watchTask=null;
  StatusChanged?.Invoke("RSS arrêté");
 }
 private async Task WatchLoopAsync(CancellationToken cancellationToken)
 {
  // This flag is local, so every new loop applies the startup lookback again, while _knownItems
  // keeps its keys across restarts.
  bool initialized=false;
  while(!cancellationToken.IsCancellationRequested)
  {
   try
   {
    string xml=await _httpClient.GetStringAsync(_rssUrl,cancellationToken);
    List<CodeurRssItem>items=CodeurRssParser.Parse(xml);
    LastSuccessfulCheckAt=DateTime.Now;
    // When sorting descending, null dates come last, so the status line shows a dated item
    // whenever the feed has one.
    CodeurRssItem?latest=items.OrderByDescending(item=>item.PublishedAt).FirstOrDefault();
    if(latest is not null)StatusChanged?.Invoke($"RSS actif — {DateTime.Now:HH:mm:ss} — dernier GUID {latest.ExternalId}");

    if(!initialized)
    {
     // Example: at 10:00 the boundary is 09:45. An item from 09:30 is marked known silently, while
     // items from 09:50 or with no date are processed.
     var startupBoundary=DateTime.Now.Subtract(StartupLookback);
     // Oldest items go first, so projects are raised in publication order. Undated items sort to
     // the front through MinValue.
     foreach(CodeurRssItem item in items.OrderBy(item=>item.PublishedAt??DateTime.MinValue))
     {
      string key=GetItemKey(item);
      // An item with no usable key is never stored, so it is skipped again on every poll.
      if(string.IsNullOrWhiteSpace(key) || _knownItems.Contains(key))continue;
      if(item.PublishedAt is not null&&item.PublishedAt<startupBoundary)
      {
       _knownItems.Add(key);
       continue;
      }

      bool transmitted=await ProcessItemAsync(item,cancellationToken);
      // An item that fails stays unknown, and the later branch retries it with no age check, even
      // if it was old.
      if(transmitted) _knownItems.Add(key);
     }

     // Set only after the whole first pass ends. An exception before this point leaves it false,
     // so the next poll applies the lookback again.
     initialized=true;
    }
    else
    {
     foreach(CodeurRssItem item in items.OrderBy(item=>item.PublishedAt??DateTime.MinValue))
     {
      // Checks for stop between items, so a large batch does not delay shutdown.
      cancellationToken.ThrowIfCancellationRequested();
      string key=GetItemKey(item);
      if(string.IsNullOrWhiteSpace(key) || _knownItems.Contains(key)) continue;
      bool transmitted=await ProcessItemAsync(item,cancellationToken);
      StatusChanged?.Invoke("RSS — nouveau GUID détecté : "+item.ExternalId);
      if(transmitted) { _knownItems.Add(key); StatusChanged?.Invoke("RSS — projet "+item.ExternalId+" transmis à l'application"); }
      else { StatusChanged?.Invoke("RSS — échec du traitement du projet "+item.ExternalId); }
     }
    }
   }
   catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested)
   {
    // Only a stop request ends the loop here. An HttpClient timeout also throws
    // OperationCanceledException, but the token is not cancelled, so it goes to the general
    // handler and the loop retries.
    break;
   }
   catch(Exception exception)
   {
    // Network and parse failures are reported and the loop still goes on to its delay.
    ErrorOccurred?.Invoke(exception);
    StatusChanged?.Invoke($"RSS indisponible — nouvel essai dans {(int)PollInterval.TotalSeconds} s");
   }

   try
   {
    // The wait runs after every pass, whether it succeeded or failed. A stop request during the
    // wait ends the loop.
    await Task.Delay(PollInterval,cancellationToken);
   }
   catch(OperationCanceledException)
   {
    break;
   }
  }
 }

 private async Task<bool> ProcessItemAsync(CodeurRssItem item,CancellationToken cancellationToken)
 {
    // An item with no URL counts as a failure and is never marked known.
    if(string.IsNullOrWhiteSpace(item.Url)){ return false; }

    try
    {
     string html=await _httpClient.GetStringAsync(item.Url,cancellationToken);
     // Page values win; each blank page field falls back to the matching field from the feed.
     CodeurProjectPageInfo pageInfo=CodeurProjectPageParser.Parse(html);
     var project=new CodeurProject
      { Title=!string.IsNullOrWhiteSpace(pageInfo.Title)?pageInfo.Title:item.Title,Url=item.Url,Owner="RSS Codeur",OwnerCountry="",
        Budget=!string.IsNullOrWhiteSpace(pageInfo.Budget)?pageInfo.Budget:item.Budget,
        Description=!string.IsNullOrWhiteSpace(pageInfo.Description)?pageInfo.Description:item.Summary,
        ReceivedAt=DateTime.Now,PublishedAt=item.PublishedAt,ForceAnalysis=false };
     // Handlers run on the loop's thread. An exception thrown by a handler is caught below, so the
     // item counts as failed and is raised again on the next poll.
     ProjectReceived?.Invoke(project);
     return true;
    }
    catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested)
    {
     // A stop request is rethrown so that the loop's own handler ends watching.
     throw;
    }
    catch(Exception exception)
    {
     ErrorOccurred?.Invoke(exception);
     StatusChanged?.Invoke("RSS actif — erreur lors de la récupération d'une annonce");
    }
   return false;
 }

 private static string GetItemKey(CodeurRssItem item)
 {
  // The key is the trimmed ExternalId, or the trimmed Url when there is no ExternalId.
  if(!string.IsNullOrWhiteSpace(item.ExternalId))return item.ExternalId.Trim();
  return item.Url.Trim();
 }

 public void Dispose()
 {
  // Cancels the token and frees resources without waiting for the loop; StopAsync is the way to
  // stop and wait.
  _cancellationTokenSource?.Cancel();_cancellationTokenSource?.Dispose();_httpClient.Dispose();
 }
}
