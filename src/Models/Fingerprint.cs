/*
 * Produces a SHA-256 hex digest of JSON by rebuilding it with object properties sorted ordinally
 * at every depth. It then writes the result without whitespace, so key order and formatting never
 * change the hash.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Benchmark.Models;

public static class Fingerprint
{
    public static JToken Canonical(JToken token)
    {
        if (token is JObject obj)
            return new JObject(obj.Properties().OrderBy(p => p.Name, System.StringComparer.Ordinal)
                .Select(p => new JProperty(p.Name, Canonical(p.Value))));
        if (token is JArray arr)
            return new JArray(arr.Select(Canonical));
        // Leaves are copied, so the input tree is left untouched.
        return token.DeepClone();
    }

    public static string Hash(JToken token) =>
        Hash(Encoding.UTF8.GetBytes(Canonical(token).ToString(Formatting.None)));

    public static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Two lowercase hex digits per byte give a 64-character string.
        return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
    }
}
