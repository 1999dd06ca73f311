/*
 * Builds HS256 tokens by hand and checks Jwt.TryVerify. It must accept a token signed with the
 * secret, for its audience and not expired, returning the sub claim, and reject each variation.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class JwtTests
{
    const string Secret = "world-secret";

    /// <summary>
    /// Base64url without padding, as JWT parts use.
    /// </summary>
    static string Part(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static string Token(string claims, string secret = Secret)
    {
        string signed = Part("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Part(claims);
        using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The signature is HMAC-SHA256 over the ASCII of the header and claims parts joined by a
        // dot, encoded the same way.
        return signed + "." + Convert.ToBase64String(mac.ComputeHash(Encoding.ASCII.GetBytes(signed))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    static string Claims(string aud, long exp) => $"{{\"sub\":\"acc-7\",\"aud\":\"{aud}\",\"exp\":{exp},\"iat\":1}}";

    [Fact]
    public void TakesOnlyAGoodToken()
    {
        long later = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600;
        Assert.True(Jwt.TryVerify(Token(Claims(Jwt.Audience, later)), Secret, out string account));
        Assert.Equal("acc-7", account);
        Assert.False(Jwt.TryVerify(Token(Claims(Jwt.Audience, later), "other-secret"), Secret, out account));
        // On failure the out account is null.
        Assert.Null(account);
        Assert.False(Jwt.TryVerify(Token(Claims("glade-hub", later)), Secret, out _));
        // later - 1200 puts the expiry 600 s in the past.
        Assert.False(Jwt.TryVerify(Token(Claims(Jwt.Audience, later - 1200)), Secret, out _));
        // Claims that are not whole JSON must be rejected, not thrown on.
        Assert.False(Jwt.TryVerify(Token("{\"sub\":"), Secret, out _));
    }
}
