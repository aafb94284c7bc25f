/*
 * Shows the outcome of an update check from an UpdateCheckResult, using the ApplicationInfoProfile
 * only for the download page address. The constructor rejects null arguments, builds the controls,
 * themes the window, then fills the labels and picks a status image from the result. The download
 * link and its button are shown only when an update is available and an address exists. The button
 * opens that address through the shell.
 */
using ELDALIA.LORDEBEX.Help.Core.Profiles;
using ELDALIA.LORDEBEX.Help.Core.Services.UpdateChecker;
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
/// Logique d'interaction pour UpdateWindow.xaml
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateCheckResult _result;
    private readonly ApplicationInfoProfile _profile;

    public UpdateWindow(UpdateCheckResult result, ApplicationInfoProfile profile)
    {
        _result = result ?? throw new ArgumentNullException(nameof(result));
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));

        InitializeComponent();

        ThemeManager.ApplyTheme(this);
        LoadUpdateResult();
    }

    private void LoadUpdateResult()
    {
        LblTitle.Content = _result.Title;

        // Missing names or versions show as a dash, while the title and message are shown as
        // given.
        TxtProductName.Content = string.IsNullOrWhiteSpace(_result.ProductName) ? "-" : _result.ProductName;
        TxtCurrentVersion.Content = string.IsNullOrWhiteSpace(_result.LocalVersion) ? "-" : _result.LocalVersion;
        TxtAvailableVersion.Content = string.IsNullOrWhiteSpace(_result.RemoteVersion) ? "-" : _result.RemoteVersion;
        TxtMessage.Content = _result.Message;

        string downloadPageUrl = _profile.Product.DownloadPageUrl;
        LnkDownloadPageText.Text = downloadPageUrl;

        // Both the link text and the button stay collapsed unless an update exists and the address
        // is non-blank.
        bool canOpenDownloadPage = _result.UpdateAvailable && !string.IsNullOrWhiteSpace(downloadPageUrl);

        DownloadPageTextBlock.Visibility = canOpenDownloadPage ? Visibility.Visible : Visibility.Collapsed;
        BtnOpenDownloadPage.Visibility = canOpenDownloadPage ? Visibility.Visible : Visibility.Collapsed;
        ApplyStatusImage();
    }

    /// <summary>
    /// Same PNG round trip as the about window: OnLoad lets the stream be disposed on return, and
    /// Freeze makes the bitmap read-only.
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
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();

        return bitmap;
    }

    private void ApplyStatusImage()
    {
        borderProductLogo.Background = Brushes.Transparent;
        borderProductLogo.BorderThickness = new Thickness(0);

        imgProductLogo.Stretch = Stretch.Uniform;

        // A failed check takes precedence over UpdateAvailable, so the error image shows whatever
        // that flag says. Only the up-to-date branch collapses the image when its resource
        // converts to null.
        if (!_result.Success)
        {
            imgProductLogo.Source = ConvertToImageSource(Properties.Resources.UpdateError);
        }
        else if (_result.UpdateAvailable)
        {
            imgProductLogo.Source = ConvertToImageSource(Properties.Resources.UpdateAvailable);
        }
        else
        {
            imgProductLogo.Source = ConvertToImageSource(Properties.Resources.UpdateOk);

            imgProductLogo.Visibility = imgProductLogo.Source is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void BtnOpenDownloadPage_Click(object sender, RoutedEventArgs e)
    {
        OpenDownloadPage();
    }

    private void OpenDownloadPage()
    {
        // The address is read again from the profile rather than from the link text, and a blank
        // one does nothing.
        string downloadPageUrl = _profile.Product.DownloadPageUrl;

        if (string.IsNullOrWhiteSpace(downloadPageUrl))
            return;

        // UseShellExecute lets the shell open the address in its default handler; failures appear
        // in an error box instead of propagating.
        try
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = downloadPageUrl,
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
}
