namespace ELDALIA.LORDEBEX.Help.Core.Profiles;

/// <summary>
/// What a program tells the About and Update dialogs about itself.
/// </summary>
public sealed class ApplicationInfoProfile
{
    public ProductInfo Product { get; set; } = new();
}

public sealed class ProductInfo
{
    public string ProductName { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Copyright { get; set; } = "";
    public string Description { get; set; } = "";
    public string DownloadPageUrl { get; set; } = "";
    public string PrivacyPageUrl { get; set; } = "";
    public string EmailContact { get; set; } = "";
}
