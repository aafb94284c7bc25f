// Stand-in for the OpenAI API: answers POST .../chat/completions on 127.0.0.1 in the API's wire
// format with the answer (or the error status) that the test sets, and keeps every request it got.
// No package can stand in for the model itself, so the answer is always the test's own.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace CodeurProjectWatcher.Stubs;

public sealed class OpenAiStub : LocalHttpServer
{
    public string Answer { get; set; } = "";

    /// <summary>Any status but 200 is answered with the API's error body.</summary>
    public int StatusCode { get; set; } = 200;

    public ConcurrentQueue<(string Path, string Authorization, JsonNode Body)> Requests { get; } = new();

    protected override (int, string, string) Handle(string method, string pathAndQuery, string authorization, string body)
    {
        if (method != "POST" || !pathAndQuery.EndsWith("/chat/completions"))
            return (404, "application/json", """{"error":{"message":"Unknown route","type":"invalid_request_error"}}""");

        var request = JsonNode.Parse(body)!;
        Requests.Enqueue((pathAndQuery, authorization, request));

        if (StatusCode != 200)
        {
            var error = new JsonObject
            {
                ["error"] = new JsonObject { ["message"] = Answer, ["type"] = "invalid_request_error", ["code"] = "stub_error" }
            };
            return (StatusCode, "application/json", error.ToJsonString());
        }

        var completion = new JsonObject
        {
            ["id"] = "chatcmpl-" + Requests.Count,
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = request["model"]?.GetValue<string>(),
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = Answer, ["refusal"] = null },
                ["finish_reason"] = "stop"
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = 0, ["completion_tokens"] = 0, ["total_tokens"] = 0 }
        };
        return (200, "application/json", completion.ToJsonString());
    }
}
