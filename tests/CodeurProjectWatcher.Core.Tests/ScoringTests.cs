/*
 * Checks how a listing is scored against the default freelance profile, and what is built from
 * that analysis. Analyze decides between rejection on a blocking constraint, skipping below the
 * technical threshold, and full commercial and remote scoring with a priority.
 * ApplicationDraftService and ApplicationProposalService then take the analysis as input and give
 * an empty draft or a manual-review proposal when it is not a full analysis.
 * ProjectComplexityEstimator is tested on its own, with word-based signals and minimum workloads
 * for some project kinds.
 */
using CodeurProjectWatcher.Core.Configuration;
using CodeurProjectWatcher.Core.Models;
using CodeurProjectWatcher.Core.Services;

namespace CodeurProjectWatcher.Core.Tests;

public class ScoringTests
{
    /// <summary>
    /// The default budget is the 1 000 € à 10 000 € bracket, which the proposal test prices at
    /// 5000.
    /// </summary>
    private static CodeurProject Listing(string title, string description, string budget = "1 000 € à 10 000 €") =>
        new() { Title = title, Description = description, Budget = budget, ReceivedAt = DateTime.Now };

    /// <summary>
    /// Names C#, .NET, WPF, SQL Server and Entity Framework and says "100% télétravail". The test
    /// expects a remote score of 100 and the top priority from this text.
    /// </summary>
    private static readonly CodeurProject Fitting = Listing(
        "Application WPF de gestion de stock",
        "Nous cherchons un développeur C# .NET pour créer une application WPF avec SQL Server et Entity Framework. Mission 100% télétravail.");

    /// <summary>
    /// PHP and Laravel with no C# skill keep this listing under the default technical threshold.
    /// </summary>
    private static readonly CodeurProject PhpSite = Listing(
        "Site vitrine",
        "Refonte de notre site vitrine en PHP avec Laravel.");

    [Fact]
    public async Task FittingListingIsAnalysedWithHighPriorityAndGetsADraft()
    {
        // Resetting also saves the default, so a profile changed by another test, such as the 60
        // threshold in StoreTests, does not leak in.
        var profile = await FreelanceProfileService.ResetToDefaultAsync();

        var analysis = ProjectScoringService.Analyze(Fitting, profile);

        Assert.True(analysis.ShouldAnalyze);
        Assert.False(analysis.IsRejected);
        Assert.True(analysis.TechnicalScore >= profile.MinimumTechnicalScore);
        Assert.True(analysis.CommercialAnalysisPerformed && analysis.GlobalScoreCalculated);
        Assert.Equal(100, analysis.RemoteScore);
        Assert.Equal("TRÈS HAUTE", analysis.Priority);
        Assert.Contains("WPF", analysis.Strengths);

        // The draft opens with "Bonjour,", quotes the title in French guillemets and stays within
        // 1000 characters.
        var draft = ApplicationDraftService.Generate(Fitting, analysis);
        Assert.StartsWith("Bonjour,", draft);
        Assert.Contains("« Application WPF de gestion de stock »", draft);
        Assert.Contains("WPF", draft);
        Assert.True(draft.Length <= 1000);
    }

    /// <summary>
    /// Covers on-site work, partial remote, hybrid work and a blocking technology.
    /// </summary>
    [Theory]
    [InlineData("Présence sur site obligatoire à Lyon.")]
    [InlineData("Télétravail : 2 jours par semaine, le reste à Paris.")]
    [InlineData("Mission en mode hybride.")]
    [InlineData("Intégration d'un thème WordPress.")]
    public async Task OnSiteHybridOrBlockingTechnologyIsRejectedWithoutDraft(string constraint)
    {
        var profile = await FreelanceProfileService.ResetToDefaultAsync();
        var project = Listing("Application C#", "Développement C# .NET. " + constraint);

        // The threshold is bypassed so that the rejection can only come from the constraint text.
        var analysis = ProjectScoringService.Analyze(project, profile, ignoreTechnicalThreshold: true);

        Assert.True(analysis.IsRejected);
        Assert.False(analysis.ShouldAnalyze);
        Assert.NotEmpty(analysis.BlockingPoints);
        Assert.Equal("REJET", analysis.Priority);
        Assert.Equal("", ApplicationDraftService.Generate(project, analysis));
    }

    [Fact]
    public async Task ListingUnderTheThresholdIsSkippedUnlessForced()
    {
        var profile = await FreelanceProfileService.ResetToDefaultAsync();

        // Below the threshold the listing is skipped, not rejected. No commercial analysis runs
        // and no draft is produced.
        var skipped = ProjectScoringService.Analyze(PhpSite, profile);

        Assert.False(skipped.ShouldAnalyze);
        Assert.False(skipped.IsRejected);
        Assert.False(skipped.CommercialAnalysisPerformed);
        Assert.StartsWith("Adéquation technique insuffisante", skipped.FilterReason);
        Assert.Equal("IGNORER — adéquation technique insuffisante", skipped.Recommendation);
        Assert.Equal("", ApplicationDraftService.Generate(PhpSite, skipped));

        // Forcing runs the full analysis, records PHP as a weakness and allows a draft.
        var forced = ProjectScoringService.Analyze(PhpSite, profile, ignoreTechnicalThreshold: true);

        Assert.True(forced.ShouldAnalyze);
        Assert.True(forced.CommercialAnalysisPerformed && forced.GlobalScoreCalculated);
        Assert.Contains(forced.Weaknesses, w => w.StartsWith("PHP demandé"));
        Assert.NotEqual("", ApplicationDraftService.Generate(PhpSite, forced));
    }

    [Fact]
    public async Task StrongFitWithTinyBudgetIsKeptMediumAndTheDraftSuggestsAnMvp()
    {
        var profile = await FreelanceProfileService.ResetToDefaultAsync();
        // Many features against a 500 € à 1 000 € budget give a commercial score of 5. The
        // priority stays MOYENNE even with a technical score of at least 70.
        var project = Listing(
            "Application C# WPF",
            "Application C# .NET WPF avec SQL Server et Entity Framework : authentification, paiement, abonnement, notification, " +
            "géolocalisation, messagerie, statistiques, sauvegarde, back-office et base de données.",
            "500 € à 1 000 €");

        var analysis = ProjectScoringService.Analyze(project, profile);

        Assert.True(analysis.TechnicalScore >= 70);
        Assert.Equal(5, analysis.CommercialScore);
        Assert.Equal("MOYENNE", analysis.Priority);
        Assert.Contains("MVP", ApplicationDraftService.Generate(project, analysis));

        // The same bracket is priced at 750 in the next theory, but here the proposal has no
        // price. The price therefore depends on the analysis and not on the budget alone.
        var proposal = ApplicationProposalService.Build(project, analysis);
        Assert.Null(proposal.Price);
        Assert.True(proposal.RequiresManualReview);
    }

    /// <summary>
    /// Known brackets map to fixed prices: under 500 gives 450, 500–1000 gives its midpoint 750,
    /// 1000–10000 gives 5000, and 10000 and more gives 10000. Any other wording gives no price and
    /// needs manual review.
    /// </summary>
    [Theory]
    [InlineData("moins de 500 €", 450)]
    [InlineData("500 € à 1 000 €", 750)]
    [InlineData("1 000 € à 10 000 €", 5000)]
    [InlineData("10 000 € et plus", 10000)]
    [InlineData("1 000 € à 5 000 €", null)]
    [InlineData("Demande de devis", null)]
    [InlineData("à discuter", null)]
    public async Task ProposalPricesTheKnownBracketsAndSendsTheRestToManualReview(string budget, int? price)
    {
        var profile = await FreelanceProfileService.ResetToDefaultAsync();
        var project = Listing(
            "Application WPF",
            "Développement d'une application C# WPF de suivi des interventions, avec gestion des techniciens, " +
            "planning, export PDF et historique, pour une équipe de vingt personnes travaillant à distance " +
            "depuis plusieurs régions, avec une attention particulière à la simplicité des écrans.",
            budget);

        var proposal = ApplicationProposalService.Build(project, ProjectScoringService.Analyze(project, profile));

        Assert.Equal(price, proposal.Price);
        Assert.Equal(price is null, proposal.RequiresManualReview);
        Assert.NotEqual("", proposal.PriceReason);
        // Every case is priced as a flat rate. The delay reason must quote the same number of days
        // as DeliveryDays.
        Assert.Equal("flat_rate", proposal.PricingMode);
        Assert.Contains($"{proposal.DeliveryDays} jours estimés", proposal.DelayReason);
    }

    /// <summary>
    /// A single amount after free words, here 800, is read as both the minimum and the maximum
    /// budget.
    /// </summary>
    [Theory]
    [InlineData("Budget maximum 800 €")]
    [InlineData("Prix à voir, 800 €")]
    public async Task SingleAmountAfterWordsIsReadAsTheBudget(string budget)
    {
        var profile = await FreelanceProfileService.ResetToDefaultAsync();

        var analysis = ProjectScoringService.Analyze(Listing("Application WPF", "Application C# WPF.", budget), profile);

        Assert.Equal(800, analysis.MinimumBudget);
        Assert.Equal(800, analysis.MaximumBudget);
    }

    [Fact]
    public void ProposalWithoutCommercialAnalysisNeedsManualReview()
    {
        // A default ProjectAnalysis has no commercial analysis, so no price can be set.
        var proposal = ApplicationProposalService.Build(PhpSite, new ProjectAnalysis());

        Assert.Null(proposal.Price);
        Assert.True(proposal.RequiresManualReview);
    }

    [Fact]
    public void ComplexityAddsSignalsAndAppliesFloors()
    {
        // A one-bug fix gives workload 2: two days, one day to a first result, level Faible, with
        // no high uncertainty.
        var small = ProjectComplexityEstimator.Estimate(Listing(
            "Correction",
            "Corriger un bug d'affichage dans notre application WPF existante développée en C#, sur l'écran de saisie des commandes, " +
            "qui ne rafraîchit plus la liste après l'enregistrement d'une nouvelle commande par un utilisateur du service " +
            "commercial, alors que la commande est bien enregistrée."));

        Assert.Equal(2, small.WorkloadScore);
        Assert.Equal(2, small.EstimatedDays);
        Assert.Equal(1, small.FirstResultDays);
        Assert.Equal("Faible", small.Level);
        Assert.False(small.HasHighUncertainty);

        // A SaaS mention lifts the workload to a floor of 10 and marks high uncertainty; the floor
        // is named among the reasons.
        var saas = ProjectComplexityEstimator.Estimate(Listing("SaaS", "Création d'une plateforme SaaS."));

        Assert.Equal(10, saas.WorkloadScore);
        Assert.Equal(10, saas.EstimatedDays);
        Assert.Equal("Modérée", saas.Level);
        Assert.True(saas.HasHighUncertainty);
        Assert.Contains("Plancher de complexité appliqué pour un projet SaaS.", saas.Reasons);

        // Workload 13 gives 15 days, so days do not always equal the workload at this level.
        var software = ProjectComplexityEstimator.Estimate(Listing("Logiciel", "Nous souhaitons un logiciel sur mesure."));

        Assert.Equal(13, software.WorkloadScore);
        Assert.Equal(15, software.EstimatedDays);
        Assert.Equal(3, software.FirstResultDays);
        Assert.Equal("Importante", software.Level);
    }

    [Fact]
    public void ShortSignalsMatchWordsNotPartsOfWords()
    {
        // "rapide", "achats" and "scénarios" contain api, chat and ios inside other words and must
        // not trigger those signals.
        var reasons = ProjectComplexityEstimator.Estimate(Listing(
            "Suivi des achats",
            "Livraison rapide des scénarios de suivi des achats.")).Reasons;

        Assert.DoesNotContain("Intégration d'une API ou d'un service externe.", reasons);
        Assert.DoesNotContain("Fonction de messagerie.", reasons);
        Assert.DoesNotContain("Développement d'une application mobile.", reasons);

        // As whole words, API, chat and iOS each add their reason.
        reasons = ProjectComplexityEstimator.Estimate(Listing("Chat", "Une API et un chat sur iOS.")).Reasons;

        Assert.Contains("Intégration d'une API ou d'un service externe.", reasons);
        Assert.Contains("Fonction de messagerie.", reasons);
        Assert.Contains("Développement d'une application mobile.", reasons);
    }
}
