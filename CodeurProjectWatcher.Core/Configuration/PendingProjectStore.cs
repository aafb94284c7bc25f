/*
 * Keeps the list of pending projects as a JSON array in the application data folder. Load returns
 * an empty list when the file is missing, unreadable or invalid, and never throws. Save writes a
 * temporary file and then moves it over the target, so a failure while writing leaves the previous
 * file untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CodeurProjectWatcher.Core.Models;

namespace CodeurProjectWatcher.Core.Configuration;

public static class PendingProjectStore
{
 private static readonly string DataDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"GalsaVik","CodeurProjectWatcher");
 private static readonly string PendingProjectsPath=Path.Combine(DataDirectory,"pending-projects.json");

 public static List<CodeurProject>Load()
 {
  if(!File.Exists(PendingProjectsPath))return new List<CodeurProject>();
  try
  {
   var json=File.ReadAllText(PendingProjectsPath);
   return JsonSerializer.Deserialize<List<CodeurProject>>(json)??new List<CodeurProject>();
  }
  catch
  {
   return new List<CodeurProject>();
  }
 }

 public static void Save(IEnumerable<CodeurProject>projects)
 {
  Directory.CreateDirectory(DataDirectory);
  // Enumerates the input exactly once, before any file is written.
  var list=projects.ToList();
  var json=JsonSerializer.Serialize(list,new JsonSerializerOptions { WriteIndented=true });
  var tmp=PendingProjectsPath+".tmp";
  File.WriteAllText(tmp,json);
  // overwrite:true replaces the existing file, which is needed after the first save.
  File.Move(tmp,PendingProjectsPath,overwrite:true);
 }
}
