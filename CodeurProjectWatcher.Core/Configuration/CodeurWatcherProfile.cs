/*
 * Stored watcher settings: account email, credential target, how many existing projects to load,
 * auto-start, and two unsigned inbox UID values that default to zero.
 */
namespace CodeurProjectWatcher.Core.Configuration;

public sealed class CodeurWatcherProfile
{
 public string Email{get;set;}="";
 public string CredentialTarget{get;set;}="CodeurProjectWatcher.IONOS";
 public int ExistingProjectsToLoad{get;set;}=10;
 public bool AutoStartMonitoring{get;set;}=true;
 public uint InboxUidValidity{get;set;}
 public uint LastProcessedUid{get;set;}
}
