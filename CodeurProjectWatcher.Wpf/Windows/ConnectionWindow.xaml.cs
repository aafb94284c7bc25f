/*
 * Collects a sign-in e-mail address, a password and a remember choice. OK closes the dialog with
 * true only when both the address and the password are filled in, and the caller then reads the
 * three properties.
 */
using System.Windows;

namespace CodeurProjectWatcher.Wpf.Windows;

/// <summary>
/// Asks for the IONOS sign-in; the caller reads the fields once the dialog closes with true.
/// </summary>
public partial class ConnectionWindow : Window
{
    public ConnectionWindow()
    {
        InitializeComponent();

        Loaded += delegate { TxtEmail.Focus(); };
    }

    public string Email => TxtEmail.Text.Trim();

    public string Password => PwdPassword.Password;

    /// <summary>
    /// IsChecked is a nullable bool, so an unset box counts as false.
    /// </summary>
    public bool RememberPassword => ChkRememberPassword.IsChecked == true;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The address is trimmed by its getter but the password is checked as typed, so a password
        // of only spaces passes while an address of spaces does not.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
        {
            MessageBox.Show(
                this,
                "Saisissez l'adresse e-mail et le mot de passe de la boîte IONOS.",
                "Connexion IONOS",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
