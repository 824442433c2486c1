// Stand-in for DPAPI (the System.Security.Cryptography.ProtectedData package), which works on
// Windows only; compiled on non-Windows only (see README). Data is sealed with AES-GCM under a
// random key kept in a file under the user's local application data, made on first use.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

/// <summary>
/// Protect and Unprotect as DPAPI offers them: only data protected with this user's key opens;
/// anything else throws CryptographicException.
/// </summary>
public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[userData.Length];
        using var aes = new AesGcm(LoadKey(), TagSize);
        aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Korunan veri geçersiz.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataProtection");
        var path = Path.Combine(folder, "user.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(folder);
            var temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(temp, RandomNumberGenerator.GetBytes(32));
            try
            {
                File.Move(temp, path);
            }
            catch (IOException)
            {
                // Another caller made the key first; that one is kept.
                File.Delete(temp);
            }
        }
        return File.ReadAllBytes(path);
    }
}
