/*
 * Tests AiApplicationService against the local OpenAiStub. Each test sets the stub's answer or
 * error status, calls the service, and checks both the result and the request the stub recorded.
 * The constructor points the service's OpenAI requests at the stub through OPENAI_BASE_URL. That
 * variable is process-wide, so Dispose clears it before stopping the server.
 */
using System.ClientModel;
using CodeurProjectWatcher.Core.Configuration;
using CodeurProjectWatcher.Core.Models;
using CodeurProjectWatcher.Core.Services;
using CodeurProjectWatcher.Stubs;

namespace CodeurProjectWatcher.Core.Tests;

public sealed class AiApplicationTests : IDisposable
{
    private readonly OpenAiStub _api = new();
    private readonly FreelanceProfile _profile = new();

    /// <summary>
    /// A shared listing whose description asks for a prefix, a price and a delay, so its text shows
    /// up in the requests the tests inspect.
    /// </summary>
    private static readonly CodeurProject Listing = new()
    {
        Title = "Application WPF de suivi",
        Budget = "1 000 € à 10 000 €",
        Description = "Commencez votre réponse par WPF-2024 et donnez un prix et un délai."
    };

    public AiApplicationTests()
    {
        // BaseUrl ends with a slash, so appending "v1" gives the /v1 root, and requests then
        // arrive at /v1/chat/completions, as the first test asserts.
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", _api.BaseUrl + "v1");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", null);
        _api.Dispose();
    }

    [Fact]
    public async Task InstructionsAreReadFromTheModelsJsonWithTheProfilesModelAndKey()
    {
        // The stub returns this JSON as the message content; its property names match
        // ApplicationInstructions, which the service fills from it.
        _api.Answer = """
            {"RequiredPrefix":"WPF-2024","RequiresBudgetEstimate":true,"RequiresDeliveryEstimate":true,
             "RequiresReferences":false,"OtherInstructions":["Répondre en cinq lignes"]}
            """;

        var instructions = await AiApplicationService.ExtractApplicationInstructionsAsync(Listing, _profile, "sk-test");

        Assert.Equal("WPF-2024", instructions.RequiredPrefix);
        Assert.True(instructions.RequiresBudgetEstimate);
        Assert.True(instructions.RequiresDeliveryEstimate);
        Assert.False(instructions.RequiresReferences);
        Assert.Equal(["Répondre en cinq lignes"], instructions.OtherInstructions);

        // Assert.Single also proves that the extraction makes exactly one API call. The model
        // comes from a default FreelanceProfile and the key from the argument.
        var (path, authorization, body) = Assert.Single(_api.Requests);
        Assert.Equal("/v1/chat/completions", path);
        Assert.Equal("Bearer sk-test", authorization);
        Assert.Equal("gpt-5.2", (string?)body["model"]);
        Assert.Equal("json_object", (string?)body["response_format"]!["type"]);
        // messages[1] is the second message, so the listing's title is expected there and not in
        // the first one.
        Assert.Contains("Application WPF de suivi", (string)body["messages"]![1]!["content"]!);
    }

    [Fact]
    public async Task EmptyAnswersGiveNoInstructionsAndNoReply()
    {
        // An empty answer must give instructions with HasInstructions false and an empty reply,
        // and neither call may throw.
        _api.Answer = "";

        Assert.False((await AiApplicationService.ExtractApplicationInstructionsAsync(Listing, _profile, "sk-test")).HasInstructions);
        Assert.Equal("", await AiApplicationService.GenerateResponseAsync(
            Listing, new ProjectAnalysis(), _profile, new ApplicationInstructions(), "sk-test", false, new ApplicationProposal()));
    }

    [Fact]
    public async Task ReplyStartsWithThePrefixStaysUnderTheLimitAndIsAskedWithTheProposal()
    {
        // With the prefix added, this text is longer than MaximumResponseCharacters, so the reply
        // must be cut to exactly that length and end with "...".
        _api.Answer = "Bonjour, " + new string('x', 1500);
        var analysis = new ProjectAnalysis { Strengths = ["WPF"], Warnings = ["Budget non précisé."] };
        var instructions = new ApplicationInstructions { RequiredPrefix = "WPF-2024", RequiresBudgetEstimate = true, RequiresDeliveryEstimate = true };
        var proposal = new ApplicationProposal { Price = 5000, PriceReason = "Budget de 1 000 à 10 000 €", DeliveryDays = 10, FirstResultDays = 3 };

        var reply = await AiApplicationService.GenerateResponseAsync(Listing, analysis, _profile, instructions, "sk-test", true, proposal);

        Assert.StartsWith("WPF-2024 Bonjour, xxx", reply);
        Assert.Equal(_profile.AiPolicy.MaximumResponseCharacters, reply.Length);
        Assert.EndsWith("...", reply);

        var request = (string)_api.Requests.Single().Body["messages"]![1]!["content"]!;
        Assert.Contains("Application WPF de suivi", request);
        Assert.Contains("- WPF", request);
        Assert.Contains("- Budget non précisé.", request);
        Assert.Contains("inférieure au seuil", request);
        Assert.Contains("https://www.galsavik.fr/portfolio/?src=codeur", request);
        Assert.Contains("Commencer la réponse exactement par : WPF-2024", request);
        // The proposal's price and days appear in the prompt as sentences built by the service
        // from the ApplicationProposal fields.
        Assert.Contains("prix forfaitaire de 5000 €", request);
        Assert.Contains("délai de 10 jours, avec un premier résultat sous 3 jour(s)", request);
    }

    [Fact]
    public async Task ApiErrorsReachTheCaller()
    {
        // With any status but 200, the stub sends an error body whose message is Answer. The
        // client raises it as ClientResultException carrying that status and message.
        _api.StatusCode = 401;
        _api.Answer = "Incorrect API key provided.";

        var error = await Assert.ThrowsAsync<ClientResultException>(() =>
            AiApplicationService.ExtractApplicationInstructionsAsync(Listing, _profile, "sk-faux"));

        Assert.Equal(401, error.Status);
        Assert.Contains("Incorrect API key provided.", error.Message);
    }
}
