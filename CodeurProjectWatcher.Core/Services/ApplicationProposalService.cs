/*
 * Turns a project and its analysis into an application proposal. Delivery days and the delay text
 * come from ProjectComplexityEstimator, and the price comes from a fixed mapping of budget ranges
 * in DeterminePrice. Manual review is flagged when the estimate is highly uncertain, when no
 * automatic price fits, or when a performed commercial analysis scored below 30; that last case
 * also clears any price. The pricing mode is always flat rate.
 */
using CodeurProjectWatcher.Core.Models;

namespace CodeurProjectWatcher.Core.Services;

public static class ApplicationProposalService
{
    public static ApplicationProposal Build(
        CodeurProject project,
        ProjectAnalysis analysis)
    {
        var complexity =
            ProjectComplexityEstimator.Estimate(project);

        var requiresManualReview =
            complexity.HasHighUncertainty;

        var price = DeterminePrice(
            project,
            analysis,
            out var priceReason,
            out var priceRequiresManualReview);

        // The OR only adds flags, so a review already requested by the complexity estimate is
        // never cleared by a successful price.
        requiresManualReview |= priceRequiresManualReview;

        // This runs after DeterminePrice, so a low score overrides any bracket price: a 500–1000
        // budget with score 25 yields no price and a review flag. A score of exactly 30 passes.
        if (analysis.CommercialAnalysisPerformed &&
            analysis.CommercialScore < 30)
        {
            requiresManualReview = true;

            price = null;

            priceReason =
                $"Budget jugé insuffisant ou incohérent avec le périmètre " +
                $"(score commercial : {analysis.CommercialScore}/100). " +
                $"Prix à vérifier manuellement.";
        }

        return new ApplicationProposal
        {
            Price = price,
            PricingMode = "flat_rate",

            DeliveryDays = complexity.EstimatedDays,
            FirstResultDays = complexity.FirstResultDays,

            PriceReason = priceReason,
            DelayReason = BuildDelayReason(complexity),

            RequiresManualReview = requiresManualReview
        };
    }

    /// <summary>
    /// Maps the parsed budget bounds to a fixed price, or returns null and requests manual review
    /// when it cannot. Checks run in order and the first match wins, and both out values are
    /// assigned on every path.
    /// </summary>
    private static int? DeterminePrice(
        CodeurProject project,
        ProjectAnalysis analysis,
        out string reason,
        out bool requiresManualReview)
    {
        requiresManualReview = false;

        if (!analysis.CommercialAnalysisPerformed)
        {
            reason =
                "Analyse commerciale non disponible : prix à vérifier manuellement.";

            requiresManualReview = true;
            return null;
        }

        // A quote request is detected in the raw budget text before the parsed bounds are read, so
        // it wins even when numbers were extracted.
        if (project.Budget.Contains(
            "demande de devis",
            StringComparison.OrdinalIgnoreCase))
        {
            reason = "Demande de devis : aucun prix automatique proposé.";
            requiresManualReview = true;
            return null;
        }

        var minimum = analysis.MinimumBudget;
        var maximum = analysis.MaximumBudget;

        if (!minimum.HasValue && !maximum.HasValue)
        {
            reason = "Budget absent ou non interprétable.";
            requiresManualReview = true;
            return null;
        }

        // This branch needs no minimum: a maximum of 400 gives 450, while a lone maximum of 600
        // reaches none of the later branches and goes to manual review.
        if (!minimum.HasValue &&
            maximum.HasValue &&
            maximum.Value <= 500)
        {
            reason =
                "Budget inférieur à 500 € : positionnement à 450 €.";

            return 450;
        }

        if (minimum.HasValue &&
            maximum.HasValue &&
            minimum.Value >= 500 &&
            maximum.Value <= 1000)
        {
            reason =
                "Budget de 500 à 1 000 € : positionnement à 750 €.";

            return 750;
        }

        // Only the exact range matches: 1000–10000 gives 5000, but 1000–8000 or 1200–10000 falls
        // through to manual review.
        if (minimum.HasValue &&
            maximum.HasValue &&
            minimum.Value == 1000 &&
            maximum.Value == 10000)
        {
            reason =
                "Budget de 1 000 à 10 000 € : positionnement à 5 000 €.";

            return 5000;
        }

        // An open-ended budget such as a minimum of 12000 with no maximum is positioned at 10000.
        if (minimum.HasValue &&
            !maximum.HasValue &&
            minimum.Value >= 10000)
        {
            reason =
                "Budget de 10 000 € et plus : positionnement à 10 000 €.";

            return 10000;
        }

        // Any other combination, such as 300–800 with its minimum under 500, ends here with the
        // range written into the reason.
        reason =
            "Fourchette budgétaire non couverte automatiquement : " +
            $"{FormatBudget(minimum, maximum)}.";

        requiresManualReview = true;
        return null;
    }

    private static string BuildDelayReason(
        ProjectComplexityEstimate complexity)
    {
        return
            $"Charge {complexity.WorkloadScore} " +
            $"({complexity.Level}) : {complexity.EstimatedDays} jours estimés, " +
            $"premier résultat sous {complexity.FirstResultDays} jour(s).";
    }

    /// <summary>
    /// Numbers use the current culture's N0 grouping; two null bounds give "non précisé".
    /// </summary>
    private static string FormatBudget(
        int? minimum,
        int? maximum)
    {
        if (minimum.HasValue &&
            maximum.HasValue)
        {
            return $"{minimum.Value:N0} à {maximum.Value:N0} €";
        }

        if (minimum.HasValue)
        {
            return $"{minimum.Value:N0} € et plus";
        }

        if (maximum.HasValue)
        {
            return $"moins de {maximum.Value:N0} €";
        }

        return "non précisé";
    }
}
