/*
 * A named bonus tied to a list of required skills. Bonus starts at zero and the list starts empty.
 */
using System.Collections.Generic;

namespace CodeurProjectWatcher.Core.Configuration;

public sealed class SkillSynergyRule
{
 public string Name { get; set; } = "";
 public List<string> RequiredSkills { get; set; } = new();
 public int Bonus { get; set; }
}
