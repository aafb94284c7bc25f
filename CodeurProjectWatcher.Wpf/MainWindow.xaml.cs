/*
 * Runs the main window of a tool that collects freelance project listings from a mail watcher and
 * an RSS watcher, shows them one at a time with a scored analysis, and drafts a reply for each.
 * Both watchers raise events that are marshalled to the UI thread and passed to AddProjectToQueue,
 * which drops repeats by key, queues the rest and shows the next listing when nothing is on
 * screen. Displaying a listing runs the scoring service, fills the score panels and starts a
 * reply: a local draft first, then optionally an AI-generated text that replaces it. The displayed
 * listing and the queue are saved as listings are queued or advanced, and restored on load. The
 * freelance profile must be loaded before any listing is shown, because scoring reads it, and a
 * listing that scores high enough also plays a two-tone sound and shows a toast.
 */
using System.IO;
using System.Net.Http;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using CodeurProjectWatcher.Core.Models;
using CodeurProjectWatcher.Core.Services;
using CodeurProjectWatcher.Core.Configuration;
using CodeurProjectWatcher.Wpf.Services;
using CodeurProjectWatcher.Wpf.Windows;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CodeurProjectWatcher.Wpf;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Mail watcher; its start, stop and running state drive the monitoring button, and its
    /// sync-state events are written into the watcher profile.
    /// </summary>
    private readonly MailWatcherService _watcher = new();
    /// <summary>
    /// Feed watcher, started only after the mail watcher has started successfully, and stopped
    /// alongside it.
    /// </summary>
    private readonly RssWatcherService _rssWatcher = new();
    /// <summary>
    /// Listings waiting to be shown, in arrival order; the displayed listing is held apart in
    /// _currentProject and is not in this queue.
    /// </summary>
    private readonly Queue<CodeurProject> _projectQueue = new();
    /// <summary>
    /// Keys of every listing accepted in this session, compared without regard to case; a key stays
    /// here after its listing is ignored, so the same listing arriving again from either watcher is
    /// not shown twice.
    /// </summary>
    private readonly HashSet<string> _knownProjects = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The listing on screen; null means nothing is shown, which is what makes AddProjectToQueue
    /// display a new arrival at once.
    /// </summary>
    private CodeurProject? _currentProject;
    /// <summary>
    /// Null until MainWindow_Loaded finishes loading it, hence the null checks in handlers that can
    /// run earlier.
    /// </summary>
    private FreelanceProfile _freelanceProfile = null!;

    /// <summary>
    /// Token source of the most recent toast; a newer toast cancels it and takes its place, and
    /// only the toast whose source is still stored here may hide the panel.
    /// </summary>
    private CancellationTokenSource? _toastCancellation;

    /// <summary>
    /// Exclusive threshold: a global score of 65 does not raise the alert, while 66 does.
    /// </summary>
    private const int UrgentAlertScore = 65;
    /// <summary>
    /// Subscribes every event before anything else runs, then empties the response box so the
    /// character counter and copy button start from zero.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        _rssWatcher.ProjectReceived += RssWatcher_ProjectReceived;
        _rssWatcher.StatusChanged += RssWatcher_StatusChanged;
        _rssWatcher.ErrorOccurred += RssWatcher_ErrorOccurred;
        RtbResponse.TextChanged += RtbResponse_TextChanged;
        _watcher.StatusChanged += Watcher_StatusChanged;
        _watcher.ProjectReceived += MailWatcher_ProjectReceived;
        _watcher.ErrorOccurred += Watcher_ErrorOccurred;
        _watcher.SyncStateChanged += Watcher_SyncStateChanged;

        // The Closing handler stops the mail watcher before the window goes; OnClosed later stops
        // the feed watcher.
        Closing += MainWindow_Closing;
        Loaded += MainWindow_Loaded;

        RtbResponse.Document.Blocks.Clear();
        UpdateResponseState();


    }

    private void Watcher_ProjectReceived(CodeurProject project)
    {
        Dispatcher.Invoke(() =>
        {
            if (AddProjectToQueue(project))
            {
                BringWindowToFront();
            }
        });
    }

    /// <summary>
    /// Shows, restores and activates the window; setting Topmost on and straight off again raises
    /// it above other windows without leaving it pinned there.
    /// </summary>
    private void BringWindowToFront()
    {
        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();

        Topmost = true;
        Topmost = false;

        Focus();
    }

    /// <summary>
    /// Plays a short two-tone alert on the default output device: 740 Hz for 180 ms, 90 ms of
    /// silence made by setting the gain to zero, then 980 Hz for 260 ms, all by changing the
    /// generator's properties while the player keeps running. Any audio error is swallowed.
    /// </summary>
    private static async Task PlayUrgentAlertAsync()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();

            using var device = enumerator.GetDefaultAudioEndpoint(
                DataFlow.Render,
                Role.Multimedia);

            await using var output = new WasapiPlayerBuilder()
                .WithDevice(device)
                .WithSharedMode()
                .WithPollingSync()
                .WithLatency(100)
                .Build();

            // Mono sine generator at a 44.1 kHz sample rate; its gain and frequency are read as
            // the player pulls samples, which is what lets the later assignments shape the tones
            // without rebuilding the output.
            var signal = new SignalGenerator(44100, 1)
            {
                Gain = 0.35,
                Frequency = 740,
                Type = SignalGeneratorType.Sin
            };

            output.Init(signal);
            output.Play();

            await Task.Delay(180);

            signal.Gain = 0;
            await Task.Delay(90);

            signal.Frequency = 980;
            signal.Gain = 0.35;

            await Task.Delay(260);

            // The whole sound lasts about 530 ms before it is stopped and the player is disposed
            // at the end of the scope.
            output.Stop();
        }
        catch (Exception)
        {
            // Sound notification failure must not block the user.
        }
    }
    /// <summary>
    /// Picks the indicator brush by substring: text containing "RSS actif" gets one brush, text
    /// naming unavailability or an error gets a second, and anything else a neutral one; the first
    /// matching test wins when a text matches several.
    /// </summary>
    private void RssWatcher_StatusChanged(string status)
    {
        Dispatcher.Invoke(() =>
        {
            TxtRssStatus.Text = status;

            if (status.Contains("RSS actif", StringComparison.OrdinalIgnoreCase))
            {
                RssStatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            }
            else if (status.Contains("indisponible", StringComparison.OrdinalIgnoreCase)
                     || status.Contains("erreur", StringComparison.OrdinalIgnoreCase))
            {
                RssStatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            }
            else
            {
                RssStatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(107, 114, 128));
            }
        });
    }

    private void RssWatcher_ErrorOccurred(Exception exception)
    {

    }

    /// <summary>
    /// Runs after the window has closed; it stops the feed watcher and releases it, and because the
    /// method is async void, base.OnClosed runs only after the stop has completed.
    /// </summary>
    protected override async void OnClosed(EventArgs e)
    {
        await _rssWatcher.StopAsync();
        _rssWatcher.Dispose();
        base.OnClosed(e);
    }


    /// <summary>
    /// Called whenever the mail watcher advances its position; each call reloads the saved watcher
    /// profile, overwrites the two sync values and writes it back, so the values passed to the next
    /// StartAsync are current.
    /// </summary>
    private async void Watcher_SyncStateChanged(uint uidValidity, uint lastProcessedUid)
    {
        try
        {
            var profile = await ProfileService.LoadAsync();
            profile.InboxUidValidity = uidValidity;
            profile.LastProcessedUid = lastProcessedUid;
            await ProfileService.SaveAsync(profile);
        }
        catch
        {
            // Le traitement de l'annonce ne doit pas être interrompu par une erreur ponctuelle
            // d'écriture du profil.
        }
    }

    /// <summary>
    /// Order matters: the freelance profile is loaded first because restoring pending listings
    /// displays one, which scores it against that profile. If the automatic start declines, the
    /// login dialog is shown.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _freelanceProfile = await FreelanceProfileService.LoadAsync();
        RestorePendingProjects();

        if (!await TryAutoStartMonitoringAsync())
        {
            await PromptAndStartMonitoringAsync();
        }
    }

    /// <summary>
    /// Returns false when the caller should show the login dialog itself: auto-start is off, no
    /// email is known, or the connection failed. True means monitoring started, or the dialog has
    /// already been shown here.
    /// </summary>
    private async Task<bool> TryAutoStartMonitoringAsync()
    {
        CodeurWatcherProfile profile = await ProfileService.LoadAsync();

        if (!profile.AutoStartMonitoring)
        {
            return false;
        }

        // Without stored credentials the login dialog is shown here, and true is returned whatever
        // its result, so the caller does not prompt a second time.
        if (!CredentialService.TryLoad(profile.CredentialTarget, out string loadedEmail, out string password))
        {
            SetMonitoringStatus(false, "Identifiants non mémorisés");
            await PromptAndStartMonitoringAsync();
            return true;
        }

        // The user name stored with the credential takes precedence over the email kept in the
        // profile.
        string email = !string.IsNullOrWhiteSpace(loadedEmail) ? loadedEmail : profile.Email;

        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        // Disabled while connecting so a click cannot start or stop a half-started watcher; the
        // finally block re-enables it on every path.
        BtnMonitoring.IsEnabled = false;

        try
        {
            SetMonitoringStatus(false, "Connexion automatique...");

            await _watcher.StartAsync(
                email,
                password,
                profile.ExistingProjectsToLoad,
                profile.InboxUidValidity,
                profile.LastProcessedUid);

            // The feed watcher starts only once the mail watcher's start has succeeded.
            _rssWatcher.Start();

            BtnMonitoring.Content = "Arrêter la surveillance";
            SetMonitoringStatus(true, "Surveillance active");

            return true;
        }
        catch (Exception ex)
        {
            SetMonitoringStatus(false, "Connexion automatique impossible");
            System.Windows.MessageBox.Show(
                this,
                "La connexion automatique à IONOS a échoué.\n\n" + ex.Message,
                "CodeurProjectWatcher",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            BtnMonitoring.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fills the listing fields, scores the listing, then starts the reply without awaiting it, so
    /// the window stays responsive while an AI reply is pending. The publication time is shown in
    /// place of the reception time when it is known.
    /// </summary>
    private void DisplayProject(CodeurProject project)
    {
        TxtProjectTitle.Text = project.Title;
        TxtProjectOwner.Text = project.Owner + " - " + project.OwnerCountry;
        TxtProjectBudget.Text = "Budget : " + project.Budget;
        if (project.PublishedAt != null)
        {
            TxtProjectReceivedAt.Text = $"Publié le {project.PublishedAt.Value:dd/MM/yyyy} à {project.PublishedAt.Value:HH:mm}";
        }
        else
        { 
            TxtProjectReceivedAt.Text = $"Reçu le {project.ReceivedAt:dd/MM/yyyy} à {project.ReceivedAt:HH:mm}";
        }
        SetRichText(RtbAnnonce, project.Description);

        // The project's own ForceAnalysis flag is passed, so a listing forced earlier is still
        // treated as forced when it is shown again.
        ProjectAnalysis analysis = ProjectScoringService.Analyze(project, _freelanceProfile, project.ForceAnalysis);

        DisplayAnalysis(analysis);

        // Forcing is offered only for a listing the scoring rejected that has not been forced yet;
        // retrying the AI needs a listing that is analysed or forced, and AI enabled in the
        // profile.
        BtnForceAnalysis.IsEnabled = !analysis.ShouldAnalyze && !project.ForceAnalysis;
        BtnRetryAi.IsEnabled = (analysis.ShouldAnalyze || project.ForceAnalysis)
                               && _freelanceProfile.AiPolicy.Enabled;

        _ = GenerateSuggestedResponseAsync(project, analysis, forceAnalysis: project.ForceAnalysis);

        BtnOpenProject.IsEnabled = true;
        BtnIgnoreProject.IsEnabled = true;
        BtnPrepareOffer.IsEnabled = true;

        UpdateResponseState();
        UpdateAuthenticatedProjectInfo(project);
    }

    /// <summary>
    /// Writes a local draft into the response box unless keepCurrentResponse is set, then, when AI
    /// is enabled and an API key is stored, asks the AI service for application instructions and a
    /// reply and puts that reply in the box. A listing that is neither analysed nor forced just
    /// gets an empty box. Errors from the AI calls appear as an eight-second warning toast instead
    /// of propagating.
    /// </summary>
    private async Task GenerateSuggestedResponseAsync(
    CodeurProject project,
    ProjectAnalysis analysis,
    bool keepCurrentResponse = false,
    bool forceAnalysis = false)
    {
        if (_freelanceProfile is null)
        {
            return;
        }

        if (!analysis.ShouldAnalyze && !forceAnalysis)
        {
            RtbResponse.Document.Blocks.Clear();
            UpdateResponseState();
            return;
        }

        // Retry passes keepCurrentResponse so the text on screen stays until the AI reply arrives;
        // if that reply is blank, the box is left as it was.
        if (!keepCurrentResponse)
        {
            string draft = ApplicationDraftService.Generate(
                project,
                analysis);

            SetResponseText(draft);
        }

        if (!_freelanceProfile.AiPolicy.Enabled)
        {
            return;
        }

        if (!CredentialService.TryLoad(
                _freelanceProfile.AiPolicy.CredentialTarget,
                out _,
                out string? apiKey))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return;
        }

        try
        {
            ApplicationInstructions instructions =
                await AiApplicationService
                    .ExtractApplicationInstructionsAsync(
                        project,
                        _freelanceProfile,
                        apiKey);

            ApplicationProposal proposal =
                ApplicationProposalService.Build(
                project,
                analysis);

            string aiResponse =
                await AiApplicationService.GenerateResponseAsync(
                    project,
                    analysis,
                    _freelanceProfile,
                    instructions,
                    apiKey,
                    forceAnalysis,
                    proposal);

            // The AI calls can take seconds; if the user has moved to another listing in the
            // meantime, the late reply is dropped instead of being written over the new listing's
            // response.
            if (!ReferenceEquals(_currentProject, project))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(aiResponse))
            {
                return;
            }

            SetResponseText(aiResponse);
        }
        catch (Exception ex)
        {
            await ShowToastAsync("Erreur OpenAI : " + ex.Message, 8000, "⚠");
        }
    }

    /// <summary>
    /// Replaces the whole response with one paragraph; blank text leaves the box empty, and the
    /// counter and copy button are refreshed either way.
    /// </summary>
    private void SetResponseText(string text)
    {
        RtbResponse.Document.Blocks.Clear();

        if (!string.IsNullOrWhiteSpace(text))
        {
            RtbResponse.Document.Blocks.Add(
                new Paragraph(new Run(text)));
        }

        UpdateResponseState();
    }

    /// <summary>
    /// The global and commercial scores show a dash when the analysis did not compute them, and the
    /// global score is coloured by GetScoreBrush only when it was calculated.
    /// </summary>
    private void DisplayAnalysis(ProjectAnalysis analysis)
    {
        TxtGlobalScore.Text = analysis.GlobalScoreCalculated ? $"{analysis.GlobalScore} %" : "—";
        TxtTechnicalScore.Text = $"{analysis.TechnicalScore} / 100";
        TxtCommercialScore.Text = analysis.CommercialAnalysisPerformed
            ? $"{analysis.CommercialScore} / 100"
            : "—";
        TxtRemoteScore.Text = $"{analysis.RemoteScore} / 100";
        TxtRecommendation.Text = analysis.Recommendation;
        if (analysis.GlobalScoreCalculated)
        {
            TxtGlobalScore.Foreground = GetScoreBrush(analysis.GlobalScore);
        }
        else
        {
            TxtGlobalScore.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
        }

        FillAnalysisPanel(
            StrengthsPanel,
            analysis.Strengths,
            "+",
            Colors.SpringGreen,
            "Aucun point favorable détecté");

        // Weaknesses and warnings share one panel, with the weaknesses listed first.
        FillAnalysisPanel(
            WarningsPanel,
            analysis.Weaknesses.Concat(analysis.Warnings).ToList(),
            "!",
            Colors.Gold,
            "Aucun point de vigilance");

        FillAnalysisPanel(
            BlockingPointsPanel,
            analysis.BlockingPoints,
            "×",
            Colors.LightCoral,
            "Aucun");
    }

    /// <summary>
    /// Rebuilds a panel from scratch: an italic placeholder when the list is empty, otherwise one
    /// wrapped line per point, prefixed with the given mark, all sharing one brush.
    /// </summary>
    private static void FillAnalysisPanel(
        Panel panel,
        IEnumerable<string> values,
        string prefix,
        Color color,
        string emptyText)
    {
        panel.Children.Clear();

        // The sequence is turned into a list once, so it is counted and then enumerated from the
        // same items.
        List<string> points = values.ToList();

        if (points.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = emptyText,
                Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                FontSize = 13,
                FontStyle = FontStyles.Italic,
                TextWrapping = TextWrapping.Wrap
            });

            return;
        }

        SolidColorBrush brush = new(color);

        foreach (string point in points)
        {
            panel.Children.Add(new TextBlock
            {
                Text = prefix + " " + point,
                Foreground = brush,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 7),
                TextWrapping = TextWrapping.Wrap
            });
        }
    }

    /// <summary>
    /// Replaces the box's document with a new one holding the text as a single run, so no earlier
    /// content or formatting remains.
    /// </summary>
    private static void SetRichText(RichTextBox richTextBox, string text)
    {
        FlowDocument document = new();

        Paragraph paragraph = new()
        {
            Foreground = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            LineHeight = 22
        };

        paragraph.Inlines.Add(new Run(text));
        document.Blocks.Add(paragraph);

        richTextBox.Document = document;
    }

    /// <summary>
    /// Three bands, 80 and above, 60 to 79, and below 60: a score of 85 takes the first brush, 70
    /// the second and 59 the third.
    /// </summary>
    private static System.Windows.Media.Brush GetScoreBrush(int score)
    {
        if (score >= 80)
        {
            return new SolidColorBrush(Color.FromRgb(52, 211, 153));
        }

        if (score >= 60)
        {
            return new SolidColorBrush(Color.FromRgb(251, 191, 36));
        }

        return new SolidColorBrush(Color.FromRgb(248, 113, 113));
    }

    /// <summary>
    /// Opens the listing with the shell's default handler; a missing URL or one that is not
    /// absolute does nothing.
    /// </summary>
    private void BtnOpenProject_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_currentProject is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_currentProject.Url))
        {
            return;
        }

        if (!Uri.TryCreate(_currentProject.Url, UriKind.Absolute, out Uri? uri))
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = uri.ToString(),
            UseShellExecute = true
        });

    }

    /// <summary>
    /// Checks the listing again before opening the session dialog: it needs a non-empty response,
    /// an analysis that accepts it or a forced flag, and a proposal with a price, and each failed
    /// check shows its own message. The dialog receives the response text as the user has edited
    /// it.
    /// </summary>
    private void BtnPrepareOffer_Click(object sender, RoutedEventArgs e)
    {
        if (_currentProject is null)
        {
            return;
        }

        if (_freelanceProfile is null)
        {
            return;
        }

        string suggestedResponse = GetRichText(RtbResponse);

        if (string.IsNullOrWhiteSpace(suggestedResponse))
        {
            System.Windows.MessageBox.Show(
                this,
                "Aucune réponse n'est disponible pour cette annonce.",
                "Préremplissage Codeur",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            return;
        }

        ProjectAnalysis analysis =
            ProjectScoringService.Analyze(
                _currentProject,
                _freelanceProfile,
                _currentProject.ForceAnalysis);

        if (!analysis.ShouldAnalyze && !_currentProject.ForceAnalysis)
        {
            System.Windows.MessageBox.Show(
                this,
                "Cette annonce est actuellement rejetée par le moteur d'analyse.",
                "Préremplissage Codeur",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        ApplicationProposal proposal = ApplicationProposalService.Build(_currentProject, analysis);

        if (!proposal.Price.HasValue)
        {
            System.Windows.MessageBox.Show(
                this,
                "Aucun prix automatique n'est disponible pour cette annonce.",
                "Préremplissage Codeur",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }
        
        CodeurSessionWindow window =
            new CodeurSessionWindow(_currentProject.Url, _currentProject, false, proposal, suggestedResponse)
            {
                Owner = this
            };

        window.ShowDialog();
        // After the modal dialog closes, the info line is rebuilt from the project, so whatever
        // authenticated details it now holds are shown.
        UpdateAuthenticatedProjectInfo(_currentProject);

    }
    /// <summary>
    /// Copies the response as plain text with trailing line breaks trimmed, and confirms with a
    /// three-second toast.
    /// </summary>
    private async void BtnCopyResponse_Click(object sender, RoutedEventArgs e)
    {
        string text = GetRichText(RtbResponse);

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        System.Windows.Clipboard.SetText(text);
        await ShowToastAsync("Réponse copiée dans le presse-papiers.");
    }

    /// <summary>
    /// Only one toast is visible at a time. A new call cancels the previous delay, and that earlier
    /// call then returns without touching the panel; the newest call hides the panel when its own
    /// delay ends, unless yet another toast has replaced it.
    /// </summary>
    private async Task ShowToastAsync(
        string message,
        int durationMilliseconds = 3000,
        string prefix = "✓")
    {
        _toastCancellation?.Cancel();

        CancellationTokenSource cancellation = new();
        _toastCancellation = cancellation;

        TxtToast.Text = prefix + " " + message;
        ToastPanel.Visibility = Visibility.Visible;

        try
        {
            await Task.Delay(durationMilliseconds, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Example: toast A's delay has already finished when toast B starts and stores its own
        // source here, so when A resumes it leaves the panel visible for B.
        if (ReferenceEquals(_toastCancellation, cancellation))
        {
            ToastPanel.Visibility = Visibility.Collapsed;
            _toastCancellation = null;
        }
    }

    /// <summary>
    /// Drops the listing without recording anything; its key stays known, so the same listing is
    /// not queued again in this session.
    /// </summary>
    private void BtnIgnoreProject_Click(object sender, RoutedEventArgs e)
    {
        _currentProject = null;
        ShowNextProject();
    }

    /// <summary>
    /// Returns the display to its idle state and disables every action button.
    /// </summary>
    private void ResetProjectDisplay()
    {
        TxtProjectTitle.Text = "Aucun projet sélectionné";
        TxtProjectOwner.Text = "";
        TxtProjectBudget.Text = "Budget : —";
        SetRichText(
            RtbAnnonce,
            "En attente d'une nouvelle annonce Codeur.com...");

        RtbResponse.Document.Blocks.Clear();

        TxtGlobalScore.Text = "-- %";
        TxtTechnicalScore.Text = "-- / 100";
        TxtCommercialScore.Text = "-- / 100";
        TxtRemoteScore.Text = "-- / 100";
        TxtRecommendation.Text = "En attente d'une annonce";
        TxtGlobalScore.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");

        FillAnalysisPanel(
            StrengthsPanel,
            Array.Empty<string>(),
            "+",
            Colors.SpringGreen,
            "Aucune analyse");

        FillAnalysisPanel(
            WarningsPanel,
            Array.Empty<string>(),
            "!",
            Colors.Gold,
            "Aucune analyse");

        FillAnalysisPanel(
            BlockingPointsPanel,
            Array.Empty<string>(),
            "×",
            Colors.LightCoral,
            "Aucun");

        BtnOpenProject.IsEnabled = false;
        BtnCopyResponse.IsEnabled = false;
        BtnIgnoreProject.IsEnabled = false;
        BtnForceAnalysis.IsEnabled = false;
        BtnPrepareOffer.IsEnabled = false;
        BtnRetryAi.IsEnabled = false;

        UpdateResponseState();
    }

    /// <summary>
    /// TextRange ends each paragraph with a line break, so trailing CR and LF are trimmed; a single
    /// paragraph "abc" then counts 3 characters instead of 5.
    /// </summary>
    private static string GetRichText(RichTextBox richTextBox)
    {
        return new TextRange(
            richTextBox.Document.ContentStart,
            richTextBox.Document.ContentEnd)
            .Text
            .TrimEnd('\r', '\n');
    }

    private void RtbResponse_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        UpdateResponseState();
    }

    /// <summary>
    /// Counts the plain-text characters and flags counts above 1000: a count of 1000 keeps the
    /// normal brush, 1001 gets the alert one. The copy button is enabled only when there is text.
    /// </summary>
    private void UpdateResponseState()
    {
        int characterCount =
            GetRichText(RtbResponse).Length;

        TxtCharacterCount.Text =
            $"{characterCount} / 1000 caractères";

        if (characterCount > 1000)
        {
            TxtCharacterCount.Foreground =
                new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(
                        248,
                        113,
                        113));
        }
        else
        {
            TxtCharacterCount.Foreground =
                (System.Windows.Media.Brush)FindResource(
                    "TextSecondaryBrush");
        }

        BtnCopyResponse.IsEnabled =
            characterCount > 0;
    }

    /// <summary>
    /// When monitoring is running, stops both watchers, and the finally block restores the button
    /// and shows inactive even if a stop throws; otherwise shows the login dialog.
    /// </summary>
    private async void BtnMonitoring_Click(object sender, RoutedEventArgs e)
    {
        if (_watcher.IsRunning)
        {
            BtnMonitoring.IsEnabled = false;

            try
            {
                await _watcher.StopAsync();
                await _rssWatcher.StopAsync();
            }
            finally
            {
                BtnMonitoring.IsEnabled = true;
                BtnMonitoring.Content = "Démarrer la surveillance";
                SetMonitoringStatus(false, "Surveillance inactive");
            }

            return;
        }
        await PromptAndStartMonitoringAsync();
    }

    /// <summary>
    /// Shows the login dialog and starts both watchers with the typed credentials, resuming from
    /// the sync values in the saved profile. On success the profile takes the watcher's current
    /// sync values, the email and a history count of 10 for later starts; the credentials are saved
    /// or deleted according to the remember box, and the profile is written. Returns false when the
    /// dialog is cancelled or any step fails.
    /// </summary>
    private async Task<bool> PromptAndStartMonitoringAsync()
    {
        ConnectionWindow connectionWindow = new()
        {
            Owner = this
        };

        bool? result = connectionWindow.ShowDialog();

        if (result != true)
        {
            return false;
        }

        BtnMonitoring.IsEnabled = false;

        try
        {
            SetMonitoringStatus(false, "Connexion...");

            var profile = await ProfileService.LoadAsync();

            await _watcher.StartAsync(
                connectionWindow.Email,
                connectionWindow.Password,
                profile.ExistingProjectsToLoad,
                profile.InboxUidValidity,
                profile.LastProcessedUid);

            // Read after StartAsync, so the saved values reflect where the watcher stands once it
            // has started.
            profile.InboxUidValidity = _watcher.UidValidity;
            profile.LastProcessedUid = _watcher.LastProcessedUid;

            _rssWatcher.Start();

            profile.Email = connectionWindow.Email;
            profile.ExistingProjectsToLoad = 10;

            if (connectionWindow.RememberPassword)
            {
                bool saved = CredentialService.Save(
                    profile.CredentialTarget,
                    connectionWindow.Email,
                    connectionWindow.Password);

                if (!saved)
                {
                    System.Windows.MessageBox.Show(
                        this,
                        "La connexion IONOS fonctionne, mais les identifiants n'ont pas pu être enregistrés dans Windows.",
                        "Credential Manager",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
            else
            {
                CredentialService.Delete(profile.CredentialTarget);
            }

            await ProfileService.SaveAsync(profile);

            BtnMonitoring.Content = "Arrêter la surveillance";
            SetMonitoringStatus(true, "Surveillance active");

            return true;
        }
        catch (Exception ex)
        {
            // The mail watcher and RSS may already have started when a later step fails, for
            // example saving the profile. They are stopped so that nothing runs while monitoring
            // is shown as inactive.
            try
            {
                await _watcher.StopAsync();
                await _rssWatcher.StopAsync();
            }
            catch
            {
                // L'échec initial est déjà signalé à l'utilisateur ; ne pas masquer
                // l'erreur principale avec une erreur secondaire d'arrêt du flux RSS.
            }

            SetMonitoringStatus(false, "Surveillance inactive");

            System.Windows.MessageBox.Show(
                this,
                ex.Message,
                "Connexion / surveillance",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);

            return false;
        }
        finally
        {
            BtnMonitoring.IsEnabled = true;
        }
    }

    /// <summary>
    /// Two states only: active with one brush, anything else with a neutral brush; the reconnecting
    /// state sets its own brush in Watcher_StatusChanged.
    /// </summary>
    private void SetMonitoringStatus(bool active, string text)
    {
        TxtStatus.Text = text;

        StatusIndicator.Fill = active
            ? new SolidColorBrush(Color.FromRgb(52, 211, 153))
            : new SolidColorBrush(Color.FromRgb(107, 114, 128));
    }

    /// <summary>
    /// Listings from the feed may always raise the urgent alert.
    /// </summary>
    private void RssWatcher_ProjectReceived(CodeurProject project)
    {
        Dispatcher.Invoke(() =>
        {
            HandleReceivedProject(project, allowUrgentAlert: true);
        });
    }

    /// <summary>
    /// Listings replayed from mail history while the watcher loads them are queued but never raise
    /// the urgent alert, so starting does not sound for old mail; the flag is read when the
    /// delegate runs on the UI thread.
    /// </summary>
    private void MailWatcher_ProjectReceived(CodeurProject project)
    {
        Dispatcher.Invoke(() =>
        {
            HandleReceivedProject(
                project,
                allowUrgentAlert: !_watcher.IsLoadingHistoricalProjects);
        });
    }

    /// <summary>
    /// A repeated listing stops here, so it is neither shown nor alerted a second time.
    /// </summary>
    private void HandleReceivedProject(
        CodeurProject project,
        bool allowUrgentAlert)
    {
        if (!AddProjectToQueue(project))
        {
            return;
        }

        if (!allowUrgentAlert)
        {
            return;
        }

        CheckUrgentProjectAlert(project);
    }

    /// <summary>
    /// Scores with forcing off, so only listings accepted by the normal rules can alert; a listing
    /// that is rejected, not analysed, or scored 65 or below returns silently.
    /// </summary>
    private void CheckUrgentProjectAlert(CodeurProject project)
    {
        if (_freelanceProfile is null)
        {
            return;
        }

        ProjectAnalysis analysis =
            ProjectScoringService.Analyze(
                project,
                _freelanceProfile,
                false);

        if (analysis.IsRejected)
        {
            return;
        }

        if (!analysis.ShouldAnalyze)
        {
            return;
        }

        if (analysis.GlobalScore <= UrgentAlertScore)
        {
            return;
        }

        RaiseUrgentProjectAlert(project, analysis);
    }

    /// <summary>
    /// Sound and toast start without being awaited, so they overlap; the window is restored and
    /// activated, but it is not shown if hidden and Topmost is not toggled.
    /// </summary>
    private void RaiseUrgentProjectAlert(CodeurProject project, ProjectAnalysis analysis)
    {
        _ = PlayUrgentAlertAsync();

        _ = ShowToastAsync(
            $"ANNONCE PRIORITAIRE — {project.Title} — {analysis.GlobalScore} %",
            8000,
            "⚠");

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    /// <summary>
    /// Returns false for a key that is already known, leaving the queue and display untouched. With
    /// nothing displayed, the new listing goes through ShowNextProject at once; otherwise it waits
    /// while the counter and the saved list are updated.
    /// </summary>
    private bool AddProjectToQueue(CodeurProject project)
    {
        string projectKey = GetProjectKey(project);

        if (!_knownProjects.Add(projectKey))
        {
            return false;
        }

        _projectQueue.Enqueue(project);

        if (_currentProject is null)
        {
            ShowNextProject();
        }
        else
        {
            UpdateQueueDisplay();
            SavePendingProjects();
        }

        return true;
    }

    /// <summary>
    /// The trimmed URL when there is one, otherwise the title plus the reception time in round-trip
    /// format; with the case-insensitive set, URLs that differ only in letter case or surrounding
    /// spaces count as one listing.
    /// </summary>
    private static string GetProjectKey(CodeurProject project)
    {
        if (!string.IsNullOrWhiteSpace(project.Url))
        {
            return project.Url.Trim();
        }

        return $"{project.Title}|{project.ReceivedAt:O}";
    }

    /// <summary>
    /// Takes the oldest waiting listing, displays it and brings the window forward; an empty queue
    /// clears the display instead. Both paths refresh the counter and save the pending list.
    /// </summary>
    private void ShowNextProject()
    {
        if (_projectQueue.Count == 0)
        {
            _currentProject = null;
            ResetProjectDisplay();
            UpdateQueueDisplay();
            SavePendingProjects();
            return;
        }

        _currentProject = _projectQueue.Dequeue();

        DisplayProject(_currentProject);
        UpdateQueueDisplay();
        SavePendingProjects();

        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void UpdateQueueDisplay()
    {
        int count = _projectQueue.Count;

        if (count == 0)
        {
            TxtQueueCount.Text = "File : 0";
            return;
        }

        if (count == 1)
        {
            TxtQueueCount.Text = "File : 1 en attente";
            return;
        }

        TxtQueueCount.Text = $"File : {count} en attente";
    }

    /// <summary>
    /// The exact active texts set the active indicator; texts containing the reconnection phrases
    /// get the warning brush; any other text updates only the label and leaves the indicator as it
    /// was.
    /// </summary>
    private void Watcher_StatusChanged(string status)
    {
        Dispatcher.Invoke(() =>
        {
            if (status.Equals("Surveillance active", StringComparison.OrdinalIgnoreCase)
                || status.Equals("Surveillance rétablie", StringComparison.OrdinalIgnoreCase))
            {
                SetMonitoringStatus(true, status);
                return;
            }

            if (status.Contains("reconnexion", StringComparison.OrdinalIgnoreCase)
                || status.Contains("connexion perdue", StringComparison.OrdinalIgnoreCase)
                || status.Contains("messages reçus pendant la coupure", StringComparison.OrdinalIgnoreCase))
            {
                TxtStatus.Text = status;
                StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(251, 191, 36));
                return;
            }

            TxtStatus.Text = status;
        });
    }

    /// <summary>
    /// Marks monitoring as failed and shows the watcher's error message in a modal box on the UI
    /// thread.
    /// </summary>
    private void Watcher_ErrorOccurred(Exception exception)
    {
        Dispatcher.Invoke(() =>
        {
            SetMonitoringStatus(false, "Erreur de surveillance");
            System.Windows.MessageBox.Show(
                this,
                exception.Message,
                "CodeurProjectWatcher",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        });
    }

    /// <summary>
    /// Saves pending listings on every close. When the mail watcher is running, the first close is
    /// cancelled and the window disabled while the watcher stops; the handler then unsubscribes
    /// itself, so the second Close goes through without repeating this.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        try
        {
            SavePendingProjects();

            if (!_watcher.IsRunning)
            {
                return;
            }

            e.Cancel = true;
            IsEnabled = false;

            try
            {
                await _watcher.StopAsync();
            }
            finally
            {
                Closing -= MainWindow_Closing;
                Close();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The displayed listing is saved first, then the queue in order, so a restore shows the same
    /// listing again, followed by the same queue.
    /// </summary>
    private void SavePendingProjects()
    {
        List<CodeurProject> pendingProjects = [];

        if (_currentProject is not null)
        {
            pendingProjects.Add(_currentProject);
        }

        pendingProjects.AddRange(_projectQueue);

        PendingProjectStore.Save(pendingProjects);
    }

    /// <summary>
    /// Replaces the in-memory state with the saved list, skipping entries whose key repeats, and
    /// shows the first entry; with nothing saved, only the counter is refreshed. Keys of listings
    /// ignored earlier are not saved, so those can be queued again after a restart.
    /// </summary>
    private void RestorePendingProjects()
    {
        List<CodeurProject> pendingProjects = PendingProjectStore.Load();

        if (pendingProjects.Count == 0)
        {
            UpdateQueueDisplay();
            return;
        }

        _currentProject = null;
        _projectQueue.Clear();
        _knownProjects.Clear();

        foreach (CodeurProject project in pendingProjects)
        {
            string projectKey = GetProjectKey(project);

            if (_knownProjects.Add(projectKey))
            {
                _projectQueue.Enqueue(project);
            }
        }

        ShowNextProject();
    }

    /// <summary>
    /// Opens the key settings with the shared profile object and confirms only when the dialog
    /// returns true.
    /// </summary>
    private void BtnAiSettings_Click(
    object sender,
    RoutedEventArgs e)
    {
        if (_freelanceProfile is null)
        {
            return;
        }

        OpenAiKeyWindow window =
            new OpenAiKeyWindow(_freelanceProfile)
            {
                Owner = this
            };

        if (window.ShowDialog() == true)
        {
            System.Windows.MessageBox.Show(
                this,
                "La connexion à OpenAI est configurée.",
                "CodeurProjectWatcher",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Scores the listing again and regenerates the reply while keeping the visible text; the
    /// button stays disabled during the call, so requests cannot overlap.
    /// </summary>
    private async void BtnRetryAi_Click(
    object sender,
    RoutedEventArgs e)
    {
        if (_currentProject is null)
        {
            return;
        }

        if (_freelanceProfile is null)
        {
            return;
        }

        ProjectAnalysis analysis =
            ProjectScoringService.Analyze(
                _currentProject,
                _freelanceProfile,
                _currentProject.ForceAnalysis);

        if (!analysis.ShouldAnalyze
            && !_currentProject.ForceAnalysis)
        {
            return;
        }

        BtnRetryAi.IsEnabled = false;

        try
        {
            await GenerateSuggestedResponseAsync(
                _currentProject,
                analysis,
                keepCurrentResponse: true,
                forceAnalysis:_currentProject.ForceAnalysis);
        }
        finally
        {
            BtnRetryAi.IsEnabled = true;
        }
    }

    /// <summary>
    /// Puts a listing typed by hand on screen at once: the listing that was shown goes to the back
    /// of the queue, the new key is recorded so the watchers will not queue that listing again, and
    /// the urgent alert check runs as for received listings.
    /// </summary>
    private void InjectAnnonce_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var manualWindow = new ManualProjectWindow
        {
            Owner = this
        };

        bool? result = manualWindow.ShowDialog();

        if (result != true || manualWindow.Project is null)
        {
            return;
        }

        CodeurProject project = manualWindow.Project;

        string projectKey = !string.IsNullOrWhiteSpace(project.Url)
            ? project.Url
            : $"{project.Title}|{project.ReceivedAt:O}";

        // Déterminer si l'annonce est dupliquée avant toute mutation.
        // Listings without a URL are never taken for one another.
        bool alreadyInQueue = !string.IsNullOrWhiteSpace(project.Url)
            && _projectQueue.Any(queuedProject =>
            string.Equals(
                queuedProject.Url,
                project.Url,
                StringComparison.OrdinalIgnoreCase));

        // The duplicate checks compare URLs only, case-insensitively, against the displayed
        // listing and the queue; _knownProjects is not consulted here, so a listing ignored
        // earlier can be brought back by hand.
        bool currentProjectMatches = _currentProject is not null
            && !string.IsNullOrWhiteSpace(project.Url)
            && string.Equals(
                _currentProject.Url,
                project.Url,
                StringComparison.OrdinalIgnoreCase);

        if (currentProjectMatches || alreadyInQueue)
        {
            System.Windows.MessageBox.Show(
                this,
                "Cette annonce est déjà actuellement affichée ou présente dans la file d'attente.",
                "Annonce manuelle",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            return;
        }

        _knownProjects.Add(projectKey);

        if (_currentProject is not null)
        {
            _projectQueue.Enqueue(_currentProject);
        }

        _currentProject = project;

        DisplayProject(project);
        CheckUrgentProjectAlert(project);
        TxtQueueCount.Text = $"File : {_projectQueue.Count} en attente";
    }

    /// <summary>
    /// Marks the listing as forced, scores it again with the technical threshold ignored, shows the
    /// new analysis, then generates a fresh draft and AI reply. The flag stays on the project, so
    /// later displays, retries and offer preparation treat it as forced.
    /// </summary>
    private async void BtnForceAnalysis_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_currentProject is null)
        {
            return;
        }

        if (_freelanceProfile is null)
        {
            return;
        }

        _currentProject.ForceAnalysis = true;

        ProjectAnalysis analysis =
            ProjectScoringService.Analyze(
                _currentProject,
                _freelanceProfile,
                ignoreTechnicalThreshold: true);

        DisplayAnalysis(analysis);
        BtnForceAnalysis.IsEnabled = false;
        BtnRetryAi.IsEnabled = true;
        await GenerateSuggestedResponseAsync(
            _currentProject,
            analysis,
            keepCurrentResponse: false,
            forceAnalysis: true);
    }    

    private async void BtnProfileDashboard_Click(
    object sender,
    RoutedEventArgs e)
    {
        if (_freelanceProfile is null)
        {
            return;
        }

        // The dashboard edits the shared profile object directly.
        bool? saved = new ProfileDashboardWindow(_freelanceProfile)
        {
            Owner = this
        }.ShowDialog();

        // A cancelled dialog may have left edits in the shared profile, so the saved one is reloaded.
        if (saved != true)
        {
            _freelanceProfile = await FreelanceProfileService.LoadAsync();
        }
        else if (_currentProject is not null)
        {
            // After a save, the shown listing is redrawn, so its scores follow the edited profile;
            // this also generates its response again.
            DisplayProject(_currentProject);
        }
    }


    /// <summary>
    /// Manual check of the feed: downloads it, takes the newest item by publication date, downloads
    /// that item's page and builds a listing that uses the page fields over the feed fields when
    /// they are not blank. The listing goes through AddProjectToQueue like any arrival, without the
    /// urgent alert, and the outcome or any error is shown in a message box.
    /// </summary>
    private async void TestRss_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "CodeurProjectWatcher/1.0");

            string xml = await client.GetStringAsync(
                "https://www.codeur.com/projects?c=developpement&format=rss");

            var items = CodeurRssParser.Parse(xml);

            if (items.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "Le flux RSS ne contient aucun projet.",
                    "Test RSS",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);

                return;
            }

            // First after a descending sort is the latest publication; the empty case has already
            // returned above, so First cannot throw here.
            var latest = items
                .OrderByDescending(item => item.PublishedAt)
                .First();

            string projectPageHtml = await client.GetStringAsync(latest.Url);

            var pageInfo =
                CodeurProjectPageParser.Parse(
                    projectPageHtml);

            CodeurProject project =
                new CodeurProject
                {
                    Title = !string.IsNullOrWhiteSpace(pageInfo.Title) ? pageInfo.Title : latest.Title,
                    Url = latest.Url,
                    Owner = "RSS Codeur",
                    OwnerCountry = "",
                    Budget = !string.IsNullOrWhiteSpace(pageInfo.Budget) ? pageInfo.Budget : latest.Budget,
                    Description = !string.IsNullOrWhiteSpace(pageInfo.Description) ? pageInfo.Description : latest.Summary,
                    ReceivedAt = DateTime.Now,
                    PublishedAt = latest.PublishedAt,
                    ForceAnalysis = false
                };

            if (AddProjectToQueue(project))
            {
                System.Windows.MessageBox.Show(
                    $"Projet RSS ajouté à la file.\n\n" +
                    $"Titre : {project.Title}\n" +
                    $"Publication : {project.PublishedAt}\n" +
                    $"Budget : {project.Budget}\n\n" +
                    $"Projets actuellement en attente : {_projectQueue.Count}",
                    "Test RSS Codeur",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(
                    $"Le projet RSS est déjà connu et n'a pas été ajouté une seconde fois.\n\n" +
                    $"Titre : {project.Title}\n" +
                    $"URL : {project.Url}",
                    "Test RSS Codeur",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                ex.Message,
                "Test RSS Codeur",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Shows a one-line summary of the client details held on the project, joined by a middle dot.
    /// The line is hidden when there is no details object or when none of alias, applied flag,
    /// project count or email check is set.
    /// </summary>
    private void UpdateAuthenticatedProjectInfo(CodeurProject project)
    {
        CodeurAuthenticatedProjectInfo? authenticatedInfo = project.AuthenticatedInfo;

        if (authenticatedInfo is null
            || (string.IsNullOrWhiteSpace(authenticatedInfo.ClientAlias)
                && !authenticatedInfo.HasApplied
                && authenticatedInfo.ClientProjectsCount is null
                && authenticatedInfo.ClientEmailVerified is null))
        {
            TxtAuthenticatedProjectInfo.Text = "";
            TxtAuthenticatedProjectInfo.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        List<string> parts = new();

        if (authenticatedInfo.HasApplied)
        {
            parts.Add("✓ Offre déjà déposée");
        }
       
        if (authenticatedInfo.ClientProjectsCount is int projectsCount)
        {
            // Singular wording for exactly one project, as in "Client : 1 projet", plural wording
            // otherwise.
            parts.Add(projectsCount == 1
                ? "Client : 1 projet"
                : $"Client : {projectsCount} projets");
        }

        if (authenticatedInfo.ClientEmailVerified == true)
        {
            parts.Add("email vérifié");
        }

        if (!string.IsNullOrWhiteSpace(authenticatedInfo.ClientPostalCode))
        {
            parts.Add(authenticatedInfo.ClientPostalCode);
        }

        TxtAuthenticatedProjectInfo.Text = string.Join("  ·  ", parts);
        TxtAuthenticatedProjectInfo.Visibility =
            System.Windows.Visibility.Visible;
    }
    /// <summary>
    /// Loads the profile again from storage rather than using the one in memory, to find where the
    /// key is kept; with no stored key it warns and stops, otherwise the key is passed to the QR
    /// window.
    /// </summary>
    private async void BtnShowOpenAiQrCode_Click(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        var profile =
            await FreelanceProfileService.LoadAsync();

        if (!CredentialService.TryLoad(
                profile.AiPolicy.CredentialTarget,
                out _,
                out string? apiKey))
        {
            System.Windows.MessageBox.Show(
                "Aucune clé OpenAI n'est enregistrée.",
                "OpenAI",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        var window = new OpenAiQrWindow(apiKey)
        {
            Owner = this
        };

        window.ShowDialog();
    }

}
