// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws off Windows.
// The tests compile it in place of the package: the called members only, encrypting for real with
// AES-GCM under a random per-user key kept in the user's profile (~/.config/FastEdiMistral/dpapi.key).
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Nonce, tag and cipher text in one array; the entropy, when given, is bound in as associated data.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    /// <summary>Throws CryptographicException for data that this user's key did not protect.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is too short to be protected data.");
        var result = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
        return result;
    }

    /// <summary>The user's key, made on first use and readable by this user only.</summary>
    private static byte[] UserKey()
    {
        var path = IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "FastEdiMistral", "dpapi.key");
        if (IO.File.Exists(path))
            return IO.File.ReadAllBytes(path);
        IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        var options = new IO.FileStreamOptions { Mode = IO.FileMode.CreateNew, Access = IO.FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = IO.UnixFileMode.UserRead | IO.UnixFileMode.UserWrite;
        using (var file = new IO.FileStream(path, options))
            file.Write(key);
        return key;
    }
}
