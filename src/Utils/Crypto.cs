/*
 * Hashes text with MD5 over its UTF-8 bytes, treating null as empty, and returns the 16-byte
 * digest as 32 lowercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace IxroVex.Utils;

internal static class Crypto
{
    public static string Md5Hex(string input)
    {
        var bytes = Encoding.UTF8.GetBytes(input ?? "");
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(bytes);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
