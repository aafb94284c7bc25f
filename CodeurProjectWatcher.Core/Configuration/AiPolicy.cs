/*
 * Settings for AI-written text: an on/off switch, a model name, two response length limits and a
 * credential target name.
 */
namespace CodeurProjectWatcher.Core.Configuration;

public sealed class AiPolicy
{
 public bool Enabled { get; set; } = true;
 public string Model { get; set; } = "gpt-5.2";
 public int MaximumResponseCharacters { get; set; } = 1000;
 public int PreferredMaximumCharacters { get; set; } = 900;
 public string CredentialTarget { get; set; } = "CodeurProjectWatcher.OpenAI";
}
