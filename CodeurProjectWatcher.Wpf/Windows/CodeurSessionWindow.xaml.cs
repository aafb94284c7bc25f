using System.IO;
using System.Text.Json;
using System.Windows;
using CodeurProjectWatcher.Core.Models;
using CodeurProjectWatcher.Core.Services;
using Microsoft.Web.WebView2.Core;

namespace CodeurProjectWatcher.Wpf.Windows;

/// <summary>
/// Opens the listing in the signed-in site and prepares the offer: after each load of the listing,
/// the client details go to project.AuthenticatedInfo, and when no offer was made yet the offer form
/// is filled with the proposal and the response, then sent only when submitOffer is true.
/// </summary>
public partial class CodeurSessionWindow : Window
{
    /// <summary>
    /// The browser profile lives next to the program's profiles, so the site's sign-in lasts from
    /// one session to the next.
    /// </summary>
    private static readonly string UserDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GalsaVik",
        "CodeurProjectWatcher",
        "WebView2");

    /// <summary>
    /// The offer form is the one posting to the offers resource, whose edit links the page parser
    /// reads; its fields are found by the end of their names. Returns whether the form was there.
    /// </summary>
    private const string FillOfferScript =
        """
        (function (offer) {
            var form = document.querySelector('form[action*="offers"]');
            if (!form) return false;
            function fill(selector, value) {
                var field = form.querySelector(selector);
                if (!field) return;
                field.value = value;
                field.dispatchEvent(new Event('input', { bubbles: true }));
                field.dispatchEvent(new Event('change', { bubbles: true }));
            }
            fill('[name$="[amount]"]', offer.price);
            fill('[name$="[pricing_mode]"]', offer.pricingMode);
            fill('[name$="[duration]"]', offer.deliveryDays);
            fill('textarea', offer.response);
            if (offer.submit) form.requestSubmit();
            return true;
        })
        """;

    private readonly string _url;
    private readonly CodeurProject _project;
    private readonly bool _submitOffer;
    private readonly ApplicationProposal _proposal;
    private readonly string _response;

    public CodeurSessionWindow(
        string url,
        CodeurProject project,
        bool submitOffer,
        ApplicationProposal proposal,
        string response)
    {
        InitializeComponent();

        _url = url;
        _project = project;
        _submitOffer = submitOffer;
        _proposal = proposal;
        _response = response;

        TxtPrice.Text = $"Prix : {proposal.Price} € — {proposal.PriceReason}";
        TxtDelay.Text =
            $"Délai : {proposal.DeliveryDays} jours, premier résultat sous {proposal.FirstResultDays} jour(s) — " +
            proposal.DelayReason;
        TxtManualReview.Visibility = proposal.RequiresManualReview ? Visibility.Visible : Visibility.Collapsed;

        Loaded += CodeurSessionWindow_Loaded;
    }

    private async void CodeurSessionWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (!Uri.TryCreate(_url, UriKind.Absolute, out Uri? uri))
        {
            MessageBox.Show(
                this,
                "Cette annonce n'a pas d'adresse Codeur.",
                "Préremplissage Codeur",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            Close();
            return;
        }

        try
        {
            CoreWebView2Environment environment =
                await CoreWebView2Environment.CreateAsync(null, UserDataFolder);

            await WebView.EnsureCoreWebView2Async(environment);

            WebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            WebView.CoreWebView2.Navigate(uri.ToString());
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"Le navigateur intégré (WebView2) n'a pas pu démarrer.\n\n{ex.Message}",
                "Préremplissage Codeur",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Other pages, such as the sign-in page, are left alone: they hold no client details and no
    /// offer form.
    /// </summary>
    private async void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess || !IsListingPage(WebView.Source))
        {
            return;
        }

        try
        {
            string html = JsonSerializer.Deserialize<string>(
                await WebView.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML")) ?? "";

            _project.AuthenticatedInfo = CodeurAuthenticatedPageParser.Parse(html);

            if (_project.AuthenticatedInfo.HasApplied)
            {
                TxtOfferState.Text = "Une offre a déjà été déposée sur cette annonce.";
                return;
            }

            string offer = JsonSerializer.Serialize(new
            {
                price = _proposal.Price?.ToString() ?? "",
                pricingMode = _proposal.PricingMode,
                deliveryDays = _proposal.DeliveryDays.ToString(),
                response = _response,
                submit = _submitOffer
            });

            string filled = await WebView.CoreWebView2.ExecuteScriptAsync($"{FillOfferScript}({offer})");

            TxtOfferState.Text = filled != "true"
                ? "Formulaire d'offre introuvable : connectez-vous à Codeur.com puis rouvrez l'annonce."
                : _submitOffer
                    ? "Offre envoyée."
                    : "Formulaire d'offre prérempli : vérifiez-le puis envoyez-le.";
        }
        catch (Exception ex)
        {
            TxtOfferState.Text = "Lecture de la page impossible : " + ex.Message;
        }
    }

    private bool IsListingPage(Uri? source)
    {
        return source is not null
            && string.Equals(
                source.GetLeftPart(UriPartial.Path).TrimEnd('/'),
                new Uri(_url).GetLeftPart(UriPartial.Path).TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
