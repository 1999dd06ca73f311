// Stand-in for Glade's account service (the "api/" that AccountClient signs in to): guest accounts kept in memory,
// and session tokens (HS256, audience glade-world, signed with JWT_SECRET) that the world server checks with Jwt.TryVerify.
// Start: JWT_SECRET=<secret> dotnet run --project stubs/AccountService -- --port 8081
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Each POST to /api/guest stores a new random secret against a new account id in a dictionary that
/// all requests to one listener share, so accounts last only as long as that listener. /api/session
/// trades a known secret for a token that expires an hour later. Other methods get 405 and other
/// paths 404. A body that is not JSON, or a secret that is not a string, gets 400. A missing or
/// unknown secret gets 401.
/// </summary>
public static class AccountService
{
    const int TokenSeconds = 3600;

    public static void Main(string[] args)
    {
        int flag = Array.IndexOf(args, "--port");
        int port = flag >= 0 && flag + 1 < args.Length ? int.Parse(args[flag + 1]) : 8081;
        string key = Environment.GetEnvironmentVariable("JWT_SECRET");
        if (string.IsNullOrEmpty(key))
        {
            Console.Error.WriteLine("JWT_SECRET is not set");
            Environment.Exit(1);
        }
        using var listener = Listen(port, key);
        Console.WriteLine($"account service listening on http://127.0.0.1:{port}/api/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Serves /api/guest and /api/session on 127.0.0.1:port until the listener is closed.</summary>
    public static HttpListener Listen(int port, string key)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var accounts = new ConcurrentDictionary<string, string>(); // secret -> accountId
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                Answer(context, accounts, key);
            }
        });
        return listener;
    }

    static void Answer(HttpListenerContext context, ConcurrentDictionary<string, string> accounts, string key)
    {
        int status = 200;
        object reply = null;
        string route = context.Request.Url.AbsolutePath;
        if (context.Request.HttpMethod != "POST") status = 405;
        else if (route == "/api/guest")
        {
            string id = Guid.NewGuid().ToString("N"), secret = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            accounts[secret] = id;
            reply = new { accountId = id, secret };
        }
        else if (route == "/api/session")
        {
            try
            {
                using var body = JsonDocument.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                if (body.RootElement.TryGetProperty("secret", out var secret)
                    && secret.GetString() is string known && accounts.TryGetValue(known, out string id))
                {
                    long expiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TokenSeconds;
                    reply = new { accountId = id, token = Token(id, expiresAt, key), expiresAt };
                }
                else status = 401;
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { status = 400; }
        }
        else status = 404;
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(reply ?? new { error = status });
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>A JWT naming the account (sub) for the world server, signed HS256 with the key.</summary>
    static string Token(string account, long exp, string key)
    {
        string signed = Part(new { alg = "HS256", typ = "JWT" }) + "." + Part(new { sub = account, aud = "glade-world", exp });
        return signed + "." + Base64Url.EncodeToString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.ASCII.GetBytes(signed)));
    }

    static string Part(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
}
