namespace JalvaLix.Licensing;

/// <summary>Résultat d'une activation de licence.</summary>
public sealed class ActivationResult
{
    /// <summary>
    /// Nothing here ties Info or Error to the value of Success.
    /// </summary>
    public bool Success { get; init; }
    public LicenseInfo? Info { get; init; }
    public string? Error { get; init; }
}
