// Stand-in for Windows's DPAPI (System.Security.Cryptography.ProtectedData), compiled into the
// test project only: the app on Windows uses the real one from the WindowsDesktop framework.
// It really encrypts, with AES-GCM under a random key kept in one file per scope under
// XDG_CONFIG_HOME; the entropy is bound as associated data, so other entropy or altered bytes
// fail to decrypt.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int TailleNonce = 12;
    private const int TailleTag = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(TailleNonce);
        var chiffre = new byte[userData.Length];
        var tag = new byte[TailleTag];
        using var aes = new AesGcm(Cle(scope), TailleTag);
        aes.Encrypt(nonce, userData, chiffre, tag, optionalEntropy);
        return [.. nonce, .. tag, .. chiffre];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < TailleNonce + TailleTag)
            throw new CryptographicException("Données protégées trop courtes.");
        var clair = new byte[encryptedData.Length - TailleNonce - TailleTag];
        using var aes = new AesGcm(Cle(scope), TailleTag);
        aes.Decrypt(encryptedData.AsSpan(0, TailleNonce), encryptedData.AsSpan(TailleNonce + TailleTag),
            encryptedData.AsSpan(TailleNonce, TailleTag), clair, optionalEntropy);
        return clair;
    }

    private static byte[] Cle(DataProtectionScope scope)
    {
        var dossier = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")
                      ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var fichier = Path.Combine(dossier, "dpapi-stub", scope + ".key");
        if (File.Exists(fichier)) return File.ReadAllBytes(fichier);
        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
        var cle = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(fichier, cle);
        return cle;
    }
}
