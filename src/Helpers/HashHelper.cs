/*
 * Computes SHA-256 hashes of bytes or UTF-8 strings with one shared algorithm instance.
 */
using System.Security.Cryptography;
using System.Text;

namespace CyveTor.Db;

public static class HashHelper
{
    private static readonly HashAlgorithm _hashAlgorithm = SHA256.Create();

    public static byte[] GetHash(byte[] value)
    {
        // HashAlgorithm instances are not thread-safe, so calls on the shared one are serialized.
        lock (_hashAlgorithm)
        {
            return _hashAlgorithm.ComputeHash(value);
        }
    }

    public static byte[] GetHash(string value)
    {
        return GetHash(Encoding.UTF8.GetBytes(value));
    }

    public static string GetHashAsBase64String(string value)
    {
        var hash = GetHash(value);
        return Convert.ToBase64String(hash);
    }
}
