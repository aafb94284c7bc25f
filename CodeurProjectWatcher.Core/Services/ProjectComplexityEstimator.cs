/*
 * Scores the workload of a CodeurProject from keyword hits in its title and description. It turns
 * that score into a day estimate, a first-result delay, a level label and an uncertainty flag.
 * Both texts are joined and normalized to lowercase without accents. Each feature group then adds
 * its weight once when any of its keywords starts a word, and records a reason. Extra points come
 * from naming both Android and iOS, a vague scope and a short description, after which SaaS or
 * software-creation wording can raise the score to a floor that fixed tables convert into days and
 * level.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CodeurProjectWatcher.Core.Models;

namespace CodeurProjectWatcher.Core.Services;

/// <summary>
/// Estime la complexité d'un développement à partir du périmètre annoncé par le client.
///
/// Ce calculateur ne cherche pas à configurer l'environnement technique. Il évalue
/// principalement le travail de création à réaliser : écrans, logique métier,
/// base de données, API, paiements, notifications, tests et publication.
/// </summary>
public static class ProjectComplexityEstimator
{
    public static ProjectComplexityEstimate Estimate(CodeurProject project)
    {
        // Title and description are normalized together so every keyword below is compared against
        // lowercase, accent-free text. The newline keeps the title's last word from running into
        // the description's first word.
        var text = NormalizeText(project.Title + "\n" + project.Description);

        var estimate = new ProjectComplexityEstimate();

        // The score only grows until the floors near the end, which can only raise it. A
        // description of 250 characters or more that matches no keyword scores 0, which maps to 2
        // days, 1 first-result day and level Faible.
        var workloadScore = 0;

        var hasHighUncertainty = false;

        // Phrases are written in normalized form, so "de A à Z" in an announcement matches "de a a
        // z". When any of them matches, the correction signal below is skipped and bug-fix words
        // add no points.
        var explicitDevelopment = ContainsAny(
            text,
            "de a a z",
            "creation d'une application",
            "creer une application",
            "creation application",
            "conception et developpement",
            "developpement complet",
            "partir de zero");

        if (!explicitDevelopment)
        {
            AddSignal(
                text,
                estimate,
                ref workloadScore,
                weight: 2,
                "Correction ou débogage d'un existant.",
                "correction", "corriger", "bug", "debogage", "debug");
        }

        // Reprise d'un existant
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            4,
            "Reprise ou finalisation d'un développement existant.",
            "finalisation",
            "finaliser",
            "deja developpe",
            "application existante",
            "code existant",
            "reprendre le code",
            "reprise du code");

        // Only the code-takeover phrases raise uncertainty. "finaliser" alone adds the 4 points
        // above without setting the flag.
        if (ContainsAny(
            text,
            "code existant",
            "application existante",
            "deja developpe",
            "reprendre le code",
            "reprise du code"))
        {
            hasHighUncertainty = true;

            AddReason(
                estimate,
                "Incertitude liée à la reprise d'un code existant.");
        }

        // Refonte ou migration
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            3,
            "Migration ou refonte d'une solution existante.",
            "migration",
            "migrer",
            "refonte",
            "modernisation");

        // Application métier / logiciel de gestion
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            3,
            "Application métier ou logiciel spécifique.",
            "application metier",
            "logiciel metier",
            "logiciel specifique",
            "application specifique");

        // Application mobile
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            4,
            "Développement d'une application mobile.",
            "application mobile",
            "react native",
            "maui",
            "flutter",
            "android",
            "ios");

        // Application web
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            3,
            "Développement d'une application web.",
            "application web",
            "site web",
            "plateforme web",
            "asp.net",
            "blazor");

        // Base de données
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            2,
            "Gestion d'une base de données.",
            "base de donnees",
            "sql",
            "mysql",
            "postgresql",
            "sqlite");

        // Comptes utilisateurs
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            2,
            "Gestion de comptes ou d'une authentification.",
            "authentification",
            "connexion utilisateur",
            "compte utilisateur",
            "comptes utilisateurs",
            "gestion des comptes",
            "creation de compte",
            "creation de comptes",
            "profil utilisateur",
            "profils utilisateurs",
            "gestion des utilisateurs");

        // Paiements
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            3,
            "Gestion de paiements ou d'abonnements.",
            "paiement en ligne",
            "paiement par carte",
            "paiement bancaire",
            "carte bancaire",
            "stripe",
            "paypal",
            "checkout",
            "abonnement payant");

        // API et services externes
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            2,
            "Intégration d'une API ou d'un service externe.",
            "api",
            "web api",
            "api rest",
            "rest api",
            "webservice",
            "web service",
            "webhook");

        // Administration
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            3,
            "Gestion d'un back-office ou d'une administration.",
            "back-office",
            "back office",
            "administration",
            "interface administrateur");

        // Messagerie
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            3,
            "Fonction de messagerie.",
            "messagerie",
            "chat",
            "conversation privee");

        // Géolocalisation
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            3,
            "Fonction de géolocalisation ou de cartographie.",
            "geolocalisation",
            "geographique",
            "gps",
            "localisation",
            "map interactive",
            "carte interactive",
            "mapbox",
            "google maps");

        // Notifications
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            2,
            "Gestion de notifications.",
            "notification",
            "notifications",
            "push notification");

        // Plusieurs plateformes
        var hasAndroid = ContainsAny(text, "android");

        // Android already adds 4 through the mobile signal, and naming both platforms adds 3 more,
        // so "android et ios" yields 7. iPhone and iPad also count as iOS here.
        var hasIos = ContainsAny(text, "ios", "iphone", "ipad");

        if (hasAndroid && hasIos)
        {
            workloadScore += 3;

            AddReason(
                estimate,
                "Déploiement sur Android et iOS.");
        }

        // Tests
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            2,
            "Phase de tests ou de stabilisation demandée.",
            "tests",
            "test",
            "stabilisation",
            "stabiliser",
            "recette");

        // Mise en production
        AddSignal(
            text,
            estimate,
            ref workloadScore,
            2,
            "Mise en production ou publication demandée.",
            "mise en production",
            "mise en ligne",
            "publication",
            "play store",
            "app store",
            "stores");

        // Périmètre flou
        if (ContainsAny(
            text,
            "perimetre a definir",
            "fonctionnalites a definir",
            "fonctionnalites a preciser",
            "besoin a preciser",
            "cahier des charges a definir",
            "specifications a definir",
            "specifications a preciser"))
        {
            workloadScore += 3;

            hasHighUncertainty = true;

            AddReason(
                estimate,
                "Périmètre ou charge encore partiellement à préciser.");
        }

        // Annonce très courte
        if (project.Description.Length < 250)
        {
            // The length check uses the raw description with the title excluded, so a
            // 249-character description adds 2 points and a 250-character one adds none.
            workloadScore += 2;

            hasHighUncertainty = true;

            AddReason(
                estimate,
                "Annonce très courte : estimation à confirmer.");
        }

        // Un SaaS est rarement un petit travail
        if (ContainsAny(
                text,
                "saas",
                "software as a service")
            && workloadScore < 10)
        {
            // Floors run after every addition, so they act as minimums: a SaaS text scoring 6 is
            // raised to 10, and one scoring 12 keeps 12.
            workloadScore = 10;

            estimate.Reasons.Add("Plancher de complexité appliqué pour un projet SaaS.");
        }

        // Software-creation wording sets a higher floor of 13. Because this runs after the SaaS
        // floor, a text matching both ends at 13 or more.
        var softwareDevelopment = ContainsAny(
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

        if (softwareDevelopment && workloadScore < 13)
        {
            workloadScore = 13;

            estimate.Reasons.Add("Plancher de complexité appliqué pour la création d'un logiciel ou système.");
        }

        // The flag is set for any software-creation wording, even when the score was already above
        // 13 and the floor left it unchanged.
        if (softwareDevelopment)
        {
            hasHighUncertainty = true;
        }

        // Conversion en charge estimée.
        var estimatedDays = workloadScore switch
        {
            <= 3 => 2,
            <= 6 => 4,
            <= 9 => 7,
            <= 12 => 10,
            <= 16 => 15,
            <= 21 => 20,
            <= 26 => 30,
            _ => 45
        };

        // The first-result delay is derived from the day estimate, not from the score. A score of
        // 13 falls in the 13–16 band and gives 15 days, hence 3. Twenty days gives 4, and the
        // 45-day cap gives 5.
        var firstResultDays = estimatedDays switch
        {
            <= 3 => 1,
            <= 7 => 2,
            <= 15 => 3,
            <= 30 => 4,
            _ => 5
        };

        // Level bands share the 6, 12 and 21 limits of the day table. Faible therefore covers 2 or
        // 4 days, Modérée 7 or 10, Importante 15 or 20, and Très importante 30 or 45.
        var level = workloadScore switch
        {
            <= 6 => "Faible",
            <= 12 => "Modérée",
            <= 21 => "Importante",
            _ => "Très importante"
        };

        estimate.WorkloadScore = workloadScore;

        estimate.EstimatedDays = estimatedDays;

        estimate.FirstResultDays = firstResultDays;

        estimate.Level = level;

        estimate.HasHighUncertainty = hasHighUncertainty;

        return estimate;
    }

    /// <summary>
    /// The weight is added once per group however many of its keywords match, so a text with both
    /// "sql" and "mysql" still adds 2 for databases.
    /// </summary>
    private static void AddSignal(
        string text,
        ProjectComplexityEstimate estimate,
        ref int workloadScore,
        int weight,
        string reason,
        params string[] keywords)
    {
        if (!ContainsAny(text, keywords))
            return;

        workloadScore += weight;

        AddReason(
            estimate,
            reason);
    }

    private static void AddReason(
        ProjectComplexityEstimate estimate,
        string reason)
    {
        // Skips a reason already present, compared ignoring case, so a repeated reason appears
        // only once in the list.
        if (!estimate.Reasons.Contains(reason, StringComparer.OrdinalIgnoreCase))
            estimate.Reasons.Add(reason);
    }

    /// <summary>
    /// Keywords are normalized like the text so callers may pass accented or capitalized forms.
    /// A keyword matches only at the start of a word, so "api" is not found in "rapide".
    /// </summary>
    private static bool ContainsAny(
        string text,
        params string[] values)
    {
        // The lookbehind only requires the start of the text or a non-word character before the
        // match, and nothing is required after it. So "test" also matches "tests" and "chat"
        // matches "chatbot". Regex.Escape keeps the dot in "asp.net" literal.
        return values.Any(value => Regex.IsMatch(
            text,
            @"(?<!\w)" + Regex.Escape(NormalizeText(value))));
    }

    private static string NormalizeText(
        string value)
    {
        // Blank or whitespace-only input gives an empty string.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // below drops, so "Développé" becomes "developpe". FormC at the end recomposes whatever
        // sequences remain.
        var normalized = value.Normalize(
            NormalizationForm.FormD);

        var builder = new StringBuilder();

        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character)
                != UnicodeCategory.NonSpacingMark)
            {
                // Lowercasing with the invariant culture keeps the result independent of the
                // machine's culture settings.
                builder.Append(
                    char.ToLowerInvariant(character));
            }
        }

        return builder
            .ToString()
            .Normalize(NormalizationForm.FormC);
    }
}
