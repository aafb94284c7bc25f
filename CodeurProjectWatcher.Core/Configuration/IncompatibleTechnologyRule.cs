using System.Collections.Generic;

namespace CodeurProjectWatcher.Core.Configuration;

public sealed class IncompatibleTechnologyRule
{
 public string Name { get; set; } = "";
 public int Penalty { get; set; }
 /// <summary>
 /// When set, a listing naming this technology is rejected instead of only being penalised.
 /// </summary>
 public bool BlockingWhenRequired { get; set; }
 public List<string> Keywords { get; set; } = new();
}
