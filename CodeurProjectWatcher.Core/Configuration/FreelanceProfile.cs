/*
 * Root settings object for the freelancer profile. It groups identity and tracking fields, a
 * minimum technical score, and nested scoring, remote, skill, synergy, incompatible-technology and
 * AI policies. Every list and nested policy is created on construction, so a new profile has no
 * null members.
 */
using System.Collections.Generic;

namespace CodeurProjectWatcher.Core.Configuration;

public sealed class FreelanceProfile
{
 public string Name { get; set; } = "Développeur C#/.NET";
 public string Website { get; set; } = "https://www.galsavik.fr/";
 public string PortfolioUrl { get; set; } = "https://www.galsavik.fr/portfolio/";
 public string TrackingSource { get; set; } = "codeur";
 public int MinimumTechnicalScore { get; set; } = 45;
 public ScoringPolicy ScoringPolicy { get; set; } = new();
 public RemotePolicy RemotePolicy { get; set; } = new();
 public List<SkillRule> Skills { get; set; } = new();
 public List<SkillSynergyRule> SkillSynergies { get; set; } = new();
 public List<IncompatibleTechnologyRule> IncompatibleTechnologies { get; set; } = new();
 public AiPolicy AiPolicy { get; set; } = new();
}
