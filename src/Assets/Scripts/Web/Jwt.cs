/*
 * Verifies a dot-separated three-part token: all parts must base64url-decode, an HMAC-SHA256 keyed
 * by the secret's UTF-8 bytes must match the third, and only then are header and claims parsed.
 * Success needs alg HS256, a nonempty sub, aud equal to Audience and a future exp, and yields sub
 * as account.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// HS256 check for a signed token, giving the account it names.
/// </summary>
public static class Jwt
{
    public const string Audience = "glade-world";

    public static bool TryVerify(string token, string secret, out string account)
    {
        account = null;
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(secret)) return false;
        var parts = token.Split('.');
        if (parts.Length != 3) return false;

        var head = Decode(parts[0]);
        var body = Decode(parts[1]);
        var sig = Decode(parts[2]);
        if (head == null || body == null || sig == null) return false;

        using (var mac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
        {
            // The MAC covers the encoded text of the first two parts, not their decoded bytes.
            var expect = mac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!SameBytes(expect, sig)) return false;
        }

        try
        {
            if (JsonUtility.FromJson<Header>(Encoding.UTF8.GetString(head))?.alg != "HS256")
                return false;
            var claims = JsonUtility.FromJson<Claims>(Encoding.UTF8.GetString(body));
            // An exp equal to the current Unix second already fails.
            if (claims == null || string.IsNullOrEmpty(claims.sub)
                || claims.aud != Audience || claims.exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return false;
            account = claims.sub;
            return true;
        }
        catch (ArgumentException) { return false; }
    }

    static byte[] Decode(string base64Url)
    {
        var b = base64Url.Replace('-', '+').Replace('_', '/');
        // Restores padding: a 6-character part gets (4 - 2) % 4 = 2 '=' signs, while an
        // 8-character part gets none.
        b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
        try { return Convert.FromBase64String(b); }
        catch (FormatException) { return null; }
    }

    static bool SameBytes(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        var diff = 0;
        // Every byte pair is checked with no early exit.
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    [Serializable]
    class Header { public string alg; }

    [Serializable]
    class Claims { public string sub; public string aud; public long exp; }
}
