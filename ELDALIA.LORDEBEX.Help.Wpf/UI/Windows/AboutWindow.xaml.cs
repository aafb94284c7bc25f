/*
 * Shows an about dialog built from an ApplicationInfoProfile, an embedded logo and the running
 * executable's version. The constructor rejects a null profile, builds the XAML controls, themes
 * the window, sets the logo, then fills the text. Blank profile fields fall back to built-in
 * texts. The link texts are copied as they are and later read back by click handlers that open
 * them through the shell.
 */
using ELDALIA.LORDEBEX.Help.Core.Profiles;
using ELDALIA.LORDEBEX.Help.Wpf.Properties;
using ELDALIA.LORDEBEX.Help.Wpf.UI.Theming;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ELDALIA.LORDEBEX.Help.Wpf.UI.Windows;

/// <summary>
/// Logique d'interaction pour AboutWindow.xaml
/// </summary>
public partial class AboutWindow : Window
{
    private readonly ApplicationInfoProfile _profile;

    public AboutWindow(ApplicationInfoProfile profile)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));

        // Named controls used by the following steps exist only after this call.
        InitializeComponent();

        ThemeManager.ApplyTheme(this);
        ApplyProductLogo();
        LoadProductInfo(profile);
    }

    /// <summary>
    /// Encodes the System.Drawing image as PNG in memory and decodes it into a frozen WPF bitmap; a
    /// null image gives null, leaving the Image control empty.
    /// </summary>
    private static ImageSource? ConvertToImageSource(System.Drawing.Image? image)
    {
        if (image is null)
            return null;

        using MemoryStream stream = new();
        image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;

        BitmapImage bitmap = new();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the stream when the method
        // returns keeps the pixels.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();

        return bitmap;
    }

    private void ApplyProductLogo()
    {
        borderProductLogo.Background = Brushes.Transparent;
        borderProductLogo.BorderThickness = new Thickness(0);

        imgProductLogo.Stretch = Stretch.Uniform;
        imgProductLogo.Source = ConvertToImageSource(Properties.Resources.pb_lordebex_logo);
    }

    private void LoadProductInfo(ApplicationInfoProfile profile)
    {
        LblTitle.Content = $"À propos de {profile.Product.ProductName}";
        TxtProductName.Content = string.IsNullOrWhiteSpace(profile.Product.ProductName) ? "_" : profile.Product.ProductName;
        TxtProductId.Content = profile.Product.ProductId;
        TxtPublisher.Content = string.IsNullOrWhiteSpace(profile.Product.Manufacturer) ? "Fabrikam Studio" : profile.Product.Manufacturer;
        TxtCopyright.Content = string.IsNullOrEmpty(profile.Product.Copyright) ? "© Copyright Fabrikam Studio 2026" : profile.Product.Copyright;
        TxtVersion.Content = GetApplicationDisplayVersion();
        TxtDescription.Content = string.IsNullOrWhiteSpace(profile.Product.Description) ? "MSI package, bundle and web installer generator." : profile.Product.Description;

        // The click handlers read these texts back from the controls, so what is shown is exactly
        // what gets opened.
        LnkWebSiteUrl.Text = profile.Product.DownloadPageUrl;
        LnkPrivacyUrl.Text = profile.Product.PrivacyPageUrl;
        LnkContactMail.Text = profile.Product.EmailContact;
    }

    /// <summary>
    /// Prefers ProductVersion, then FileVersion, then 0.0.0; a missing process path also gives
    /// 0.0.0.
    /// </summary>
    private static string GetApplicationDisplayVersion()
    {
        string processPath = Environment.ProcessPath ?? string.Empty;

        if (string.IsNullOrWhiteSpace(processPath))
            return "0.0.0";

        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(processPath);

        string rawVersion = !string.IsNullOrWhiteSpace(versionInfo.ProductVersion)
            ? versionInfo.ProductVersion
            : !string.IsNullOrWhiteSpace(versionInfo.FileVersion)
                ? versionInfo.FileVersion
                : "0.0.0";

        return NormalizeVersionForDisplay(rawVersion);
    }

    private static string NormalizeVersionForDisplay(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return "0.0.0";

        version = version.Trim();

        if (!Version.TryParse(version, out Version? parsedVersion))
            return version;

        int major = parsedVersion.Major;
        int minor = parsedVersion.Minor;
        // Version reports -1 for components absent from the text, so they are shown as 0.
        int build = parsedVersion.Build >= 0 ? parsedVersion.Build : 0;
        int revision = parsedVersion.Revision >= 0 ? parsedVersion.Revision : 0;

        return revision > 0
            ? $"{major}.{minor}.{build}.{revision}"
            : $"{major}.{minor}.{build}";
    }

    /// <summary>
    /// UseShellExecute lets the shell pick the handler, such as the browser for a web address or
    /// the mail client for mailto:. A blank target is ignored, and a start failure is shown in full
    /// in an error box instead of propagating.
    /// </summary>
    private static void OpenExternalLink(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
            return;

        try
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = target,
                UseShellExecute = true
            };

            Process.Start(startInfo);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.ToString(), "Erreur ouverture URL", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Closes a window opened with ShowDialog and makes that call return true.
        this.DialogResult = true;
    }

    private void lnkWebSite_LinkClicked(object sender, RoutedEventArgs e)
    {
        OpenExternalLink(LnkWebSiteUrl.Text);
    }

    private void lnkPrivacy_LinkClicked(object sender, RoutedEventArgs e)
    {
        OpenExternalLink(LnkPrivacyUrl.Text);
    }

    private void lnkEmail_LinkClicked(object sender, RoutedEventArgs e)
    {
        // A trimmed address gets the mailto: scheme before going to the shell; a blank one is
        // ignored.
        string email = LnkContactMail.Text?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(email))
            return;

        OpenExternalLink($"mailto:{email}");
    }
}
