/*
 * Takes an OpenAI API key from a password box and passes it to CredentialService.Save, together
 * with the credential target from the profile's AI policy and "OpenAI". The dialog closes with
 * true only after a non-empty key was saved. On an empty key or a failed save, it shows a message
 * and stays open.
 */
using System.Windows;
using CodeurProjectWatcher.Core.Configuration;
using CodeurProjectWatcher.Wpf.Services;

namespace CodeurProjectWatcher.Wpf.Windows;

/// <summary>
/// Stores the OpenAI key in the Windows Credential Manager under the profile's credential target.
/// </summary>
public partial class OpenAiKeyWindow : Window
{
    private readonly FreelanceProfile _profile;

    public OpenAiKeyWindow(FreelanceProfile profile)
    {
        InitializeComponent();

        _profile = profile;

        Loaded += delegate { PwdApiKey.Focus(); };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The key is trimmed first, so a key pasted with a trailing line break is stored without
        // it, and a key of only spaces is refused.
        var apiKey = PwdApiKey.Password.Trim();

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            MessageBox.Show(
                this,
                "La clé OpenAI est vide.",
                "Paramètres IA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Save reports failure by returning false. Returning here without setting DialogResult
        // leaves the window open, so the user can retry or cancel.
        if (!CredentialService.Save(_profile.AiPolicy.CredentialTarget, "OpenAI", apiKey))
        {
            MessageBox.Show(
                this,
                "La clé OpenAI n'a pas pu être enregistrée dans Windows.",
                "Paramètres IA",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return;
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
