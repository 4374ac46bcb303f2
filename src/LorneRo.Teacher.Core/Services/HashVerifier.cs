/*
 * Checks a file against an expected MD5 or SHA-256 hex string, choosing the algorithm from the
 * string's length.
 */
using System.Security.Cryptography;

namespace LorneRo.Teacher.Core.Services;

/// <summary>文件哈希校验</summary>
public static class HashVerifier
{
    /// <summary>校验文件哈希（支持 MD5 和 SHA256）</summary>
    public static async Task<bool> VerifyFileAsync(string filePath, string expectedHash, CancellationToken cancellationToken)
    {
        // A blank expected hash skips verification and counts as a match.
        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            return true;
        }

        string normalized = expectedHash.Trim().Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();

        await using var stream = File.OpenRead(filePath);
        // After normalization, 32 characters means MD5 and 64 means SHA-256. Any other length
        // returns false without hashing; for example, "AB-CD" becomes "abcd", which fails.
        byte[] hashBytes = normalized.Length switch
        {
            32 => await MD5.HashDataAsync(stream, cancellationToken),
            64 => await SHA256.HashDataAsync(stream, cancellationToken),
            _ => Array.Empty<byte>()
        };

        if (hashBytes.Length == 0)
        {
            return false;
        }

        return Convert.ToHexString(hashBytes).ToLowerInvariant() == normalized;
    }
}
