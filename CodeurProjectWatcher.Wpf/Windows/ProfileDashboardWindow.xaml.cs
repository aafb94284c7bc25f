/*
 * Edits a FreelanceProfile in a modal WPF dialog. LoadProfile copies the profile's fields and its
 * scoring, remote and AI policies into text boxes, sliders and check boxes. It also turns the
 * skill, synergy and incompatible-technology lists into editable row objects, held in observable
 * collections bound to three data grids. Save_Click parses and checks the scalar fields and writes
 * them into the same profile instance, then rebuilds the three rule lists from the rows, stopping
 * at the first invalid row, and persists through FreelanceProfileService before closing with a
 * true DialogResult. SaveAsDefaults_Click raises a one-shot flag and reuses Save_Click, so a
 * successful save also exports the profile to a default JSON file found by walking up from the
 * application folder. RestoreDefaults_Click copies a default profile into the instance and reloads
 * the controls.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using CodeurProjectWatcher.Core.Configuration;

namespace CodeurProjectWatcher.Wpf.Windows;

public partial class ProfileDashboardWindow : Window
{
    /// <summary>
    /// Saving and restoring write straight into this instance rather than into a copy, so the
    /// caller's object holds whatever values were last assigned here.
    /// </summary>
    private readonly FreelanceProfile _profile;
    /// <summary>
    /// One-shot flag set by SaveAsDefaults_Click, then read and cleared at the very start of
    /// Save_Click, so only the save that follows the "save as default" click exports the default
    /// file.
    /// </summary>
    private bool _saveAsDefaultRequested;

    /// <summary>
    /// The skills grid is bound to this collection; Save_Click rebuilds _profile.Skills from these
    /// rows, so rows added or deleted here reach the profile only when a save gets past every
    /// check.
    /// </summary>
    private readonly ObservableCollection<SkillDashboardItem> _skills = [];
    /// <summary>
    /// Rows for the synergies grid; converted back to SkillSynergyRule objects only on save, after
    /// the skill rows.
    /// </summary>
    private readonly ObservableCollection<SynergyDashboardItem> _synergies = [];
    /// <summary>
    /// Rows for the incompatible-technologies grid; converted back to IncompatibleTechnologyRule
    /// objects only on save, after the synergies.
    /// </summary>
    private readonly ObservableCollection<IncompatibleTechnologyDashboardItem> _incompatibleTechnologies = [];

    /// <summary>
    /// InitializeComponent must run first because LoadProfile writes to the named controls it
    /// creates.
    /// </summary>
    public ProfileDashboardWindow(FreelanceProfile profile)
    {
        InitializeComponent();

        _profile = profile;

        LoadProfile();
    }

    /// <summary>
    /// Copies every editable profile value into the controls and rebuilds the three row collections
    /// from the profile's lists; it runs at construction and again after a restore, which is why
    /// each collection is cleared before it is refilled.
    /// </summary>
    private void LoadProfile()
    {
        TxtProfileName.Text = _profile.Name;
        TxtWebsite.Text = _profile.Website;
        TxtPortfolio.Text = _profile.PortfolioUrl;
        TxtTrackingSource.Text = _profile.TrackingSource;

        SldMinimumTechnicalScore.Value = _profile.MinimumTechnicalScore;
        // The label mirrors the slider as "value / 100", e.g. a score of 60 shows "60 / 100".
        TxtMinimumTechnicalScore.Text = $"{_profile.MinimumTechnicalScore} / 100";

        // The "0.00" format follows the current culture, so a weight of 0.5 may show as "0,50" on
        // a French system; TryParseDouble accepts either separator when reading it back.
        TxtTechnicalWeight.Text = _profile.ScoringPolicy.TechnicalWeight.ToString("0.00");
        TxtCommercialWeight.Text = _profile.ScoringPolicy.CommercialWeight.ToString("0.00");
        TxtRemoteWeight.Text = _profile.ScoringPolicy.RemoteWeight.ToString("0.00");

        TxtVeryHighPriority.Text = _profile.ScoringPolicy.VeryHighPriorityScore.ToString();
        TxtHighPriority.Text = _profile.ScoringPolicy.HighPriorityScore.ToString();
        TxtReviewScore.Text = _profile.ScoringPolicy.ReviewScore.ToString();

        TxtStrongTechnicalScore.Text = _profile.ScoringPolicy.StrongTechnicalScore.ToString();
        TxtWeakCommercialScore.Text = _profile.ScoringPolicy.WeakCommercialScore.ToString();

        TxtAiModel.Text = _profile.AiPolicy.Model;
        TxtMaximumCharacters.Text = _profile.AiPolicy.MaximumResponseCharacters.ToString();
        TxtPreferredMaximumCharacters.Text = _profile.AiPolicy.PreferredMaximumCharacters.ToString();

        ChkRequireFullyRemote.IsChecked = _profile.RemotePolicy.RequireFullyRemote;
        ChkAssumeRemoteWhenUnspecified.IsChecked = _profile.RemotePolicy.AssumeRemoteWhenUnspecified;
        ChkRejectMandatoryOnSite.IsChecked = _profile.RemotePolicy.RejectMandatoryOnSite;

        SldUnspecifiedRemoteScore.Value = _profile.RemotePolicy.UnspecifiedRemoteScore;
        TxtUnspecifiedRemoteScore.Text = $"{_profile.RemotePolicy.UnspecifiedRemoteScore} / 100";

        // The label truncates the slider's double value to an int, e.g. 72.8 shows "72 / 100",
        // which is the same truncation Save_Click applies when it stores the value.
        SldUnspecifiedRemoteScore.ValueChanged += delegate
        {
            TxtUnspecifiedRemoteScore.Text = $"{(int)SldUnspecifiedRemoteScore.Value} / 100";
        };

        SldMinimumTechnicalScore.ValueChanged += delegate
        {
            TxtMinimumTechnicalScore.Text = $"{(int)SldMinimumTechnicalScore.Value} / 100";
        };

        // Cleared first so that a reload after a restore replaces the rows instead of appending to
        // them.
        _skills.Clear();

        foreach (var skill in _profile.Skills)
        {
            // Keywords are joined with " ; " into one editable string; Save_Click splits on ';'
            // and trims each entry, so ["wpf", "xaml"] becomes "wpf ; xaml" and comes back as the
            // same two keywords.
            _skills.Add(new SkillDashboardItem
            {
                Name = skill.Name,
                Weight = skill.Weight,
                KeywordsText = string.Join(" ; ", skill.Keywords)
            });
        }

        // The grid keeps the same collection instance, and ObservableCollection change
        // notifications keep it in step with later Add and Remove calls.
        DgSkills.ItemsSource = _skills;

        _synergies.Clear();

        foreach (var synergy in _profile.SkillSynergies)
        {
            // Required skill names are joined the same way; on save each one must match, ignoring
            // case, the name of a skill row that passed validation.
            _synergies.Add(new SynergyDashboardItem
            {
                Name = synergy.Name,
                Bonus = synergy.Bonus,

                RequiredSkillsText = string.Join(
                    " ; ",
                    synergy.RequiredSkills)
            });
        }

        DgSynergies.ItemsSource = _synergies;

        _incompatibleTechnologies.Clear();

        foreach (var technology in _profile.IncompatibleTechnologies)
        {
            // Penalty and BlockingWhenRequired are copied unchanged; keywords are joined with " ;
            // " as for skills.
            _incompatibleTechnologies.Add(new IncompatibleTechnologyDashboardItem
            {
                Name = technology.Name,
                Penalty = technology.Penalty,
                BlockingWhenRequired = technology.BlockingWhenRequired,
                KeywordsText = string.Join(" ; ", technology.Keywords)
            });
        }

        DgIncompatibleTechnologies.ItemsSource = _incompatibleTechnologies;
    }

    /// <summary>
    /// Checks run in a fixed order. Each numeric box is parsed in turn, and the first failure shows
    /// a message, focuses that box and returns. Next come the cross-field checks on the weight sum
    /// and the character limits, then the scalar values are written to _profile, and last the grid
    /// rows are checked and converted. It is async void because it is an event handler, and
    /// failures while building or saving are caught inside.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The flag is captured and reset before any early return, so a "save as default" attempt
        // that fails validation does not make the next ordinary Save export the default file.
        var saveAsDefault = _saveAsDefaultRequested;
        _saveAsDefaultRequested = false;

        // Weights go through TryParseDouble so that both "0,40" and "0.40" are accepted.
        if (!TryParseDouble(TxtTechnicalWeight.Text, out var technicalWeight))
        {
            ShowInvalidValue(TxtTechnicalWeight, "Le poids technique n'est pas valide.");
            return;
        }

        // int.TryParse rejects decimals and surrounding letters, e.g. "70.5" or "70%" both fail
        // here.
        if (!int.TryParse(TxtStrongTechnicalScore.Text, out var strongTechnicalScore))
        {
            ShowInvalidValue(
                TxtStrongTechnicalScore,
                "Le seuil de forte adéquation technique n'est pas valide.");

            return;
        }

        if (!int.TryParse(TxtWeakCommercialScore.Text, out var weakCommercialScore))
        {
            ShowInvalidValue(
                TxtWeakCommercialScore,
                "Le seuil de faible score commercial n'est pas valide.");

            return;
        }

        // Inclusive range 0..100: 0 and 100 pass, while -1 or 101 stop the save. This check runs
        // before the remaining fields are parsed.
        if (strongTechnicalScore < 0 ||
            strongTechnicalScore > 100 ||
            weakCommercialScore < 0 ||
            weakCommercialScore > 100)
        {
            MessageBox.Show(
                this,
                "Les seuils de scoring doivent être compris entre 0 et 100.",
                "Scoring",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        if (!TryParseDouble(TxtCommercialWeight.Text, out var commercialWeight))
        {
            ShowInvalidValue(TxtCommercialWeight, "Le poids commercial n'est pas valide.");
            return;
        }

        if (!TryParseDouble(TxtRemoteWeight.Text, out var remoteWeight))
        {
            ShowInvalidValue(TxtRemoteWeight, "Le poids télétravail n'est pas valide.");
            return;
        }

        if (!int.TryParse(TxtVeryHighPriority.Text, out var veryHighPriority))
        {
            ShowInvalidValue(TxtVeryHighPriority, "Le seuil de très haute priorité n'est pas valide.");
            return;
        }

        if (!int.TryParse(TxtHighPriority.Text, out var highPriority))
        {
            ShowInvalidValue(TxtHighPriority, "Le seuil de priorité n'est pas valide.");
            return;
        }

        if (!int.TryParse(TxtReviewScore.Text, out var reviewScore))
        {
            ShowInvalidValue(TxtReviewScore, "Le seuil d'étude n'est pas valide.");
            return;
        }

        if (!int.TryParse(TxtMaximumCharacters.Text, out var maximumCharacters))
        {
            ShowInvalidValue(TxtMaximumCharacters, "La limite absolue de caractères n'est pas valide.");
            return;
        }

        if (!int.TryParse(TxtPreferredMaximumCharacters.Text, out var preferredMaximumCharacters))
        {
            ShowInvalidValue(TxtPreferredMaximumCharacters, "La limite préférée de caractères n'est pas valide.");
            return;
        }

        // The 0.001 tolerance absorbs floating-point rounding, so 0.5 + 0.3 + 0.2 passes even if
        // the sum is not exactly 1.0; 0.5 + 0.3 + 0.3 sums to 1.1 and is rejected, with the
        // message showing "1.10".
        var totalWeight = technicalWeight + commercialWeight + remoteWeight;

        if (Math.Abs(totalWeight - 1.0) > 0.001)
        {
            MessageBox.Show(
                this,
                "La somme des pondérations doit être égale à 1,00.\n\n" +
                $"Valeur actuelle : {totalWeight:0.00}",
                "Profil",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Equal limits pass; e.g. preferred 800 with absolute 1000 is accepted, while preferred
        // 1200 with absolute 1000 is rejected.
        if (preferredMaximumCharacters > maximumCharacters)
        {
            MessageBox.Show(
                this,
                "La limite préférée ne peut pas être supérieure à la limite absolue.",
                "Profil",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Scalar values are written to _profile here, before any grid row is checked: text is
        // trimmed and slider values are truncated to int.
        _profile.Name = TxtProfileName.Text.Trim();
        _profile.Website = TxtWebsite.Text.Trim();
        _profile.PortfolioUrl = TxtPortfolio.Text.Trim();
        _profile.TrackingSource = TxtTrackingSource.Text.Trim();
        _profile.MinimumTechnicalScore = (int)SldMinimumTechnicalScore.Value;

        _profile.ScoringPolicy.TechnicalWeight = technicalWeight;
        _profile.ScoringPolicy.CommercialWeight = commercialWeight;
        _profile.ScoringPolicy.RemoteWeight = remoteWeight;

        _profile.ScoringPolicy.VeryHighPriorityScore = veryHighPriority;
        _profile.ScoringPolicy.HighPriorityScore = highPriority;
        _profile.ScoringPolicy.ReviewScore = reviewScore;

        _profile.ScoringPolicy.StrongTechnicalScore = strongTechnicalScore;
        _profile.ScoringPolicy.WeakCommercialScore = weakCommercialScore;

        // IsChecked is a nullable bool; comparing with true stores false for both unchecked and
        // indeterminate.
        _profile.RemotePolicy.RequireFullyRemote = ChkRequireFullyRemote.IsChecked == true;
        _profile.RemotePolicy.AssumeRemoteWhenUnspecified = ChkAssumeRemoteWhenUnspecified.IsChecked == true;
        _profile.RemotePolicy.RejectMandatoryOnSite = ChkRejectMandatoryOnSite.IsChecked == true;
        _profile.RemotePolicy.UnspecifiedRemoteScore = (int)SldUnspecifiedRemoteScore.Value;

        _profile.AiPolicy.Model = TxtAiModel.Text.Trim();
        _profile.AiPolicy.MaximumResponseCharacters = maximumCharacters;
        _profile.AiPolicy.PreferredMaximumCharacters = preferredMaximumCharacters;

        // The check boxes and slider are reset from the values just stored, so an indeterminate
        // check box now shows as unchecked.
        ChkRequireFullyRemote.IsChecked = _profile.RemotePolicy.RequireFullyRemote;
        ChkAssumeRemoteWhenUnspecified.IsChecked = _profile.RemotePolicy.AssumeRemoteWhenUnspecified;
        ChkRejectMandatoryOnSite.IsChecked = _profile.RemotePolicy.RejectMandatoryOnSite;

        SldUnspecifiedRemoteScore.Value = _profile.RemotePolicy.UnspecifiedRemoteScore;
        TxtUnspecifiedRemoteScore.Text = $"{_profile.RemotePolicy.UnspecifiedRemoteScore} / 100";

        SldUnspecifiedRemoteScore.ValueChanged += delegate
        {
            TxtUnspecifiedRemoteScore.Text = $"{(int)SldUnspecifiedRemoteScore.Value} / 100";
        };

        // Everything from here through the export is inside the try: a thrown exception shows an
        // error and keeps the dialog open, and a validation return also leaves it open.
        try
        {
            // Rules are collected in a new list and assigned only after every skill row passes, so
            // a bad row leaves _profile.Skills as it was.
            var skills = new List<SkillRule>();

            foreach (var skillItem in _skills)
            {
                // Names are stored trimmed; an all-space name trims to empty and is rejected
                // below.
                var name = skillItem.Name.Trim();

                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show(
                        this,
                        "Une compétence possède un nom vide.",
                        "Compétences",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // Inclusive range 0..100, checked on the int bound to the grid cell.
                if (skillItem.Weight is < 0 or > 100)
                {
                    MessageBox.Show(
                        this,
                        $"Le poids de \"{name}\" doit être compris entre 0 et 100.",
                        "Compétences",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // Entries are trimmed, empty ones are dropped, and duplicates that differ only in
                // case are removed, keeping the first spelling; e.g. "C# ; c# ; ; .NET" gives
                // ["C#", ".NET"].
                var keywords = skillItem.KeywordsText
                    .Split(';',
                        StringSplitOptions.TrimEntries |
                        StringSplitOptions.RemoveEmptyEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Text made only of separators or spaces leaves no keywords and is rejected.
                if (keywords.Count == 0)
                {
                    MessageBox.Show(
                        this,
                        $"La compétence \"{name}\" ne possède aucun mot-clé.",
                        "Compétences",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                skills.Add(new SkillRule
                {
                    Name = name,
                    Weight = skillItem.Weight,
                    Keywords = keywords
                });
            }

            // Assigned before the synergies are processed; the synergy checks below read the local
            // skills list, not the profile.
            _profile.Skills = skills;

            // Synergies are validated after skills so that their references are checked against
            // the new skill list, including rows added or renamed in this session.
            var synergies = new List<SkillSynergyRule>();

            foreach (var synergyItem in _synergies)
            {
                var name = synergyItem.Name.Trim();

                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show(
                        this,
                        "Une synergie possède un nom vide.",
                        "Synergies",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                if (synergyItem.Bonus is < 0 or > 100)
                {
                    MessageBox.Show(
                        this,
                        $"Le bonus de \"{name}\" doit être compris entre 0 et 100.",
                        "Synergies",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                var requiredSkills = synergyItem.RequiredSkillsText
                    .Split(';',
                        StringSplitOptions.TrimEntries |
                        StringSplitOptions.RemoveEmptyEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The count is taken after duplicate removal, so "SQL ; sql" yields a single entry
                // and is rejected.
                if (requiredSkills.Count < 2)
                {
                    MessageBox.Show(
                        this,
                        $"La synergie \"{name}\" doit contenir au moins deux compétences.",
                        "Synergies",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                foreach (var requiredSkill in requiredSkills)
                {
                    // Matching ignores case, so "wpf" finds a skill named "WPF"; the required name
                    // is still stored as typed.
                    var exists = skills.Any(skill =>
                        string.Equals(skill.Name, requiredSkill, StringComparison.OrdinalIgnoreCase));

                    if (!exists)
                    {
                        MessageBox.Show(
                            this,
                            $"La synergie \"{name}\" fait référence à une compétence inexistante :\n\n{requiredSkill}",
                            "Synergies",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        return;
                    }
                }

                synergies.Add(new SkillSynergyRule
                {
                    Name = name,
                    Bonus = synergyItem.Bonus,
                    RequiredSkills = requiredSkills
                });
            }

            _profile.SkillSynergies = synergies;

            // Same pattern as skills: build a new list, reject the first bad row, assign only when
            // all pass.
            var incompatibleTechnologies = new List<IncompatibleTechnologyRule>();

            foreach (var technologyItem in _incompatibleTechnologies)
            {
                var name = technologyItem.Name.Trim();

                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show(
                        this,
                        "Une technologie incompatible possède un nom vide.",
                        "Technologies incompatibles",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // Inclusive range 0..100 for the penalty.
                if (technologyItem.Penalty is < 0 or > 100)
                {
                    MessageBox.Show(
                        this,
                        $"La pénalité de \"{name}\" doit être comprise entre 0 et 100.",
                        "Technologies incompatibles",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                var keywords = technologyItem.KeywordsText
                    .Split(';',
                        StringSplitOptions.TrimEntries |
                        StringSplitOptions.RemoveEmptyEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (keywords.Count == 0)
                {
                    MessageBox.Show(
                        this,
                        $"La technologie \"{name}\" ne possède aucun mot-clé.",
                        "Technologies incompatibles",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                incompatibleTechnologies.Add(new IncompatibleTechnologyRule
                {
                    Name = name,
                    Penalty = technologyItem.Penalty,
                    BlockingWhenRequired = technologyItem.BlockingWhenRequired,
                    Keywords = keywords
                });
            }

            _profile.IncompatibleTechnologies = incompatibleTechnologies;

            // Persistence happens only after all three lists are assigned; if SaveAsync throws,
            // the catch shows the message and the dialog stays open.
            await FreelanceProfileService.SaveAsync(_profile);

            // The export runs only after the normal save succeeded; if the default file cannot be
            // found or written, the profile is already saved but the dialog stays open with the
            // error.
            if (saveAsDefault)
            {
                // Throws InvalidOperationException when the default file is not found, which the
                // catch below reports.
                var defaultProfileSourcePath =
                    GetDefaultProfileSourcePath();

                await FreelanceProfileService.ExportDefaultProfileAsync(
                    _profile,
                    defaultProfileSourcePath);

                MessageBox.Show(
                    this,
                    "Le profil actuel est maintenant enregistré comme profil par défaut.\n\n" +
                    "Il sera embarqué lors de la prochaine compilation.",
                    "Profil par défaut",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Setting DialogResult to true closes the dialog and reports success to the caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"Impossible d'enregistrer le profil.\n\n{ex.Message}",
                "Profil",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Walks up from AppContext.BaseDirectory, testing each ancestor for
    /// CodeurProjectWatcher.Core/Configuration/Defaults/freelance-profile.default.json and
    /// returning the first match. For example, starting under a build output folder, it climbs
    /// until it reaches the folder that holds the Core project. Past the filesystem root, Parent is
    /// null, the loop ends and an InvalidOperationException is thrown.
    /// </summary>
    private static string GetDefaultProfileSourcePath()
    {
        for (
            var current = new DirectoryInfo(AppContext.BaseDirectory);
            current is not null;
            current = current.Parent!)
        {
            var candidate = Path.Combine(
                current.FullName,
                "CodeurProjectWatcher.Core",
                "Configuration",
                "Defaults",
                "freelance-profile.default.json");

            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new InvalidOperationException(
            "Impossible de retrouver le fichier source " +
            "freelance-profile.default.json dans le projet Core.");
    }

    /// <summary>
    /// Adds a row with a placeholder name, penalty 10, not blocking and no keywords; saving rejects
    /// it until keywords are entered. Selecting and scrolling puts the new row in view for editing.
    /// </summary>
    private void AddIncompatibleTechnology_Click(object sender, RoutedEventArgs e)
    {
        var item = new IncompatibleTechnologyDashboardItem
        {
            Name = "Nouvelle technologie",
            Penalty = 10,
            BlockingWhenRequired = false,
            KeywordsText = ""
        };

        _incompatibleTechnologies.Add(item);

        DgIncompatibleTechnologies.SelectedItem = item;
        DgIncompatibleTechnologies.ScrollIntoView(item);
    }

    /// <summary>
    /// Acts only on a selected row and asks for confirmation; with no selection it does nothing.
    /// The removal reaches the profile only on a later successful save.
    /// </summary>
    private void DeleteIncompatibleTechnology_Click(object sender, RoutedEventArgs e)
    {
        if (DgIncompatibleTechnologies.SelectedItem
            is not IncompatibleTechnologyDashboardItem item)
        {
            return;
        }

        var result = MessageBox.Show(
            this,
            $"Supprimer la règle \"{item.Name}\" ?",
            "Technologies incompatibles",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        _incompatibleTechnologies.Remove(item);
    }

    /// <summary>
    /// Closes the dialog with a false result. Values already written to _profile by an earlier
    /// failed save attempt stay in that object; the caller then reloads the saved profile.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Commas are turned into dots and the text is parsed with the invariant culture, so "0,35" and
    /// "0.35" both give 0.35. NumberStyles.Float allows a sign, a decimal point and an exponent but
    /// no thousands separators, so "1,000.5" becomes "1.000.5" and fails.
    /// </summary>
    private static bool TryParseDouble(string text, out double value)
    {
        return double.TryParse(
            text.Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// After the warning, focus moves to the faulty box and its text is selected so the user can
    /// type over it at once.
    /// </summary>
    private void ShowInvalidValue(TextBox textBox, string message)
    {
        MessageBox.Show(
            this,
            message,
            "Profil",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        textBox.Focus();
        textBox.SelectAll();
    }

    /// <summary>
    /// Adds a row with a placeholder name, weight 10 and no keywords; saving rejects it until at
    /// least one keyword is entered.
    /// </summary>
    private void AddSkill_Click(object sender, RoutedEventArgs e)
    {
        var item = new SkillDashboardItem
        {
            Name = "Nouvelle compétence",
            Weight = 10,
            KeywordsText = ""
        };

        _skills.Add(item);

        DgSkills.SelectedItem = item;
        DgSkills.ScrollIntoView(item);
    }

    /// <summary>
    /// Acts only on a selected row and asks for confirmation; synergies that still name the removed
    /// skill will fail the reference check on save.
    /// </summary>
    private void DeleteSkill_Click(object sender, RoutedEventArgs e)
    {
        if (DgSkills.SelectedItem is not SkillDashboardItem item)
        {
            return;
        }

        var result = MessageBox.Show(
            this,
            $"Supprimer la compétence \"{item.Name}\" ?",
            "Compétences",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        _skills.Remove(item);
    }

    /// <summary>
    /// A new synergy needs at least two distinct required skill names, each matching an existing
    /// skill, before it can be saved.
    /// </summary>
    private void AddSynergy_Click(object sender, RoutedEventArgs e)
    {
        var item = new SynergyDashboardItem
        {
            Name = "Nouvelle synergie",
            Bonus = 10,
            RequiredSkillsText = ""
        };

        _synergies.Add(item);

        DgSynergies.SelectedItem = item;
        DgSynergies.ScrollIntoView(item);
    }

    /// <summary>
    /// Acts only on a selected row and asks for confirmation; the removal reaches the profile only
    /// on a later successful save.
    /// </summary>
    private void DeleteSynergy_Click(object sender, RoutedEventArgs e)
    {
        if (DgSynergies.SelectedItem is not SynergyDashboardItem item)
        {
            return;
        }

        var result = MessageBox.Show(
            this,
            $"Supprimer la synergie \"{item.Name}\" ?",
            "Synergies",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        _synergies.Remove(item);
    }

    /// <summary>
    /// After confirmation, gets a default profile from FreelanceProfileService and copies each of
    /// its values into the existing instance, so the caller's reference stays valid, then reloads
    /// the controls from it. A failure is reported and leaves the controls unchanged.
    /// </summary>
    private async void RestoreDefaults_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            this,
            "Restaurer toutes les valeurs du profil par défaut ?\n\n" +
            "Les modifications actuelles seront remplacées.",
            "Profil",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var defaultProfile =
                await FreelanceProfileService.ResetToDefaultAsync();

            _profile.Name = defaultProfile.Name;
            _profile.Website = defaultProfile.Website;
            _profile.PortfolioUrl = defaultProfile.PortfolioUrl;
            _profile.TrackingSource = defaultProfile.TrackingSource;
            _profile.MinimumTechnicalScore = defaultProfile.MinimumTechnicalScore;

            _profile.ScoringPolicy.TechnicalWeight =
                defaultProfile.ScoringPolicy.TechnicalWeight;

            _profile.ScoringPolicy.CommercialWeight =
                defaultProfile.ScoringPolicy.CommercialWeight;

            _profile.ScoringPolicy.RemoteWeight =
                defaultProfile.ScoringPolicy.RemoteWeight;

            _profile.ScoringPolicy.VeryHighPriorityScore =
                defaultProfile.ScoringPolicy.VeryHighPriorityScore;

            _profile.ScoringPolicy.HighPriorityScore =
                defaultProfile.ScoringPolicy.HighPriorityScore;

            _profile.ScoringPolicy.ReviewScore =
                defaultProfile.ScoringPolicy.ReviewScore;

            _profile.ScoringPolicy.StrongTechnicalScore =
                defaultProfile.ScoringPolicy.StrongTechnicalScore;

            _profile.ScoringPolicy.WeakCommercialScore =
                defaultProfile.ScoringPolicy.WeakCommercialScore;

            _profile.RemotePolicy.RequireFullyRemote =
                defaultProfile.RemotePolicy.RequireFullyRemote;

            _profile.RemotePolicy.AssumeRemoteWhenUnspecified =
                defaultProfile.RemotePolicy.AssumeRemoteWhenUnspecified;

            _profile.RemotePolicy.RejectMandatoryOnSite =
                defaultProfile.RemotePolicy.RejectMandatoryOnSite;

            _profile.RemotePolicy.UnspecifiedRemoteScore =
                defaultProfile.RemotePolicy.UnspecifiedRemoteScore;

            // Enabled and CredentialTarget have no control in this window; they are set here, but
            // Save_Click never writes them.
            _profile.AiPolicy.Enabled = defaultProfile.AiPolicy.Enabled;
            _profile.AiPolicy.Model = defaultProfile.AiPolicy.Model;

            _profile.AiPolicy.MaximumResponseCharacters =
                defaultProfile.AiPolicy.MaximumResponseCharacters;

            _profile.AiPolicy.PreferredMaximumCharacters =
                defaultProfile.AiPolicy.PreferredMaximumCharacters;

            _profile.AiPolicy.CredentialTarget =
                defaultProfile.AiPolicy.CredentialTarget;

            // The default profile's list instances are assigned directly; LoadProfile then builds
            // new rows from them.
            _profile.Skills =
                defaultProfile.Skills;

            _profile.SkillSynergies =
                defaultProfile.SkillSynergies;

            _profile.IncompatibleTechnologies =
                defaultProfile.IncompatibleTechnologies;

            // Reloading rebuilds the row collections and re-reads every control value from the
            // restored profile.
            LoadProfile();

            MessageBox.Show(
                this,
                "Le profil par défaut a été restauré.",
                "Profil",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"Impossible de restaurer le profil par défaut.\n\n{ex.Message}",
                "Profil",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Calls Save_Click directly after raising the flag. Because Save_Click is async void, this
    /// returns at its first await, and any error is handled inside Save_Click.
    /// </summary>
    private void SaveAsDefaults_Click(object sender, RoutedEventArgs e)
    {
        _saveAsDefaultRequested = true;

        Save_Click(sender, e);
    }

    /// <summary>
    /// Editable row for one synergy; RequiredSkillsText holds skill names separated by ';'. The
    /// string properties default to empty so that Trim and Split in Save_Click work on rows created
    /// without values.
    /// </summary>
    internal sealed class SynergyDashboardItem
    {
        public string Name { get; set; } = "";
        public int Bonus { get; set; }
        public string RequiredSkillsText { get; set; } = "";
    }

    /// <summary>
    /// Editable row for one skill; KeywordsText holds keywords separated by ';' and Weight must be
    /// 0..100 to save.
    /// </summary>
    internal sealed class SkillDashboardItem
    {
        public string Name { get; set; } = "";
        public int Weight { get; set; }
        public string KeywordsText { get; set; } = "";
    }

    /// <summary>
    /// Editable row for one incompatible technology; KeywordsText holds keywords separated by ';'
    /// and Penalty must be 0..100 to save.
    /// </summary>
    internal sealed class IncompatibleTechnologyDashboardItem
    {
        public string Name { get; set; } = "";
        public int Penalty { get; set; }
        public bool BlockingWhenRequired { get; set; }
        public string KeywordsText { get; set; } = "";
    }
}
