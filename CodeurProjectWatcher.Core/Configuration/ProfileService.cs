/*
 * Loads and saves the watcher profile as indented JSON in the application data folder. A missing
 * file gives a new in-memory profile that is not written to disk. Read and JSON errors are not
 * caught here, so they reach the caller.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;

namespace CodeurProjectWatcher.Core.Configuration;

public static class ProfileService
{
 private static readonly string ProfileDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"GalsaVik","CodeurProjectWatcher");
 private static readonly string ProfilePath=Path.Combine(ProfileDirectory,"codeur-profile.json");

 public static async Task<CodeurWatcherProfile> LoadAsync()
 {
  if(!File.Exists(ProfilePath))
   return new CodeurWatcherProfile();

  string json=await File.ReadAllTextAsync(ProfilePath);
  // A file that contains only the JSON literal null also gives a fresh default profile.
  return JsonSerializer.Deserialize<CodeurWatcherProfile>(json)??new CodeurWatcherProfile();
 }

 public static async Task SaveAsync(CodeurWatcherProfile profile)
 {
  Directory.CreateDirectory(ProfileDirectory);
  string json=JsonSerializer.Serialize(profile,new JsonSerializerOptions { WriteIndented=true });
  await File.WriteAllTextAsync(ProfilePath,json);
 }
}
