using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using JalvaLix.Core;
using JalvaLix.Licensing;

namespace JalvaLix
{
    /// <summary>
    /// Logique d'application. Enregistre les erreurs non gérées pour rendre le
    /// logiciel fiable : aucune exception ne doit le faire planter en silence.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>Gestionnaire de licence de l'application.</summary>
        public static LicenseManager Licence { get; private set; } = null!;

        /// <summary>Date du dernier rappel d'essai montré à l'utilisateur.</summary>
        private static string FichierRappelAffiche => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalvaLix", "config", "promo.stamp");

        private static string DossierLicence => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalvaLix", "license");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Arrêt explicite : la fenêtre d'abonnement ne doit pas fermer l'application
            // avant l'ouverture de la fenêtre principale.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            DispatcherUnhandledException += (_, args) =>
            {
                Logger.Erreur($"Erreur non gérée : {args.Exception}");
                MessageBox.Show(
                    "Une erreur inattendue s'est produite :\n\n" + args.Exception.Message +
                    "\n\nL'erreur a été enregistrée dans le journal. Le logiciel peut continuer.",
                    "JalvaLix — Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Marking the exception handled keeps the dispatcher running, so the app goes on
                // after the message box instead of terminating.
                args.Handled = true;
            };

            Logger.Info($"=== JalvaLix démarré (version {typeof(App).Assembly.GetName().Version}) ===");

            // Licence : avant d'afficher quoi que ce soit, pour connaître l'offre déjà en place.
            Licence = new LicenseManager(DossierLicence);
            var statutLicence = Licence.GetStatus();
            Logger.Info($"Licence : {statutLicence.DisplayText} (statut {statutLicence.Status})");

            // Essai terminé : c'est le seul cas où l'on bloque l'accès en démarrage.
            if (!statutLicence.IsUsable)
            {
                // The zero passed here is the days remaining, since the trial has ended.
                var fenetreAbonnement = new SubscribeWindow(SubscribePromptMode.Expired, 0, Licence);
                fenetreAbonnement.ShowDialog();

                // Toujours inutilisable après la fenêtre d'abonnement : on quitte.
                statutLicence = Licence.GetStatus();
                // The status is read again because the subscription window may have activated a
                // licence; without that second read a new subscriber would still be turned away.
                if (!statutLicence.IsUsable)
                {
                    Shutdown();
                    return;
                }
            }

            var fenetre = new MainWindow();
            MainWindow = fenetre;
            // Closing the main window is the only thing that ends the app once it is shown,
            // because ShutdownMode is OnExplicitShutdown and no other window ends it.
            fenetre.Closed += (_, _) => Shutdown();
            fenetre.Show();

            // Une fois par jour seulement : un rappel qui revient à chaque démarrage
            // finit par être un énervement, pas un service.
            if (statutLicence.Status == LicenseStatus.Trial && !RappelDejaAfficheAujourdHui())
            {
                // The stamp is written before the dialog is shown, so a crash or forced close
                // during the reminder still counts as today's reminder.
                MarquerRappelAffiche();
                new SubscribeWindow(SubscribePromptMode.Trial,
                                    statutLicence.DaysRemaining, Licence).ShowDialog();
            }

            // Resynchronise la licence en arrière-plan (sans bloquer le démarrage).
            _ = Task.Run(async () =>
            {
                // This runs off the UI thread and nothing awaits it, so an exception here reaches
                // neither DispatcherUnhandledException nor the log.
                await Licence.ValidateAsync();
                Logger.Info($"Licence resynchronisée : {Licence.GetStatus().DisplayText}");
            });
        }

        private static bool RappelDejaAfficheAujourdHui()
        {
            // The comparison is exact on the yyyy-MM-dd text of the local date: a missing file,
            // edited content or a different day shows the reminder again.
            return File.Exists(FichierRappelAffiche)
                   && File.ReadAllText(FichierRappelAffiche).Trim()
                       == DateTime.Today.ToString("yyyy-MM-dd");
        }

        private static void MarquerRappelAffiche()
        {
            // The config folder may not exist yet on first launch, so it is created before the
            // write.
            Directory.CreateDirectory(Path.GetDirectoryName(FichierRappelAffiche)!);
            File.WriteAllText(FichierRappelAffiche, DateTime.Today.ToString("yyyy-MM-dd"));
        }
    }
}
