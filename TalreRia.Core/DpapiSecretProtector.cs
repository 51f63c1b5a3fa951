/*
 * Encrypts refresh tokens with Windows DPAPI tied to the current user and stores them as Base64
 * text. Protect throws off Windows, while TryUnprotect returns null for bad Base64, a failed
 * decryption or an unsupported platform.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace TalreRia.Core;

[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// The same entropy must be used to protect and unprotect, so changing it makes every stored
    /// token come back as null.
    /// </summary>
    private static readonly byte[] Entropy = "TalreRia.RefreshToken.v1"u8.ToArray();
    public string Protect(string plaintext)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("刷新令牌只能在 Windows 上用 DPAPI 保护。");
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser));
    }
    public string? TryUnprotect(string protectedText)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException) { return null; }
    }
}
