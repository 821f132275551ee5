using JalvaLix.Helpers;
using JalvaLix.Licensing;
using Xunit;

namespace JalvaLix.Tests;

public class LicenceTests
{
    /// <summary>Chaque test de licence a son propre XDG_CONFIG_HOME (historique d'essai, clé DPAPI).</summary>
    public LicenceTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Environnement.NouveauDossier());

    [Fact]
    public void PremierDemarrage_OuvreUnEssaiDeSeptJours_QueLHistoriqueGarde()
    {
        var statut = new LicenseManager(Environnement.NouveauDossier()).GetStatus();

        Assert.Equal(LicenseStatus.Trial, statut.Status);
        Assert.Equal(LicenseManager.TrialDays, statut.DaysRemaining);
        Assert.True(statut.IsUsable);
        Assert.Equal("Version d'essai — 7 jour(s) restant(s)", statut.DisplayText);

        // license.dat absent (autre dossier) : l'essai repart du premier début noté.
        var second = new LicenseManager(Environnement.NouveauDossier()).GetStatus();
        Assert.Equal(statut.ExpiresAt, second.ExpiresAt);
    }

    [Fact]
    public void EssaiCommenceIlYAHuitJours_EstExpire()
    {
        TrialStore.SaveStart(DateTimeOffset.Now.AddDays(-8));

        var statut = new LicenseManager(Environnement.NouveauDossier()).GetStatus();

        Assert.Equal(LicenseStatus.Expired, statut.Status);
        Assert.False(statut.IsUsable);
    }

    [Fact]
    public async Task Activation_RefuseUneCleMalFormee_PuisEchoueSansServeur()
    {
        // Comme App.OnStartup : le statut est lu avant toute activation.
        var licence = new LicenseManager(Environnement.NouveauDossier());
        Assert.Equal(LicenseStatus.Trial, licence.GetStatus().Status);

        var malFormee = await licence.ActivateAsync("ABCDEFGH-XXXXX-XXXXX-XXXXX-XXXX");
        Assert.False(malFormee.Success);
        Assert.Equal("Format de clé invalide (JOPT-XXXX-XXXX-XXXX).", malFormee.Error);

        var sansServeur = await licence.ActivateAsync(" jopt-ab12-cd34-ef56 ");
        Assert.False(sansServeur.Success);
        Assert.StartsWith("Impossible de joindre le serveur", sansServeur.Error);
        Assert.Equal(LicenseStatus.Trial, licence.GetStatus().Status);
    }

    [Fact]
    public void DisplayText_SuitLeStatutEtLePlan()
    {
        var dans10Jours = DateTimeOffset.Now.AddDays(10);
        string Texte(LicenseStatus statut, PlanType plan, DateTimeOffset? fin) =>
            new LicenseInfo { Status = statut, Plan = plan, ExpiresAt = fin }.DisplayText;

        Assert.Equal("Licence À vie active — accès permanent", Texte(LicenseStatus.Active, PlanType.Lifetime, null));
        Assert.Equal($"Licence Mensuelle active — expire le {dans10Jours:dd/MM/yyyy}",
            Texte(LicenseStatus.Active, PlanType.Monthly, dans10Jours));
        Assert.Equal("Licence Annuelle (hors-ligne) — 10 jour(s) restant(s)",
            Texte(LicenseStatus.Offline, PlanType.Yearly, dans10Jours));
        Assert.Equal("Licence expirée — veuillez renouveler votre abonnement",
            Texte(LicenseStatus.Expired, PlanType.Monthly, DateTimeOffset.Now.AddDays(-1)));
        Assert.Equal("Licence invalide ou révoquée", Texte(LicenseStatus.Invalid, PlanType.Monthly, dans10Jours));
        Assert.Equal("Version d'essai — expire aujourd'hui",
            Texte(LicenseStatus.Trial, PlanType.Trial, new DateTimeOffset(DateTime.Today.AddDays(1).AddSeconds(-1))));
    }
}
