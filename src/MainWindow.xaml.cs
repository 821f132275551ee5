using System.Windows;
using System.Windows.Controls;
using JalvaLix.Core;
using JalvaLix.Licensing;
using JalvaLix.Models;
using JalvaLix.Services;

namespace JalvaLix;

/// <summary>
/// Fenêtre principale : un onglet par fonction (analyse, nettoyage, démarrage, services,
/// tâches planifiées, optimisations, restauration), la licence et l'overlay en en-tête.
/// </summary>
public partial class MainWindow : Window
{
    private OverlayWindow? _overlay;

    public MainWindow()
    {
        InitializeComponent();
        TexteVersion.Text = "Version " + AppUpdateChecker.CurrentVersion;
        AfficherLicence();
        // L'analyse et la vérification de mise à jour démarrent ensemble, sans attendre l'une l'autre.
        Loaded += async (_, _) => await Task.WhenAll(Executer(BoutonAnalyser, AnalyserSysteme), VerifierMiseAJour());
    }

    /// <summary>Désactive le bouton le temps du travail, pour ne pas le lancer deux fois.</summary>
    private static async Task Executer(object bouton, Func<Task> travail)
    {
        var b = (Button)bouton;
        b.IsEnabled = false;
        try { await travail(); }
        finally { b.IsEnabled = true; }
    }

    // ---- En-tête ----

    private void AfficherLicence()
    {
        var statut = App.Licence.GetStatus();
        TexteLicence.Text = statut.DisplayText;
        BoutonLicence.Visibility = statut.Status == LicenseStatus.Active ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnLicence(object sender, RoutedEventArgs e)
    {
        var statut = App.Licence.GetStatus();
        new SubscribeWindow(SubscribePromptMode.Trial, statut.DaysRemaining, App.Licence) { Owner = this }.ShowDialog();
        AfficherLicence();
    }

    private void OnOverlay(object sender, RoutedEventArgs e)
    {
        if (_overlay is not null)
        {
            _overlay.Close();
            return;
        }
        _overlay = new OverlayWindow();
        _overlay.Closed += (_, _) => _overlay = null;
        _overlay.Show();
    }

    private async void Onglets_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Les listes des onglets remontent aussi leur SelectionChanged : seul le changement d'onglet compte.
        if (e.Source != Onglets) return;
        if (Onglets.SelectedItem == OngletNettoyage) await MesurerNettoyage();
        else if (Onglets.SelectedItem == OngletDemarrage) ListeDemarrage.ItemsSource = StartupManager.ListerProgrammes();
        else if (Onglets.SelectedItem == OngletServices) await ChargerServices();
        else if (Onglets.SelectedItem == OngletTaches) await ChargerTaches();
        else if (Onglets.SelectedItem == OngletRestaurer) ListeHistorique.ItemsSource = BackupManager.Lister();
    }

    // ---- Analyse ----

    private async void OnAnalyser(object sender, RoutedEventArgs e) => await Executer(sender, AnalyserSysteme);

    private async Task AnalyserSysteme()
    {
        TexteScore.Text = "Analyse en cours…";
        var r = await SystemScanner.Analyser();
        TexteScore.Text = $"Score : {r.Score}/100";
        TexteResume.Text =
            $"Processeur : {r.Processeur} ({r.CoeursPhysiques} cœurs, {r.CoeursLogiques} threads)\n" +
            $"Mémoire vive : {r.RamUtiliseeGo} / {r.RamTotaleGo} Go utilisés\n" +
            $"Carte graphique : {r.CarteGraphique}\n" +
            $"Disque système : {r.TypeDisqueSysteme}, {r.EspaceLibreGo} Go libres sur {r.EspaceTotalGo} Go\n" +
            $"Windows : {r.VersionWindows}\n" +
            $"Antivirus : {r.Antivirus}\n" +
            $"Plan d'alimentation : {r.PlanAlimentation}\n" +
            $"Services actifs : {r.ServicesActifs} — programmes au démarrage : {r.ProgrammesDemarrage}";
        ListeDetections.ItemsSource = r.Detections;
    }

    // ---- Nettoyage ----

    private async Task MesurerNettoyage()
    {
        var (temporaires, windowsUpdate) = await CleanerService.AnalyserTailles();
        var navigateurs = await CleanerService.AnalyserTailleCacheNavigateurs();
        TexteTailles.Text = $"Fichiers temporaires : {CleanerService.FormaterTaille(temporaires)}\n" +
                            $"Cache Windows Update : {CleanerService.FormaterTaille(windowsUpdate)}\n" +
                            $"Cache des navigateurs : {CleanerService.FormaterTaille(navigateurs)}";
    }

    private Task Nettoyer(object bouton, Func<Task<CleanerService.ResultatNettoyage>> nettoyage) => Executer(bouton, async () =>
    {
        TexteNettoyage.Text = "Nettoyage en cours…";
        var r = await nettoyage();
        TexteNettoyage.Text = $"{CleanerService.FormaterTaille(r.OctetsLiberes)} libérés — {r.FichiersSupprimes} fichier(s) " +
                              $"supprimé(s), {r.FichiersIgnores} ignoré(s) car en cours d'utilisation.";
        await MesurerNettoyage();
    });

    private async void OnNettoyerTemporaires(object sender, RoutedEventArgs e) =>
        await Nettoyer(sender, CleanerService.NettoyerTemporaires);

    private async void OnNettoyerWindowsUpdate(object sender, RoutedEventArgs e) =>
        await Nettoyer(sender, CleanerService.NettoyerCacheWindowsUpdate);

    private async void OnNettoyerNavigateurs(object sender, RoutedEventArgs e) =>
        await Nettoyer(sender, CleanerService.NettoyerCacheNavigateurs);

    private async void OnViderCorbeille(object sender, RoutedEventArgs e) => await Executer(sender, async () =>
    {
        TexteNettoyage.Text = await CleanerService.ViderCorbeille();
        await MesurerNettoyage();
    });

    // ---- Démarrage ----

    private void OnDesactiverDemarrage(object sender, RoutedEventArgs e)
    {
        if (ListeDemarrage.SelectedItem is not StartupItem element)
        {
            TexteDemarrage.Text = "Sélectionnez un programme.";
            return;
        }
        TexteDemarrage.Text = StartupManager.Desactiver(element);
        ListeDemarrage.ItemsSource = StartupManager.ListerProgrammes();
    }

    // ---- Services ----

    private async Task ChargerServices() => ListeServices.ItemsSource = await Task.Run(ServiceManager.Analyser);

    private async void OnDesactiverService(object sender, RoutedEventArgs e)
    {
        if (ListeServices.SelectedItem is not ServiceCatalogEntry service)
        {
            TexteServices.Text = "Sélectionnez un service.";
            return;
        }
        if (MessageBox.Show($"Désactiver le service {service.DisplayName} ({service.Nom}) ?\n\n{service.Consequence}",
                "JalvaLix — Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await Executer(sender, async () =>
        {
            TexteServices.Text = await ServiceManager.Desactiver(service.Nom);
            await ChargerServices();
        });
    }

    // ---- Tâches planifiées ----

    private async Task ChargerTaches() => ListeTaches.ItemsSource = await ScheduledTaskManager.Analyser();

    private async void OnDesactiverTache(object sender, RoutedEventArgs e)
    {
        if (ListeTaches.SelectedItem is not ScheduledTaskCatalogEntry tache)
        {
            TexteTaches.Text = "Sélectionnez une tâche.";
            return;
        }
        await Executer(sender, async () =>
        {
            TexteTaches.Text = await ScheduledTaskManager.Desactiver(tache.Chemin);
            await ChargerTaches();
        });
    }

    // ---- Optimisations ----

    private void OnReduireTelemetrie(object sender, RoutedEventArgs e) =>
        TexteOptimisations.Text = TelemetryService.Reduire();

    private void OnEffetsVisuels(object sender, RoutedEventArgs e) =>
        TexteOptimisations.Text = VisualEffectsService.ActiverMeilleuresPerformances();

    private async void OnBenchmark(object sender, RoutedEventArgs e) => await Executer(sender, async () =>
    {
        TexteOptimisations.Text = "Benchmark en cours…";
        var r = await BenchmarkService.Lancer();
        TexteOptimisations.Text = $"Benchmark CPU : latence moyenne {r.LatenceMoyenneMs:F2} ms, " +
                                  $"{r.ScoreHachagesParSeconde:N0} hachages par seconde.";
    });

    // ---- Restaurer ----

    private async void OnRestaurer(object sender, RoutedEventArgs e)
    {
        if (ListeHistorique.SelectedItem is not OptimizationRecord enregistrement)
        {
            TexteRestaurer.Text = "Sélectionnez une opération.";
            return;
        }
        await Executer(sender, async () =>
        {
            TexteRestaurer.Text = await BackupManager.Restaurer(enregistrement);
            ListeHistorique.ItemsSource = BackupManager.Lister();
        });
    }

    // ---- Mise à jour ----

    private async Task VerifierMiseAJour()
    {
        var info = await AppUpdateChecker.CheckAsync();
        if (info is null) return;

        var texte = $"La version {info.Version} de JalvaLix est disponible (version actuelle {AppUpdateChecker.CurrentVersion}).\n\n{info.Notes}\n\n";
        if (info.Mandatory)
            MessageBox.Show(texte + "Cette mise à jour est obligatoire : elle va être installée.", "JalvaLix — Mise à jour",
                MessageBoxButton.OK, MessageBoxImage.Information);
        else if (MessageBox.Show(texte + "L'installer maintenant ?", "JalvaLix — Mise à jour",
                     MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        var progression = new Progress<int>(p => TexteMiseAJour.Text = $"Téléchargement de la mise à jour : {p} %");
        var fichier = await SelfUpdater.DownloadAsync(info, progression);
        if (fichier is not null && SelfUpdater.ApplyAndRestart(fichier))
            Application.Current.Shutdown();
        else
            TexteMiseAJour.Text = "La mise à jour n'a pas pu être installée (détails dans le journal).";
    }
}
