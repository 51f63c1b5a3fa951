/*
 * Encrypts a folder path with AES-GCM under a 32-byte key supplied as Base64url. The output is
 * Base64url text laid out as a 12-byte random nonce, then the ciphertext, then a 16-byte tag.
 * Decrypt splits exactly this layout, so the two methods must change together.
 */
using System.Security.Cryptography;
using System.Text;

namespace TalreRia.Core;

public static class FolderSelectionCipher
{
    public static string Encrypt(string encryptionKey, string folder)
    {
        var key = Base64UrlDecode(encryptionKey);
        if (key.Length is not 32) throw new System.InvalidOperationException("目录同步密钥无效");
        var plain = Encoding.UTF8.GetBytes(folder);
        // A fresh random nonce on each call makes the same folder encrypt differently every time,
        // and a GCM nonce must not repeat under one key.
        var iv = RandomNumberGenerator.GetBytes(12);
        var encrypted = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, tag.Length)) aes.Encrypt(iv, plain, encrypted, tag);
        var combined = new byte[iv.Length + tag.Length + encrypted.Length];
        Buffer.BlockCopy(iv, 0, combined, 0, iv.Length);
        Buffer.BlockCopy(encrypted, 0, combined, iv.Length, encrypted.Length);
        Buffer.BlockCopy(tag, 0, combined, iv.Length + encrypted.Length, tag.Length);
        return Base64UrlEncode(combined);
    }

    public static string Decrypt(string encryptionKey, string payload)
    {
        var key = Base64UrlDecode(encryptionKey);
        if (key.Length is not 32) throw new System.InvalidOperationException("目录同步密钥无效");
        var combined = Base64UrlDecode(payload);
        // The minimum of 28 bytes is the nonce plus the tag with an empty path, and a 20-byte path
        // gives 48 bytes. A wrong key or an altered payload makes AesGcm.Decrypt throw instead of
        // returning text.
        if (combined.Length < 28) throw new System.InvalidOperationException("密文无效");
        var iv = combined.AsSpan(0, 12);
        var tag = combined.AsSpan(combined.Length - 16, 16);
        var encrypted = combined.AsSpan(12, combined.Length - 28);
        var plain = new byte[encrypted.Length];
        using (var aes = new AesGcm(key, tag.Length)) aes.Decrypt(iv, encrypted, tag, plain);
        return Encoding.UTF8.GetString(plain);
    }

    public static string Base64UrlEncode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] Base64UrlDecode(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding: a 6-character input gains "==" and a multiple of 4 gains
        // none, while a remainder of 1 still fails in FromBase64String.
        text += new string('=', (4 - text.Length % 4) % 4);
        return Convert.FromBase64String(text);
    }
}
