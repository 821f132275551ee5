/*
 * Keeps the license state in one local file and turns it into a status for the rest of the app.
 * GetStatus reads the file, creating a dated trial on first run, and checks revocation, expiry,
 * trial and offline age in that order. ActivateAsync and ValidateAsync send requests to the server
 * over one shared HTTP client and write back what it returns. Trial checks go through
 * SyncTrialAsync, which can only move the start date earlier. Every access to the file passes
 * through Load and Save.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalvaLix.Helpers;

namespace JalvaLix.Licensing;

/// <summary>
/// Fichier local chiffré (DPAPI) contenant le plan, l'expiration et le
/// dernier token signé reçu du serveur.
/// </summary>
internal sealed class LicenseFile
{
    public PlanType Plan { get; set; } = PlanType.Trial;
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset ExpiresAt { get; set; }
    public string? Key { get; set; }
    public string? Token { get; set; }
    public string? InstallationId { get; set; }
    public bool Revoked { get; set; }
    /// <summary>
    /// Stored in UTC. GetStatus measures the offline grace from this value, and a paid plan without
    /// it counts as expired.
    /// </summary>
    public DateTimeOffset? LastServerValidationAt { get; set; }
}

public sealed class LicenseManager
{
    public const int TrialDays = 7;
    public const int OfflineGraceDays = 7;

    private const string ApiBaseUrl = "https://api.product.example/api/optimizer";
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// One client is shared by all requests. A 10-second timeout surfaces as an exception, which
    /// each caller handles as being offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _storePath;

    public LicenseManager(string licenseFolder)
    {
        Directory.CreateDirectory(licenseFolder);
        _storePath = Path.Combine(licenseFolder, "license.dat");
    }

    public LicenseInfo GetStatus()
    {
        var f = Load();
        if (f == null)
        {
            // Reusing the earliest start that TrialStore remembers means a deleted or unreadable
            // license file restarts the trial from that date. The trial only begins now when there
            // is no earlier record.
            var localStart = TrialStore.GetEarliestLocalStart()
                             ?? DateTimeOffset.Now;
            f = new LicenseFile
            {
                Plan = PlanType.Trial,
                StartedAt = localStart,
                ExpiresAt = TrialExpiryFrom(localStart),
                InstallationId = Guid.NewGuid().ToString("N")
            };
            Save(f);
            TrialStore.SaveStart(localStart);
        }

        // Because of this order, a revoked license reports Invalid even before its expiry date,
        // and an expired paid plan reports Expired whatever its grace.
        if (f.Revoked)
            return new LicenseInfo { Status = LicenseStatus.Invalid, Plan = f.Plan, ExpiresAt = f.ExpiresAt };

        if (DateTimeOffset.Now > f.ExpiresAt)
            return new LicenseInfo { Status = LicenseStatus.Expired, Plan = f.Plan, ExpiresAt = f.ExpiresAt };

        if (f.Plan == PlanType.Trial)
            return new LicenseInfo { Status = LicenseStatus.Trial, Plan = PlanType.Trial, ExpiresAt = f.ExpiresAt };

        // Licence payante : grâce hors-ligne
        if (f.LastServerValidationAt == null)
            return new LicenseInfo { Status = LicenseStatus.Expired, Plan = f.Plan, ExpiresAt = f.ExpiresAt };

        // Subtracting offset values compares instants, so the offset the value was saved with does
        // not matter. Example: a validation 3 days ago gives 72 hours, which is past one hour but
        // within seven days, so Offline. Eight days gives Expired, and 30 minutes gives Active.
        var since = DateTimeOffset.UtcNow - f.LastServerValidationAt.Value;
        if (since.TotalDays > OfflineGraceDays)
            return new LicenseInfo { Status = LicenseStatus.Expired, Plan = f.Plan, ExpiresAt = f.ExpiresAt };
        if (since.TotalHours > 1)
            return new LicenseInfo { Status = LicenseStatus.Offline, Plan = f.Plan, ExpiresAt = f.ExpiresAt };

        return new LicenseInfo { Status = LicenseStatus.Active, Plan = f.Plan, ExpiresAt = f.ExpiresAt };
    }

    public async Task<ActivationResult> ActivateAsync(string key, CancellationToken ct = default)
    {
        // Example: " jopt-ab12-cd34-ef56 " becomes "JOPT-AB12-CD34-EF56", splits into four parts
        // and passes. Only the prefix and the part lengths are checked here.
        var clean = (key ?? "").Trim().ToUpperInvariant();
        var parts = clean.Split('-');
        if (parts.Length != 4 || parts[0] != "JOPT" || parts.Skip(1).Any(p => p.Length != 4))
            return new ActivationResult { Success = false, Error = "Format de clé invalide (JOPT-XXXX-XXXX-XXXX)." };

        // The installation id is saved before the request, so a retry after a failure sends the
        // same id.
        var f = Load() ?? new LicenseFile();
        if (string.IsNullOrEmpty(f.InstallationId))
        {
            f.InstallationId = Guid.NewGuid().ToString("N");
            Save(f);
        }

        var req = new
        {
            licenseKey = clean,
            installationId = f.InstallationId,
            device = Environment.MachineName + " / " + GetOsName()
        };

        try
        {
            var resp = await Http.PostAsJsonAsync($"{ApiBaseUrl}/license/activate", req, ct).ConfigureAwait(false);
            // On a failed status, the server's own error text is used if there is one; otherwise
            // the numeric status code is shown.
            if (!resp.IsSuccessStatusCode)
            {
                var err = TryExtractError(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false))
                          ?? $"Erreur serveur ({(int)resp.StatusCode}).";
                return new ActivationResult { Success = false, Error = err };
            }

            var body = await resp.Content.ReadFromJsonAsync<ActivateResponse>(ct).ConfigureAwait(false);
            if (body == null)
                return new ActivationResult { Success = false, Error = "Réponse serveur invalide." };

            // Only a successful, parsable response changes these fields. It also clears Revoked
            // and starts the offline grace from now.
            f.Plan = ParsePlan(body.Plan);
            f.Key = clean;
            f.Token = body.Token;
            f.StartedAt = DateTimeOffset.Now;
            f.ExpiresAt = body.ExpiresAt;
            f.Revoked = false;
            f.LastServerValidationAt = DateTimeOffset.UtcNow;
            Save(f);

            return new ActivationResult
            {
                Success = true,
                Info = new LicenseInfo { Status = LicenseStatus.Active, Plan = f.Plan, ExpiresAt = f.ExpiresAt }
            };
        }
        catch (Exception)
        {
            // Any exception, including the client timeout or a cancellation, is reported as a
            // connection problem, and the license fields keep their earlier values.
            return new ActivationResult
            {
                Success = false,
                Error = "Impossible de joindre le serveur. Vérifiez votre connexion Internet."
            };
        }
    }

    /// <summary>
    /// Revalide la licence auprès du serveur. Appelée en arrière-plan.
    /// Pour un essai, le serveur fait foi pour la date de début : on ne peut
    /// pas allonger l'essai en changeant l'horloge du PC.
    /// </summary>
    public async Task ValidateAsync(CancellationToken ct = default)
    {
        var f = Load();
        if (f == null) return;

        // Essai : resynchronisation avec le serveur via l'empreinte matérielle.
        if (f.Plan == PlanType.Trial)
        {
            await SyncTrialAsync(f, ct).ConfigureAwait(false);
            return;
        }

        if (f.Token == null) return;

        var body = new { token = f.Token, installationId = f.InstallationId ?? "" };
        try
        {
            var resp = await Http.PostAsJsonAsync($"{ApiBaseUrl}/license/validate", body, ct).ConfigureAwait(false);
            // A non-success status changes nothing, just like being offline. Only a success status
            // decides between renewal and revocation.
            if (resp.IsSuccessStatusCode)
            {
                var r = await resp.Content.ReadFromJsonAsync<ValidateResponse>(ct).ConfigureAwait(false);
                if (r?.Valid == true)
                {
                    f.ExpiresAt = r.ExpiresAt;
                    f.Plan = ParsePlan(r.Plan);
                    f.LastServerValidationAt = DateTimeOffset.UtcNow;
                    Save(f);
                }
                else
                {
                    // A null body or Valid false sets Revoked. Only a successful ActivateAsync
                    // clears it again; a later valid check here does not.
                    f.Revoked = true;
                    Save(f);
                }
            }
        }
        catch
        {
            // Hors-ligne : on conserve la grâce, aucune action.
        }
    }

    /// <summary>
    /// Resynchronise l'essai avec le serveur. La date de début ne peut que
    /// reculer dans le passé, jamais avancer vers le futur ; l'historique
    /// local sert de filet hors-ligne.
    /// </summary>
    private async Task SyncTrialAsync(LicenseFile f, CancellationToken ct)
    {
        try
        {
            // Takes the earlier of TrialStore's record and the file's start, so the older date
            // wins.
            var localStart = TrialStore.GetEarliestLocalStart() ?? f.StartedAt;
            if (f.StartedAt < localStart) localStart = f.StartedAt; // ne repoussera jamais dans le futur

            var body = new
            {
                fingerprint = MachineFingerprint.Get(),
                localStartedAt = localStart,
                machineInfo = MachineFingerprint.MachineInfo()
            };
            var resp = await Http.PostAsJsonAsync($"{ApiBaseUrl}/trial/check", body, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return;

            var r = await resp.Content.ReadFromJsonAsync<TrialCheckResponse>(ct).ConfigureAwait(false);
            if (r == null) return;

            // Règle d'or : démarrage repoussé dans le PASSÉ seulement.
            var newStart = r.StartedAt < localStart ? r.StartedAt : localStart;
            // Example: a local start on the 5th and a server start on the 2nd give the 2nd, which
            // expires at midnight on the 9th. A server start on the 8th keeps the 5th. The expiry
            // is recomputed here, and the server's ExpiresAt, DaysRemaining and Expired are not
            // read.
            f.StartedAt = newStart;
            f.ExpiresAt = TrialExpiryFrom(newStart);
            Save(f);
            TrialStore.SaveStart(newStart);
        }
        catch
        {
            // Hors-ligne : on garde l'historique local.
        }
    }

    /// <summary>
    /// L'essai se compte en JOURS, pas en secondes : il expire à 00:00 (heure
    /// locale) sept jours après le jour du début. Exemple : début dimanche
    /// 02/03 20h05 → bascule le 09/03 00:00.
    /// </summary>
    private static DateTimeOffset TrialExpiryFrom(DateTimeOffset start)
    {
        // ToLocalTime().Date yields a DateTime of Unspecified kind. SpecifyKind marks it Local, so
        // the constructor applies the local offset in force on the expiry day, which can differ
        // from the start day's offset across a daylight-saving change.
        var d = start.ToLocalTime().Date;                                  // jour local du début
        var naive = DateTime.SpecifyKind(d.AddDays(TrialDays), DateTimeKind.Local); // J+7 à 00:00 local
        return new DateTimeOffset(naive);
    }

    private LicenseFile? Load()
    {
        var json = SecureStore.LoadDecrypted(_storePath);
        // An empty result and malformed JSON both yield null, which GetStatus treats as a first
        // run.
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonSerializer.Deserialize<LicenseFile>(json, JsonOpts); }
        catch { return null; }
    }

    private void Save(LicenseFile f)
    {
        var json = JsonSerializer.Serialize(f, JsonOpts);
        SecureStore.SaveEncrypted(_storePath, json);
    }

    /// <summary>
    /// The match ignores case, and a null or unrecognised plan name becomes Monthly.
    /// </summary>
    private static PlanType ParsePlan(string? plan) => plan?.ToLowerInvariant() switch
    {
        "monthly" => PlanType.Monthly,
        "yearly" => PlanType.Yearly,
        "lifetime" => PlanType.Lifetime,
        _ => PlanType.Monthly
    };

    private static string GetOsName()
    {
        try { return Environment.OSVersion.VersionString; }
        catch { return "Windows"; }
    }

    private static string? TryExtractError(string json)
    {
        try
        {
            // Either casing of the error property is accepted. A non-JSON body or a non-string
            // value throws and is caught, so the method returns null and the caller falls back to
            // the status code.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var e)) return e.GetString();
            if (doc.RootElement.TryGetProperty("Error", out var e2)) return e2.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// ReadFromJsonAsync uses web defaults, so these records bind camelCase server fields without
    /// regard to case.
    /// </summary>
    private sealed record ActivateResponse(bool Success, string? Token, string? Plan, DateTimeOffset ExpiresAt, string? Error);
    private sealed record ValidateResponse(bool Valid, string? Plan, DateTimeOffset ExpiresAt, string? Error);
    private sealed record TrialCheckResponse(DateTimeOffset StartedAt, DateTimeOffset ExpiresAt, int DaysRemaining, bool Expired);
}
