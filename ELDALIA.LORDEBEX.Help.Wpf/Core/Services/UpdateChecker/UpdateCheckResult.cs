namespace ELDALIA.LORDEBEX.Help.Core.Services.UpdateChecker;

/// <summary>
/// The outcome of an update check, as the Update dialog shows it; Success is false when the check
/// itself failed.
/// </summary>
public sealed class UpdateCheckResult
{
    public string Title { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string LocalVersion { get; set; } = "";
    public string RemoteVersion { get; set; } = "";
    public string Message { get; set; } = "";
    public bool UpdateAvailable { get; set; }
    public bool Success { get; set; }
}
