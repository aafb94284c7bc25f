/*
 * Both public methods send the same listing text through CompleteAsync. Instruction extraction
 * asks for a JSON object and maps it onto ApplicationInstructions. Reply generation takes such an
 * instructions object, the analysis and a pricing proposal. It builds a prompt from them and the
 * profile's tracking-tagged links, then enforces the required prefix and the character limit on
 * the model's text.
 */
using System.ClientModel;
using System.Text;
using System.Text.Json;
using CodeurProjectWatcher.Core.Configuration;
using CodeurProjectWatcher.Core.Models;
using OpenAI;
using OpenAI.Chat;

namespace CodeurProjectWatcher.Core.Services;

/// <summary>
/// Asks the OpenAI chat completions API for a listing's instructions and for the reply. API errors
/// reach the caller as exceptions; the environment variable OPENAI_BASE_URL, when set, replaces the
/// API's address.
/// </summary>
public static class AiApplicationService
{
    public static async Task<ApplicationInstructions> ExtractApplicationInstructionsAsync(
        CodeurProject project,
        FreelanceProfile profile,
        string apiKey)
    {
        // The keys named here are matched case-insensitively onto ApplicationInstructions by the
        // deserialization below; a key the model omits or renames leaves that property at its
        // default.
        const string systemPrompt =
            "Tu analyses une annonce de mission publiée sur Codeur.com. Relève uniquement les consignes " +
            "que l'annonce donne aux prestataires pour rédiger leur réponse. Réponds par un objet JSON " +
            "avec exactement ces clés : RequiredPrefix (texte par lequel la réponse doit commencer, " +
            "sinon chaîne vide), RequiresBudgetEstimate (booléen : un prix ou un chiffrage est demandé), " +
            "RequiresDeliveryEstimate (booléen : un délai est demandé), RequiresReferences (booléen : " +
            "des références ou réalisations sont demandées), OtherInstructions (liste des autres " +
            "consignes, en phrases courtes).";

        // The JSON-object response format requires the word JSON to appear in the messages, which
        // this system prompt contains.
        var answer = await CompleteAsync(
            profile,
            apiKey,
            systemPrompt,
            DescribeListing(project),
            ChatResponseFormat.CreateJsonObjectFormat());

        // Deserializing an empty string would throw, so a blank answer yields default instructions
        // instead.
        if (string.IsNullOrWhiteSpace(answer))
        {
            return new ApplicationInstructions();
        }

        // A literal "null" answer deserializes to null and falls back to defaults; malformed JSON
        // still throws to the caller.
        return JsonSerializer.Deserialize<ApplicationInstructions>(
                   answer,
                   new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? new ApplicationInstructions();
    }

    /// <summary>
    /// Returns an empty string when the model gives no text; otherwise the reply starts with the
    /// required prefix and is cut, like the template draft, at the profile's hard limit.
    /// </summary>
    public static async Task<string> GenerateResponseAsync(
        CodeurProject project,
        ProjectAnalysis analysis,
        FreelanceProfile profile,
        ApplicationInstructions instructions,
        string apiKey,
        bool forceAnalysis,
        ApplicationProposal proposal)
    {
        var policy = profile.AiPolicy;

        // The preferred length is only a hint to the model, while the maximum is also enforced in
        // code after the answer comes back.
        var systemPrompt =
            $"Tu rédiges en français la réponse de {profile.Name}, développeur freelance C#/.NET, à une " +
            "annonce de Codeur.com. Ton professionnel et direct, sans formule creuse ni mise en forme " +
            $"Markdown. Vise {policy.PreferredMaximumCharacters} caractères au plus et ne dépasse " +
            $"jamais {policy.MaximumResponseCharacters} caractères. Réponds uniquement par le texte de " +
            "la réponse.";

        var request = new StringBuilder(DescribeListing(project));

        // AppendList writes nothing for an empty list, so a section heading only appears when it
        // has items.
        AppendList(request, "Points forts du profil pour cette annonce", analysis.Strengths);
        AppendList(request, "Réserves à traiter avec honnêteté", analysis.Weaknesses.Concat(analysis.Warnings));

        if (forceAnalysis)
        {
            request.Append(
                "\nL'adéquation technique est inférieure au seuil du profil : présente les points à " +
                "confirmer avec le client sans exagérer l'expérience.\n");
        }

        request.Append($"\nPortfolio : {AddTrackingSource(profile.PortfolioUrl, profile.TrackingSource)}");
        request.Append($"\nSite : {AddTrackingSource(profile.Website, profile.TrackingSource)}\n");

        var rules = new List<string>();

        if (!string.IsNullOrWhiteSpace(instructions.RequiredPrefix))
        {
            rules.Add($"Commencer la réponse exactement par : {instructions.RequiredPrefix}");
        }

        if (instructions.RequiresBudgetEstimate)
        {
            // Without a price in the proposal, the model is told to defer pricing rather than
            // invent a figure.
            rules.Add(proposal.Price.HasValue
                ? $"Indiquer un prix forfaitaire de {proposal.Price.Value} € HT ({proposal.PriceReason})"
                : "Indiquer qu'un chiffrage précis sera établi après un échange sur le périmètre");
        }

        if (instructions.RequiresDeliveryEstimate)
        {
            rules.Add(
                $"Indiquer un délai de {proposal.DeliveryDays} jours, avec un premier résultat sous " +
                $"{proposal.FirstResultDays} jour(s)");
        }

        if (instructions.RequiresReferences)
        {
            rules.Add("Citer des réalisations en renvoyant vers le portfolio");
        }

        rules.AddRange(instructions.OtherInstructions);
        // The rules from the instruction flags come before the listing's free-form instructions;
        // when all are absent, no rules section is written.
        AppendList(request, "Consignes de l'annonce à respecter", rules);

        // Passing a null format leaves the default plain-text reply.
        var answer = (await CompleteAsync(profile, apiKey, systemPrompt, request.ToString(), null)).Trim();

        if (answer.Length == 0)
        {
            return string.Empty;
        }

        var prefix = instructions.RequiredPrefix.Trim();

        // The check is ordinal and case-sensitive, so a prefix the model wrote with different
        // casing gets prepended again, followed by a space.
        if (prefix.Length > 0 && !answer.StartsWith(prefix, StringComparison.Ordinal))
        {
            answer = prefix + " " + answer;
        }

        // For example, with a maximum of 1500 and a 1600-character answer, the first 1497
        // characters are kept, trailing whitespace is trimmed and "..." is added, staying within
        // 1500; a prepended prefix is kept because it sits at the start.
        if (answer.Length > policy.MaximumResponseCharacters)
        {
            answer = answer[..(policy.MaximumResponseCharacters - 3)].TrimEnd() + "...";
        }

        return answer;
    }

    /// <summary>
    /// Reads the environment variable and builds a new ChatClient on every call, using the
    /// profile's model.
    /// </summary>
    private static async Task<string> CompleteAsync(
        FreelanceProfile profile,
        string apiKey,
        string systemPrompt,
        string userPrompt,
        ChatResponseFormat? responseFormat)
    {
        var options = new OpenAIClientOptions();
        var baseUrl = Environment.GetEnvironmentVariable("OPENAI_BASE_URL");

        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            options.Endpoint = new Uri(baseUrl);
        }

        var client = new ChatClient(profile.AiPolicy.Model, new ApiKeyCredential(apiKey), options);

        ChatCompletion completion = await client.CompleteChatAsync(
            [new SystemChatMessage(systemPrompt), new UserChatMessage(userPrompt)],
            new ChatCompletionOptions { ResponseFormat = responseFormat });

        // The reply may come in several content parts, which are joined without a separator; a
        // reply with no parts gives an empty string.
        return string.Concat(completion.Content.Select(part => part.Text));
    }

    private static string DescribeListing(CodeurProject project)
    {
        return
            $"Titre : {project.Title}\n" +
            $"Budget : {project.Budget}\n\n" +
            $"Description :\n{project.Description}\n";
    }

    private static void AppendList(StringBuilder builder, string heading, IEnumerable<string> values)
    {
        // The values are materialized once so the count check and the loop read the same items,
        // even from a lazy Concat.
        var items = values.ToList();

        if (items.Count == 0)
        {
            return;
        }

        builder.Append($"\n{heading} :\n");

        foreach (var item in items)
        {
            builder.Append($"- {item}\n");
        }
    }

    /// <summary>
    /// Adds "src=" with the profile's tracking source, so visits from the reply can be told apart.
    /// </summary>
    private static string AddTrackingSource(string url, string source)
    {
        // A missing URL or a missing source leaves the URL unchanged, so no empty src parameter is
        // added.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(source))
        {
            return url;
        }

        // A URL without a query gets "?src=" and one that already has "?" gets "&src="; a source
        // of "a b" is escaped to "a%20b".
        return url + (url.Contains('?') ? "&" : "?") + "src=" + Uri.EscapeDataString(source);
    }
}
