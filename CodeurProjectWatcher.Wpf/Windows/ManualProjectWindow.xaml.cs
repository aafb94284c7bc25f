using System.Windows;
using CodeurProjectWatcher.Core.Models;
using CodeurProjectWatcher.Core.Services;

namespace CodeurProjectWatcher.Wpf.Windows;

/// <summary>
/// Builds a project by hand: loaded from its id or URL, or read from the listing's text copied from
/// the site. The fields stay editable, and Project holds the result once the dialog closes with
/// true.
/// </summary>
public partial class ManualProjectWindow : Window
{
    private DateTime? _publishedAt;

    public ManualProjectWindow()
    {
        InitializeComponent();
    }

    public CodeurProject? Project { get; private set; }

    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        BtnLoad.IsEnabled = false;

        try
        {
            CodeurManualProjectLoadResult result =
                await CodeurManualProjectService.LoadAsync(TxtIdOrUrl.Text);

            // A restricted or incomplete page still gives what it shows; the description can then
            // be pasted below.
            FillFields(result.Title, result.Budget, result.PublishedAt, result.Project?.Description);

            if (!result.IsSuccess)
            {
                MessageBox.Show(
                    this,
                    result.Message,
                    "Annonce manuelle",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"Impossible de charger l'annonce.\n\n{ex.Message}",
                "Annonce manuelle",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    private void ParseText_Click(object sender, RoutedEventArgs e)
    {
        ManualProjectImportResult result = ManualProjectTextParser.Parse(TxtRawText.Text);

        FillFields(result.Title, result.Budget, result.PublishedAt, result.Description);
    }

    /// <summary>
    /// Empty values leave the field as it is, so a loaded title is kept when only the description
    /// comes from pasted text.
    /// </summary>
    private void FillFields(string title, string budget, DateTime? publishedAt, string? description)
    {
        if (!string.IsNullOrWhiteSpace(title))
        {
            TxtTitle.Text = title;
        }

        if (!string.IsNullOrWhiteSpace(budget))
        {
            TxtBudget.Text = budget;
        }

        if (publishedAt is not null)
        {
            _publishedAt = publishedAt;
            TxtPublishedAt.Text = $"{publishedAt.Value:dd/MM/yyyy} à {publishedAt.Value:HH:mm}";
        }

        if (!string.IsNullOrWhiteSpace(description))
        {
            TxtDescription.Text = description;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtDescription.Text))
        {
            MessageBox.Show(
                this,
                "La description de l'annonce est vide.",
                "Annonce manuelle",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        Project = new CodeurProject
        {
            Title = TxtTitle.Text.Trim(),
            Url = CodeurManualProjectService.BuildProjectUrl(TxtIdOrUrl.Text) ?? "",
            Owner = "Annonce manuelle",
            OwnerCountry = "",
            Budget = TxtBudget.Text.Trim(),
            Description = TxtDescription.Text.Trim(),
            ReceivedAt = DateTime.Now,
            PublishedAt = _publishedAt
        };

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
