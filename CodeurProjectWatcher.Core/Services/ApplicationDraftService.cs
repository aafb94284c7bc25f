/*
 * Builds a French application-letter draft for a project from its analysis. It returns an empty
 * string when the analysis says the project should not be analysed or was rejected. Generate
 * assembles a greeting, up to four strengths joined by JoinNatural, one of two approach sentences
 * chosen from the scores, and a closing paragraph with a portfolio line. The paragraphs are joined
 * with blank lines and the result is capped at 1000 characters.
 */
using CodeurProjectWatcher.Core.Models;

namespace CodeurProjectWatcher.Core.Services;

public static class ApplicationDraftService
{
    public static string Generate(
        CodeurProject project,
        ProjectAnalysis analysis)
    {
        if (!analysis.ShouldAnalyze)
        {
            return string.Empty;
        }

        if (analysis.IsRejected)
        {
            return string.Empty;
        }

        var parts = new List<string>();

        parts.Add(
            $"Bonjour,\n\n" +
            $"Votre projet « {project.Title} » correspond à plusieurs domaines sur lesquels je travaille en C#/.NET.");

        // At most four strengths are cited; with none, the strengths sentence is left out and the
        // rest of the draft is unchanged.
        var strengths = analysis.Strengths
            .Take(4)
            .ToList();

        if (strengths.Count > 0)
        {
            parts.Add(
                $"Je peux notamment prendre en charge " +
                $"{JoinNatural(strengths)}.");
        }

        // Both bounds are inclusive: technical 70 with commercial 30 gets the MVP paragraph, while
        // technical 69 or commercial 31 gets the architecture sentence.
        if (analysis.TechnicalScore >= 70 &&
            analysis.CommercialScore <= 30)
        {
            parts.Add(
                $"Compte tenu du périmètre décrit, je préconiserais toutefois " +
                $"un développement progressif par MVP, afin de prioriser les " +
                $"fonctions essentielles puis d’enrichir l’application par étapes.");
        }
        else
        {
            parts.Add(
                $"J’accorde une attention particulière à une architecture " +
                $"propre, évolutive et adaptée aux règles métier du projet.");
        }

        parts.Add(
            "Je peux étudier avec vous le périmètre prioritaire afin de proposer " +
            "une architecture, un découpage des étapes et un chiffrage cohérent." +

            $"\n\nPortfolio : " +
            $"https://www.portfolio.example/portfolio/?src=codeur");

        var draft = string.Join("\n\n", parts);

        // A 1200-character draft keeps its first 997 characters, loses any trailing whitespace,
        // then gains "...", so the result never exceeds 1000.
        if (draft.Length > 1000)
        {
            draft = draft[..997].TrimEnd() + "...";
        }

        return draft;
    }

    /// <summary>
    /// Joins items the French way: ["A", "B", "C"] gives "A, B et C" and two items give "A et B".
    /// </summary>
    private static string JoinNatural(IReadOnlyList<string> values)
    {
        if (values.Count == 0)
        {
            return string.Empty;
        }

        if (values.Count == 1)
        {
            return values[0];
        }

        if (values.Count == 2)
        {
            return $"{values[0]} et {values[1]}";
        }

        return
            string.Join(", ", values.Take(values.Count - 1)) +
            $" et {values[^1]}";
    }
}
