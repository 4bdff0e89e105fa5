// Stands in for Windows DPAPI, which this machine lacks: compiled into the agent only when it is
// built off Windows. The data is encrypted and authenticated with AES-GCM under a random machine key
// kept in a file that only its owner can read; the scope is not used, as the agent asks only for
// LocalMachine.
namespace System.Security.Cryptography;

internal static class ProtectedData
{
    private static byte[] MachineKey()
    {
        var path = Path.Combine(TelriNor.Agent.AgentState.Root, "machine.key");
        try
        {
            using var file = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            file.Write(RandomNumberGenerator.GetBytes(32));
        }
        catch (IOException) when (File.Exists(path)) { }
        return File.ReadAllBytes(path);
    }

    /// <summary>Returns the nonce, the tag and the cipher text, in that order.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[12 + 16 + userData.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using var aes = new AesGcm(MachineKey(), 16);
        aes.Encrypt(result.AsSpan(0, 12), userData, result.AsSpan(28), result.AsSpan(12, 16), optionalEntropy);
        return result;
    }

    /// <summary>Throws CryptographicException when the data was altered or was not protected here.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("Dados protegidos inválidos.");
        var result = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(MachineKey(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), result, optionalEntropy);
        return result;
    }
}
