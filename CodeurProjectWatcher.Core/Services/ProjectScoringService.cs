/*
 * Turns a project's title, description and budget, plus a freelance profile, into a
 * ProjectAnalysis of scores, strengths, weaknesses, warnings, blocking points and a priority.
 * Analyze normalizes the text once, then runs the technical and remote analyses, which both write
 * into the same analysis object. Any blocking point rejects the project. Otherwise the technical
 * threshold may end the run, and only after that comes commercial scoring, then the weighted
 * global score. DetermineRecommendation runs on every exit path and reads whichever scores were
 * filled. Lists are only appended to through AddUnique, so repeated findings appear once.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CodeurProjectWatcher.Core.Configuration;
using CodeurProjectWatcher.Core.Models;

namespace CodeurProjectWatcher.Core.Services;

/// <summary>
/// Provides the deterministic, reproducible project assessment.
/// </summary>
public static class ProjectScoringService
{
    /// <summary>
    /// Order matters: blockers are found first, then the technical threshold can stop the run
    /// before commercial and global scoring, whose flags stay false.
    /// </summary>
    public static ProjectAnalysis Analyze(
        CodeurProject project,
        FreelanceProfile profile,
        bool ignoreTechnicalThreshold = false)
    {
        var analysis = new ProjectAnalysis();
        // Text is lowercased and accent-free; all keyword lists rely on this.
        var text = NormalizeText(project.Title + "\n" + project.Description);

        // This must run first, on the empty analysis, because its 45 floor reads Weaknesses and
        // BlockingPoints, and at that point they can only hold incompatible-technology entries.
        AnalyzeTechnicalFit(text, analysis, profile);
        AnalyzeRemoteCompatibility(text, analysis, profile);

        // A blocking point can come from an incompatible technology flagged BlockingWhenRequired
        // or from the remote policy; either one rejects the project whatever the scores are.
        analysis.IsRejected = analysis.BlockingPoints.Count > 0;

        if (analysis.IsRejected)
        {
            analysis.ShouldAnalyze = false;
            analysis.FilterReason = "Critère éliminatoire détecté.";
            // Here this only sets REJET and IGNORER, because its rejection check returns before
            // the threshold argument is used; commercial and global scores keep their default
            // values.
            DetermineRecommendation(analysis, profile);
            return analysis;
        }

        // ignoreTechnicalThreshold lets a low technical score still get a full assessment; it
        // never overrides blocking points.
        if (!ignoreTechnicalThreshold && analysis.TechnicalScore < profile.MinimumTechnicalScore)
        {
            analysis.ShouldAnalyze = false;
            analysis.FilterReason =
                $"Adéquation technique insuffisante : {analysis.TechnicalScore}/100 " +
                $"pour un seuil de {profile.MinimumTechnicalScore}/100.";
            // The filter reason is also stored as a weakness, so callers that only read the lists
            // still see why the run stopped.
            AddUnique(analysis.Weaknesses, analysis.FilterReason);
            DetermineRecommendation(analysis, profile, ignoreTechnicalThreshold);
            return analysis;
        }

        // Commercial scoring is reached only when there is no blocking point and either the
        // threshold is met or ignoreTechnicalThreshold is true.
        AnalyzeCommercialFit(project, text, analysis);
        analysis.CommercialAnalysisPerformed = true;

        // This needs CommercialScore, so it must follow AnalyzeCommercialFit.
        CalculateGlobalScore(analysis, profile);
        analysis.GlobalScoreCalculated = true;

        DetermineRecommendation(analysis, profile, ignoreTechnicalThreshold);
        return analysis;
    }

    private static void AnalyzeTechnicalFit(
        string text,
        ProjectAnalysis analysis,
        FreelanceProfile profile)
    {
        // Starts at 5 so a project matching nothing is not scored zero; the final value is clamped
        // to 0..100.
        var score = 5;
        // Matched skill names are kept here so the synergy pass can look them up
        // case-insensitively.
        var matchedSkills = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var skill in profile.Skills)
        {
            if (ContainsAny(text, skill.Keywords.ToArray()))
            {
                // Each skill adds its weight once, however many of its keywords appear in the
                // text.
                score += skill.Weight;
                matchedSkills.Add(skill.Name);
                AddUnique(analysis.Strengths, skill.Name);
            }
        }

        foreach (var synergy in profile.SkillSynergies)
        {
            // A synergy applies only when every required skill name matched above, compared
            // case-insensitively.
            if (synergy.RequiredSkills.All(
                    requiredSkill => matchedSkills.Contains(requiredSkill)))
            {
                // An empty RequiredSkills list satisfies All, so such a synergy always adds its
                // bonus.
                score += synergy.Bonus;
                AddUnique(analysis.Strengths, synergy.Name);
            }
        }

        foreach (var technology in profile.IncompatibleTechnologies)
        {
            if (ContainsAny(text, technology.Keywords.ToArray()))
            {
                // The penalty applies even when the technology also blocks, and it can push the
                // score below zero before the clamp.
                score -= technology.Penalty;
                AddUnique(
                    analysis.Weaknesses,
                    technology.Name +
                    " demandé : cette technologie n'est pas au cœur du profil.");

                if (technology.BlockingWhenRequired)
                {
                    AddUnique(
                        analysis.BlockingPoints,
                        technology.Name + " explicitement demandé.");
                }
            }
        }

        // These phrases name software or system creation without naming a stack.
        var hasSoftwareDevelopmentSignal = ContainsAny(
            text,
            "creation d'un logiciel",
            "creation de logiciel",
            "creer un logiciel",
            "developper un logiciel",
            "developpement d'un logiciel",
            "developpement de logiciel",
            "creation d'un systeme",
            "creation de systeme",
            "creer un systeme",
            "developper un systeme",
            "developpement d'un systeme",
            "developpement de systeme",
            "notre propre systeme",
            "propre systeme",
            "systemes ou logiciels",
            "solution logicielle",
            "logiciel sur mesure");

        // Generic software briefs with no stack named get a floor of 45, but only if no
        // incompatible technology was detected.
        if (hasSoftwareDevelopmentSignal
            && analysis.BlockingPoints.Count == 0
            && analysis.Weaknesses.Count == 0)
        {
            // Math.Max keeps a higher skill-based score, e.g. 20 becomes 45 while 60 stays 60.
            score = Math.Max(score, 45);

            AddUnique(
                analysis.Strengths,
                "Projet de développement logiciel compatible avec le profil général.");

            AddUnique(
                analysis.Warnings,
                "Stack technique non précisée : adéquation à confirmer après échange avec le client.");
        }

        // Example: 5 + 40 + 30 + a synergy of 35 gives 110, stored as 100; heavy penalties stored
        // as 0.
        analysis.TechnicalScore = Math.Clamp(score, 0, 100);
    }

    private static void AnalyzeRemoteCompatibility(
        string text,
        ProjectAnalysis analysis,
        FreelanceProfile profile)
    {
        // The branches below are checked from the strongest constraint down to no mention at all,
        // and each one returns after setting RemoteScore.
        var policy = profile.RemotePolicy;

        // Keywords are normalized to lowercase, so "CDI" and "CDD" match as substrings of any word
        // containing those letters.
        if (ContainsAny(
            text,
            "CDI",
            "CDD",
            "contrat de travail",
            "presence sur site obligatoire",
            "sur site obligatoire",
            "presentiel obligatoire",
            "100% presentiel",
            "100 % presentiel",
            "aucun teletravail",
            "pas de teletravail"))
        {
            // Contract or on-site wording is checked before hybrid patterns, so it always wins and
            // stops the analysis.
            if (policy.RequireFullyRemote || policy.RejectMandatoryOnSite)
            {
                analysis.RemoteScore = 0;
                AddUnique(
                    analysis.BlockingPoints,
                    "Présence sur site obligatoire incompatible avec le profil 100 % à distance.");
                return;
            }

            // A profile that neither requires full remote nor rejects mandatory on-site gets 25
            // and a warning instead of a block.
            analysis.RemoteScore = 25;
            AddUnique(analysis.Warnings, "Présence sur site obligatoire.");
            return;
        }

        // Captures the day count, e.g. "teletravail : 2 jours par semaine" gives "2"; the
        // separator is required here but optional in the presence pattern.
        var limitedRemoteMatch = Regex.Match(
            text,
            @"(?:teletravail|remote)\s*:?\s*(\d+)\s*jours?\s*(?:/|par)\s*semaine",
            RegexOptions.IgnoreCase);

        // Because the separator is optional, "presentiel 3 jours semaine" matches and captures
        // "3".
        var presenceMatch = Regex.Match(
            text,
            @"(?:sur site|presentiel|presence sur site)\s*:?\s*(\d+)\s*jours?\s*(?:/|par)?\s*semaine",
            RegexOptions.IgnoreCase);

        // Hybrid wording without any day count still counts as partial presence.
        var isHybrid = ContainsAny(
            text,
            "hybride",
            "hybrid",
            "teletravail partiel",
            "remote partiel");

        if (limitedRemoteMatch.Success || presenceMatch.Success || isHybrid)
        {
            if (policy.RequireFullyRemote)
            {
                analysis.RemoteScore = 0;

                // The reason uses the most specific evidence found: the remote day count first,
                // then the on-site day count, then generic hybrid wording.
                var reason = limitedRemoteMatch.Success
                    ? $"Télétravail limité à {limitedRemoteMatch.Groups[1].Value} jour(s) par semaine."
                    : presenceMatch.Success
                        ? $"Présence sur site de {presenceMatch.Groups[1].Value} jour(s) par semaine."
                        : "Mission annoncée en mode hybride.";

                AddUnique(
                    analysis.BlockingPoints,
                    reason + " Le profil exige une mission réalisable à 100 % à distance.");
                return;
            }

            // Only RequireFullyRemote blocks hybrid work; RejectMandatoryOnSite alone leaves it at
            // 60 with a warning.
            analysis.RemoteScore = 60;
            AddUnique(analysis.Warnings, "Mission partiellement réalisée en présentiel.");
            return;
        }

        // Explicit full-remote wording scores 100; a bare mention of remote scores 95 because
        // constraints may be unstated.
        if (ContainsAny(
            text,
            "100% teletravail",
            "100 % teletravail",
            "100% remote",
            "100 % remote",
            "full remote",
            "entierement a distance"))
        {
            analysis.RemoteScore = 100;
            AddUnique(
                analysis.Strengths,
                "Mission explicitement compatible avec le télétravail intégral.");
            return;
        }

        // "teletravail partiel" and "remote partiel" never reach this point, because the hybrid
        // branch already returned for them.
        if (ContainsAny(text, "teletravail", "remote", "a distance"))
        {
            analysis.RemoteScore = 95;
            AddUnique(
                analysis.Strengths,
                "Télétravail mentionné sans contrainte de présence détectée.");
            return;
        }

        // The configured default is clamped in case the profile holds an out-of-range value.
        if (policy.AssumeRemoteWhenUnspecified)
        {
            analysis.RemoteScore = Math.Clamp(policy.UnspecifiedRemoteScore, 0, 100);
            return;
        }

        // Without the assume-remote policy, an unstated mode scores a neutral 50 and is flagged.
        analysis.RemoteScore = 50;
        AddUnique(analysis.Warnings, "Modalités de travail à distance non précisées.");
    }

    private static void AnalyzeCommercialFit(
        CodeurProject project,
        string text,
        ProjectAnalysis analysis)
    {
        var score = 80;

        // A quote request takes priority over any amount parsed from the same budget text.
        var isQuoteOnly = project.Budget.Contains(
            "demande de devis",
            StringComparison.OrdinalIgnoreCase);

        // The extracted bounds are stored on the analysis even for quote requests, whose score
        // ignores them.
        ExtractBudget(project.Budget, out var minimumBudget, out var maximumBudget);

        analysis.MinimumBudget = minimumBudget;
        analysis.MaximumBudget = maximumBudget;

        // Counts distinct signals found, not occurrences; signals are matched raw at the start of a
        // word of the normalized text, so they must be lowercase and accent-free.
        var complexityIndex = new[]
        {
            "ios", "android", "backend", "back-office", "back office",
            "base de donnees", "authentification", "paiement", "abonnement",
            "notification", "moderation", "signalement", "geolocalisation",
            "localisation", "stockage securise", "justificatif", "candidature",
            "offres d'emploi", "statistiques", "plusieurs milliers",
            "dizaines de milliers", "mise en ligne", "sauvegarde", "api",
            "messagerie"
        }.Count(signal => Regex.IsMatch(text, @"(?<!\w)" + Regex.Escape(signal)));

        // Example: "application android avec geolocalisation et api" counts 3, since
        // "localisation" does not start a word inside "geolocalisation".
        analysis.ComplexityIndex = complexityIndex;

        if (isQuoteOnly)
        {
            score = 80;
            AddUnique(analysis.Strengths, "Budget à chiffrer : demande de devis.");
        }
        else if (maximumBudget is <= 1000)
        {
            // Budgets up to 1000 € step down with scope: 8 or more signals give 5, 4 to 7 give 30,
            // fewer give 70.
            if (complexityIndex >= 8)
            {
                score = 5;
                AddUnique(
                    analysis.Warnings,
                    "Budget de 500–1 000 € manifestement incompatible avec le périmètre demandé.");
            }
            else if (complexityIndex >= 4)
            {
                score = 30;
                AddUnique(
                    analysis.Warnings,
                    "Budget faible au regard des fonctionnalités demandées.");
            }
            else
            {
                score = 70;
            }
        }
        else if (maximumBudget is <= 3000)
        {
            if (complexityIndex >= 8)
            {
                score = 35;
                AddUnique(
                    analysis.Warnings,
                    "Périmètre important pour le budget annoncé.");
            }
            else
            {
                score = 70;
            }
        }
        else if (maximumBudget is <= 10000)
        {
            // Between 3000 € and 10000 €, only 12 or more signals lower the score, from 80 to 55.
            score = complexityIndex >= 12 ? 55 : 80;
        }
        else if (maximumBudget is not null)
        {
            // Any maximum above 10000 € scores 90 whatever the scope.
            score = 90;
        }
        else if (minimumBudget is >= 10000)
        {
            // The minimum-only branches are reached only when no maximum was parsed, as with "10
            // 000 € et plus", which scores 90 here.
            score = 90;
            AddUnique(
                analysis.Strengths,
                $"Budget annoncé : {minimumBudget.Value:N0} € et plus.");
        }
        else if (minimumBudget is >= 3000)
        {
            score = 85;
            AddUnique(
                analysis.Strengths,
                $"Budget annoncé à partir de {minimumBudget.Value:N0} €.");
        }
        else if (minimumBudget is not null)
        {
            score = 75;
            AddUnique(
                analysis.Warnings,
                $"Budget annoncé à partir de {minimumBudget.Value:N0} €, sans plafond précisé.");
        }
        else
        {
            score = 60;
            AddUnique(analysis.Warnings, "Budget non interprétable ou non précisé.");
        }

        // Un long cahier des charges avec un budget minuscule demeure un signal d'alerte.
        if (project.Description.Length > 3000
            && maximumBudget is <= 1000)
        {
            // Math.Min keeps a lower score already set, e.g. 5 stays 5 while 70 drops to 10.
            score = Math.Min(score, 10);
            AddUnique(
                analysis.Warnings,
                "Cahier des charges très important pour un budget maximal de 1 000 €.");
        }

        analysis.CommercialScore = Math.Clamp(score, 0, 100);
    }

    private static void CalculateGlobalScore(
        ProjectAnalysis analysis,
        FreelanceProfile profile)
    {
        var policy = profile.ScoringPolicy;

        // Weights come from the profile; with weights summing to 1 the result stays on the 0..100
        // scale.
        var globalScore =
            analysis.TechnicalScore * policy.TechnicalWeight +
            analysis.CommercialScore * policy.CommercialWeight +
            analysis.RemoteScore * policy.RemoteWeight;

        // Example with weights 0.5, 0.3 and 0.2: 70, 80 and 95 give 35 + 24 + 19 = 78. Math.Round
        // uses banker's rounding by default, so 78.5 becomes 78.
        analysis.GlobalScore = (int)Math.Round(globalScore);
    }

    private static void DetermineRecommendation(
        ProjectAnalysis analysis,
        FreelanceProfile profile,
        bool ignoreTechnicalThreshold = false)
    {
        var policy = profile.ScoringPolicy;

        // Rejection is checked first, so blocking points always give REJET and IGNORER whatever
        // the scores.
        if (analysis.IsRejected)
        {
            analysis.Priority = "REJET";
            analysis.Recommendation = "IGNORER";
            return;
        }

        // Ce seuil s'apparente à un critère éliminatoire préliminaire.
        // Nous n'avons pas encore atteint l'évaluation économique.
        if (!ignoreTechnicalThreshold && analysis.TechnicalScore < profile.MinimumTechnicalScore)
        {
            // This mirrors the early exit in Analyze, where GlobalScore was never computed, so the
            // global thresholds below must not be reached.
            analysis.Priority = "FAIBLE";
            analysis.Recommendation = "IGNORER — adéquation technique insuffisante";
            return;
        }

        // A strong technical fit with a weak budget is checked before global thresholds, so it is
        // never promoted to high priority.
        if (analysis.TechnicalScore >= policy.StrongTechnicalScore
            && analysis.CommercialScore <= policy.WeakCommercialScore)
        {
            // Example: technical 90 against a strong threshold of 80, with commercial 5 against a
            // weak threshold of 30, lands here even if the global score is high.
            analysis.Priority = "MOYENNE";
            analysis.Recommendation = "À ÉTUDIER — forte réserve sur le budget et le périmètre";
            return;
        }

        // Bands are tested from highest to lowest, so the policy needs VeryHighPriorityScore ≥
        // HighPriorityScore ≥ ReviewScore for every band to be reachable.
        if (analysis.GlobalScore >= policy.VeryHighPriorityScore)
        {
            analysis.Priority = "TRÈS HAUTE";
            analysis.Recommendation = "POSTULER EN PRIORITÉ";
            return;
        }

        if (analysis.GlobalScore >= policy.HighPriorityScore)
        {
            analysis.Priority = "HAUTE";
            analysis.Recommendation = "À ÉTUDIER RAPIDEMENT";
            return;
        }

        if (analysis.GlobalScore >= policy.ReviewScore)
        {
            analysis.Priority = "MOYENNE";
            analysis.Recommendation = "À ÉTUDIER";
            return;
        }

        analysis.Priority = "FAIBLE";
        analysis.Recommendation = "IGNORER";
    }

    private static void AddTechnicalMatch(
        string text,
        ProjectAnalysis analysis,
        ref int score,
        int points,
        string description,
        params string[] keywords)
    {
        if (!ContainsAny(text, keywords))
            return;

        score += points;
        AddUnique(analysis.Strengths, description);
    }

    private static bool ContainsAny(
        string text,
        params string[] values)
    {
        // Each keyword is normalized, then matched as a plain ordinal substring anywhere in the
        // text, with no word-boundary check.
        return values.Any(value => text.Contains(
            NormalizeText(value),
            StringComparison.Ordinal));
    }

    /// <summary>
    /// Order matters: "moins de" sets only a maximum, a range sets both, and a single amount sets
    /// both unless followed by "et plus".
    /// </summary>
    private static void ExtractBudget(
        string budget,
        out int? minimum,
        out int? maximum)
    {
        minimum = null;
        maximum = null;

        if (string.IsNullOrWhiteSpace(budget))
            return;

        // Removing the euro sign and non-breaking spaces leaves digits separated by ordinary
        // spaces, e.g. "1 000 €" becomes "1 000".
        var normalized = budget
            .Replace('\u00A0', ' ')
            .Replace("€", "")
            .Trim();

        // Digit groups may contain spaces, e.g. "moins de 1 000" gives a maximum of 1000.
        var underMatch = Regex.Match(
            normalized,
            @"moins\s+de\s+([\d\s]+)",
            RegexOptions.IgnoreCase);

        // If the amount after "moins de" does not fit in an int, parsing fails and the range and
        // single patterns are tried instead.
        if (underMatch.Success &&
            int.TryParse(
                underMatch.Groups[1].Value.Replace(" ", ""),
                out var maximumAmount))
        {
            maximum = maximumAmount;
            return;
        }

        // Example: "1 000 à 3 000" captures "1 000 " and "3 000", which ParseAmount turns into
        // 1000 and 3000.
        var rangeMatch = Regex.Match(
            normalized,
            @"(\d[\d\s]*)\s*(?:à|-)\s*(\d[\d\s]*)",
            RegexOptions.IgnoreCase);

        if (rangeMatch.Success)
        {
            minimum = ParseAmount(rangeMatch.Groups[1].Value);
            maximum = ParseAmount(rangeMatch.Groups[2].Value);
            return;
        }

        // Only the first run of digits is used: "500" sets both bounds to 500, while "10 000 et
        // plus" sets a minimum of 10000 and no maximum.
        var singleMatch = Regex.Match(
            normalized,
            @"(\d[\d\s]*)");

        if (singleMatch.Success)
        {
            var amount = ParseAmount(
                singleMatch.Groups[1].Value);

            minimum = amount;

            if (!normalized.Contains(
                    "et plus",
                    StringComparison.OrdinalIgnoreCase))
            {
                maximum = amount;
            }
        }
    }

    /// <summary>
    /// Non-digits are removed before parsing; an all-space match yields null, and an overflowing
    /// number also yields null.
    /// </summary>
    private static int? ParseAmount(string value)
    {
        if (int.TryParse(
            Regex.Replace(value, "[^\\d]", ""),
            out var amount))
        {
            return amount;
        }

        return null;
    }

    private static string NormalizeText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // FormD splits accented letters into a base letter plus combining marks, e.g. "é" into "e"
        // and an acute mark, so the loop can drop the marks.
        var normalized = value.Normalize(
            NormalizationForm.FormD);

        var builder = new StringBuilder();

        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character)
                != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(
                    char.ToLowerInvariant(character));
            }
        }

        // Recomposing to FormC leaves unaccented, lowercase text, e.g. "Développement" becomes
        // "developpement"; null or whitespace input already returned an empty string.
        return builder
            .ToString()
            .Normalize(NormalizationForm.FormC);
    }

    private static void AddUnique(List<string> list, string value)
    {
        // The comparison ignores case, so the first spelling added is kept and insertion order is
        // preserved.
        if (!list.Contains(value, StringComparer.OrdinalIgnoreCase))
            list.Add(value);
    }
}
