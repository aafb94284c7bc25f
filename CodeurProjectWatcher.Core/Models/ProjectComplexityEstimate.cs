/*
 * Result of a workload estimate: a score, a level label, day counts, an uncertainty flag and the
 * reasons behind it.
 */
using System.Collections.Generic;

namespace CodeurProjectWatcher.Core.Models;

public sealed class ProjectComplexityEstimate
{
 public int WorkloadScore{get;set;}
 public string Level{get;set;}="";
 public int EstimatedDays{get;set;}
 public int FirstResultDays{get;set;}
 public bool HasHighUncertainty{get;set;}
 public List<string>Reasons{get;set;}=new();
}
