using System.Collections.Generic;

namespace CodeurProjectWatcher.Core.Configuration;

public sealed class SkillRule
{
 public string Name { get; set; } = "";
 /// <summary>
 /// Added once to the technical score when any keyword appears in the listing.
 /// </summary>
 public int Weight { get; set; }
 public List<string> Keywords { get; set; } = new();
}
