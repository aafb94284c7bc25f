using System;

namespace CodeurProjectWatcher.Core.Services;

/// <summary>
/// What a public project page shows; fields the page lacks stay empty or null.
/// </summary>
public sealed class CodeurProjectPageInfo
{
 public string Title{get;set;}="";
 public string Budget{get;set;}="";
 public string Description{get;set;}="";
 public DateTime? PublishedAt{get;set;}
}
