/*
 * Holds the title, budget, optional publication date and description read from a pasted listing.
 */
using System;

namespace CodeurProjectWatcher.Core.Models;

public sealed class ManualProjectImportResult
{
 public string Title{get;set;}="";
 public string Budget{get;set;}="";
 public DateTime? PublishedAt{get;set;}
 public string Description{get;set;}="";
}
