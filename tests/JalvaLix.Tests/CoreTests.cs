using JalvaLix.Core;
using JalvaLix.Models;
using JalvaLix.Services;
using Xunit;

namespace JalvaLix.Tests;

public class CoreTests
{
    [Fact]
    public async Task PowerShellRunner_RendLaSortie_EtEchoueProprement()
    {
        var ok = await PowerShellRunner.Executer("echo", "bonjour", 10);
        Assert.True(ok.Succes);
        Assert.Equal("bonjour", ok.Sortie.Trim());

        var absent = await PowerShellRunner.Executer("programme-qui-n-existe-pas", "", 10);
        Assert.False(absent.Succes);
        Assert.NotEmpty(absent.Erreur);

        var debut = DateTime.Now;
        var tropLong = await PowerShellRunner.Executer("sleep", "30", timeoutSec: 1);
        Assert.False(tropLong.Succes);
        Assert.True(DateTime.Now - debut < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task RaccourciDeDemarrage_DesactivePuisRestaure_UneSeuleFois()
    {
        var raccourci = Path.Combine(Environnement.NouveauDossier(), "Outil.lnk");
        File.WriteAllText(raccourci, "raccourci");
        var element = new StartupItem { Nom = "Outil", Source = "DossierUtilisateur", CheminFichier = raccourci };

        Assert.Equal("Désactivé (réversible depuis l'onglet Restaurer).", StartupManager.Desactiver(element));
        Assert.False(File.Exists(raccourci));
        Assert.Single(Directory.GetFiles(BackupManager.DossierDemarrageDesactive), f => f.EndsWith("_Outil.lnk"));
        var enregistrement = BackupManager.Lister().First();
        Assert.Equal("demarrage-dossier", enregistrement.Categorie);

        Assert.StartsWith("Restauré", await BackupManager.Restaurer(enregistrement));
        Assert.True(File.Exists(raccourci));
        Assert.True(BackupManager.Lister().First(e => e.Id == enregistrement.Id).Restauree);

        Assert.Equal("Cette opération a déjà été restaurée.", await BackupManager.Restaurer(enregistrement));
    }

    [Fact]
    public async Task RestaurationDUnService_RemetLeDemarrage_EtRelanceSIlTournait()
    {
        var service = new OptimizationRecord
        {
            Categorie = "service",
            Reversible = true,
            DonneesRestauration = new() { ["nom"] = "DiagTrack", ["ancienDemarrage"] = "Manual", ["etaitDemarre"] = "True" }
        };
        BackupManager.Enregistrer(service);

        Environnement.FauxProgramme("sc.exe", "echo '[SC] ChangeServiceConfig ECHEC 5'; exit 1");
        Assert.Equal("Échec : [SC] ChangeServiceConfig ECHEC 5", await BackupManager.Restaurer(service));
        Assert.False(service.Restauree);

        var appels = Environnement.FauxProgramme("sc.exe");
        Assert.StartsWith("Restauré", await BackupManager.Restaurer(service));
        Assert.Equal(["config DiagTrack start= demand", "start DiagTrack"], File.ReadAllLines(appels));
    }

    [Fact]
    public async Task TacheTelemetrie_AnalyseeDesactiveePuisReactivee()
    {
        var appels = Environnement.FauxProgramme("schtasks.exe",
            "[ \"$1\" = /Query ] && echo '<Task><Settings><Enabled>false</Enabled></Settings></Task>'; exit 0");
        var chemin = ScheduledTaskManager.Catalogue[0].Chemin;

        var taches = await ScheduledTaskManager.Analyser();
        Assert.All(taches, t => Assert.Equal("Déjà désactivée", t.EtatLisible));

        Assert.Equal("Désactivée (réversible depuis l'onglet Restaurer).", await ScheduledTaskManager.Desactiver(chemin));
        var enregistrement = BackupManager.Lister().First();
        Assert.Equal(chemin, enregistrement.DonneesRestauration["chemin"]);

        Assert.StartsWith("Restauré", await BackupManager.Restaurer(enregistrement));
        Assert.Equal($"/Change /TN {chemin} /Enable", File.ReadLines(appels).Last());
    }

    [Fact]
    public void OptimisationsDuRegistre_SansRegistre_EchouentSansRienNoter()
    {
        var avant = BackupManager.Lister().Count;

        Assert.StartsWith("Échec : ", TelemetryService.Reduire());
        Assert.StartsWith("Échec : ", VisualEffectsService.ActiverMeilleuresPerformances());
        Assert.Equal(avant, BackupManager.Lister().Count);
    }
}
