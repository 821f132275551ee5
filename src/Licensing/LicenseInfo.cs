using System;
using System.Security.Cryptography;

namespace JalvaLix.Licensing;

/// <summary>Plan de licence.</summary>
public enum PlanType
{
    Trial,
    Monthly,
    Yearly,
    Lifetime
}

/// <summary>État d'activation résolu pour l'application.</summary>
public enum LicenseStatus
{
    /// <summary>Aucune licence valide — période d'essai en cours.</summary>
    Trial,
    /// <summary>Licence payée active (en ligne).</summary>
    Active,
    /// <summary>Licence activée mais lue depuis le cache hors-ligne.</summary>
    Offline,
    /// <summary>Licence expirée.</summary>
    Expired,
    /// <summary>Licence invalide ou révoquée.</summary>
    Invalid
}

/// <summary>
/// Information de licence exposée au reste de l'application.
/// </summary>
public sealed class LicenseInfo
{
    public LicenseStatus Status { get; init; }
    public PlanType Plan { get; init; }
    /// <summary>
    /// Ignored by DisplayText for an Active Lifetime licence.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Jours restants avant expiration (0 si déjà expiré ou inconnu).</summary>
    public int DaysRemaining
    {
        get
        {
            // No expiry gives 0, so a Trial without a date shows 0 days left.
            if (ExpiresAt is null) return 0;
            var now = DateTimeOffset.Now;
            var today = now.LocalDateTime.Date;
            // Subtracting local calendar dates ignores the time of day: an expiry at 00:10
            // tomorrow, seen at 23:50 today, counts as 1 day.
            var diff = (ExpiresAt.Value.ToLocalTime().Date - today).Days;
            // A past expiry clamps to 0, the same as one later today; ExpiresToday tells them
            // apart by comparing exact instants.
            return Math.Max(0, diff);
        }
    }

    /// <summary>Indique si la licence expire aujourd'hui sans être encore expirée.</summary>
    public bool ExpiresToday => ExpiresAt is not null && DaysRemaining == 0
        ? DateTimeOffset.Now <= ExpiresAt.Value
        : false;

    /// <summary>Indique si l'utilisateur peut utiliser l'application.</summary>
    public bool IsUsable => Status is LicenseStatus.Trial or LicenseStatus.Active or LicenseStatus.Offline;

    /// <summary>
    /// Trial and any unlisted plan value both read Essai.
    /// </summary>
    private string PlanLabel => Plan switch
    {
        PlanType.Monthly => "Mensuelle",
        PlanType.Yearly => "Annuelle",
        PlanType.Lifetime => "À vie",
        _ => "Essai"
    };

    /// <summary>Texte court affiché dans l'interface.</summary>
    public string DisplayText => Status switch
    {
        LicenseStatus.Trial => ExpiresToday
            ? "Version d'essai — expire aujourd'hui"
            : $"Version d'essai — {DaysRemaining} jour(s) restant(s)",
        LicenseStatus.Active => Plan == PlanType.Lifetime
            ? "Licence À vie active — accès permanent"
            : $"Licence {PlanLabel} active — expire le {ExpiresAt:dd/MM/yyyy}",
        LicenseStatus.Offline => ExpiresToday
            ? $"Licence {PlanLabel} (hors-ligne) — expire aujourd'hui"
            : $"Licence {PlanLabel} (hors-ligne) — {DaysRemaining} jour(s) restant(s)",
        LicenseStatus.Expired => "Licence expirée — veuillez renouveler votre abonnement",
        _ => "Licence invalide ou révoquée"
    };
}
