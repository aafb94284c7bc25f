/*
 * A project as it is passed through the application. Text fields default to empty strings, the
 * publication time is optional, and an authenticated-info object is created on construction.
 */
using System;

namespace CodeurProjectWatcher.Core.Models;

public sealed class CodeurProject
{
 public string Title{get;set;}="";
 public string Url{get;set;}="";
 public string Owner{get;set;}="";
 public string OwnerCountry{get;set;}="";
 public string Budget{get;set;}="";
 public string Description{get;set;}="";
 public DateTime ReceivedAt{get;set;}
 public bool ForceAnalysis{get;set;}
 public DateTime? PublishedAt {get;set;}
 public CodeurAuthenticatedProjectInfo AuthenticatedInfo{get;set;}=new();
}
