/*
 * Holds the outcome of scoring one listing: whether it goes on or is refused and why, lists of
 * remarks, four integer scores, flags telling whether the commercial analysis and global score
 * were computed, a priority and recommendation, an optional budget range and a complexity index.
 */
using System.Collections.Generic;

namespace CodeurProjectWatcher.Core.Models;

/// <summary>
/// ShouldAnalyze starts true: the scoring only clears it on its refusing paths.
/// </summary>
public sealed class ProjectAnalysis
{
 public bool ShouldAnalyze{get;set;}=true;
 public bool IsRejected{get;set;}
 public string FilterReason{get;set;}="";
 /// <summary>
 /// The AI reply prompt lists Strengths as the profile's assets and Weaknesses followed by Warnings
 /// as reserves to address.
 /// </summary>
 public List<string>Strengths{get;set;}=new();
 public List<string>Weaknesses{get;set;}=new();
 public List<string>Warnings{get;set;}=new();
 public List<string>BlockingPoints{get;set;}=new();
 public int TechnicalScore{get;set;}
 public int CommercialScore{get;set;}
 public int RemoteScore{get;set;}
 public int GlobalScore{get;set;}
 public bool CommercialAnalysisPerformed{get;set;}
 public bool GlobalScoreCalculated{get;set;}
 public string Priority{get;set;}="";
 public string Recommendation{get;set;}="";
 public int? MinimumBudget{get;set;}
 public int? MaximumBudget{get;set;}
 public int ComplexityIndex{get;set;}
}
