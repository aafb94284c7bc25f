using System;

namespace CodeurProjectWatcher.Core.Services;

/// <summary>
/// One item of the site's RSS feed; PublishedAt is local time and null when the feed gives no
/// readable date.
/// </summary>
public sealed class CodeurRssItem
{
 public string Title{get;set;}="";
 public string Url{get;set;}="";
 public string ExternalId{get;set;}="";
 public string Budget{get;set;}="";
 public string Summary{get;set;}="";
 public DateTime? PublishedAt{get;set;}
}
