/*
 * Switches and a fallback score for judging remote work. All three rules default to on, and the
 * unspecified-remote score defaults to 90.
 */
namespace CodeurProjectWatcher.Core.Configuration;

public sealed class RemotePolicy
{
 public bool RequireFullyRemote { get; set; } = true;
 public bool AssumeRemoteWhenUnspecified { get; set; } = true;
 public bool RejectMandatoryOnSite { get; set; } = true;
 public int UnspecifiedRemoteScore { get; set; } = 90;
}
