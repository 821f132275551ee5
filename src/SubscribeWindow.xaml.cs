using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using JalvaLix.Licensing;

namespace JalvaLix;

/// <summary>
/// Fenêtre modale d'invitation à s'abonner.
///
/// Deux modes : <see cref="SubscribePromptMode.Trial"/> pendant la période d'essai
/// (invitation douce) et <see cref="SubscribePromptMode.Expired"/> une fois l'essai
/// terminé (invitation bloquante — l'application ne fonctionne plus).
/// </summary>
public partial class SubscribeWindow : Window
{
    private const string PurchaseUrl = "https://vendor.example/logiciels.php";

    private readonly SubscribePromptMode _mode;
    private readonly LicenseManager _licence;
    /// <summary>
    /// Keeps OnClosing from calling Shutdown a second time; Shutdown closes this window again and
    /// re-enters OnClosing.
    /// </summary>
    private bool _userChoseQuit;       // true seulement si l'utilisateur a cliqué « Quitter »
    private bool _champVierge = true;  // vrai tant que l'utilisateur n'a pas tapé dans le champ

    public bool SubscribeRequested { get; private set; }

    public SubscribeWindow(SubscribePromptMode mode, int daysRemaining, LicenseManager licence)
    {
        InitializeComponent();
        _mode = mode;
        _licence = licence;
        Configure(mode, daysRemaining);
    }

    /// <summary>
    /// In Trial mode TitleText is not set, so it keeps its XAML text.
    /// </summary>
    private void Configure(SubscribePromptMode mode, int days)
    {
        if (mode == SubscribePromptMode.Trial)
        {
            HeaderBar.Background  = new SolidColorBrush(Color.FromRgb(29, 39, 64));
            HeaderIcon.Text       = "⚡";
            SubtitleText.Text     = "Votre essai gratuit est en cours — activez JalvaLix Pro avant qu'il ne se termine.";
            CountdownBox.Background   = new SolidColorBrush(Color.FromRgb(22, 29, 46));
            CountdownBox.BorderBrush  = new SolidColorBrush(Color.FromRgb(232, 132, 60));
            CountdownText.Foreground  = new SolidColorBrush(Color.FromRgb(232, 132, 60));
            // Any value of 1 or less, including 0 or negative, shows the last-day message.
            CountdownText.Text        = days > 1 ? $"Plus que {days} jours d'essai gratuit" : "Dernier jour d'essai gratuit !";
            LaterButton.Content       = "Plus tard";
        }
        else
        {
            HeaderBar.Background  = new SolidColorBrush(Color.FromRgb(58, 13, 18));
            HeaderIcon.Text       = "⚠";
            TitleText.Text        = "VOTRE ESSAI GRATUIT EST TERMINÉ";
            SubtitleText.Text     = "Les optimisations de JalvaLix sont désactivées tant qu'une licence n'est pas activée.";
            CountdownBox.Background   = new SolidColorBrush(Color.FromRgb(31, 10, 13));
            CountdownBox.BorderBrush  = new SolidColorBrush(Color.FromRgb(224, 85, 85));
            CountdownText.Foreground  = new SolidColorBrush(Color.FromRgb(255, 138, 147));
            CountdownText.Text        = "Essai gratuit expiré";
            LaterButton.Content       = "Quitter l'application";
        }
    }

    private void ChampCle_GotFocus(object sender, RoutedEventArgs e)
    {
        // Premier focus : on efface le texte d'exemple pour laisser place à l'utilisateur.
        if (!_champVierge) return;
        ChampCle.Text = "";
        _champVierge = false;
    }

    private async void OnActiverCle(object sender, RoutedEventArgs e)
    {
        TexteErreurActivation.Visibility = Visibility.Collapsed;
        var resultat = await _licence.ActivateAsync(ChampCle.Text);
        if (resultat.Success)
        {
            // Set before Close so OnClosing does not treat a successful activation as quitting the
            // expired prompt.
            SubscribeRequested = true;
            MessageBox.Show("Licence activée avec succès. Merci pour votre confiance !", "JalvaLix",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult throws if the window was not opened with ShowDialog; Close
            // still runs either way.
            try { DialogResult = true; } catch { }
            Close();
        }
        else
        {
            // Falls back to a generic message when the activation result has no error text.
            TexteErreurActivation.Text = resultat.Error ?? "Activation impossible.";
            TexteErreurActivation.Visibility = Visibility.Visible;
        }
    }

    private void OnSubscribe(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute = true ouvre l'URL dans le navigateur par défaut.
            Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true });
        }
        catch { /* Impossible d'ouvrir le navigateur : on ne bloque pas l'utilisateur pour autant. */ }
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        // In Expired mode, "Later" is relabelled "Quit" and ends the whole application instead of
        // returning to the caller.
        if (_mode == SubscribePromptMode.Expired)
        {
            _userChoseQuit = true;
            Application.Current.Shutdown();
            return;
        }
        try { DialogResult = false; } catch { }
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Une fermeture par la croix ou par Escape sur la fenêtre bloquante quitte
        // aussi l'application : l'utilisateur ne peut pas « contourner » le message.
        if (_mode == SubscribePromptMode.Expired && !SubscribeRequested && !_userChoseQuit)
        {
            // Set before Shutdown because Shutdown closes this window again and comes back here.
            _userChoseQuit = true;
            Application.Current.Shutdown();
        }
        base.OnClosing(e);
    }
}

/// <summary>Mode de la fenêtre d'abonnement : rappel pendant l'essai, ou essai terminé.</summary>
public enum SubscribePromptMode
{
    Trial,
    Expired
}
