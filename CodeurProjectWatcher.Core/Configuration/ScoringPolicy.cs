/*
 * Weights and thresholds for project scoring. The three default weights add up to 1.0 (0.55 + 0.25
 * + 0.20), and the priority thresholds default to 80, 65 and 50.
 */
namespace CodeurProjectWatcher.Core.Configuration;

public sealed class ScoringPolicy
{
 public double TechnicalWeight { get; set; } = 0.55;
 public double CommercialWeight { get; set; } = 0.25;
 public double RemoteWeight { get; set; } = 0.20;
 public int VeryHighPriorityScore { get; set; } = 80;
 public int HighPriorityScore { get; set; } = 65;
 public int ReviewScore { get; set; } = 50;
 public int StrongTechnicalScore { get; set; } = 70;
 public int WeakCommercialScore { get; set; } = 30;
}
