/*
 * Keeps an anonymous account in a JSON file under the persistent data path and trades its secret
 * for a session token over HTTP. The constructor loads or creates that record and gives the device
 * an id once. SignIn is a coroutine, so Token is only set after it has been run to its end. It
 * creates a guest account when no secret is stored, then posts the secret to the session route.
 * Post hands back the response text, or the failure's response code, through callbacks.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Anonymous accounts: signs the client into api/, so friends are remembered by account and
/// can see one another between visits. A client behind a bad link can still play LAN as
/// before.
/// </summary>
public class AccountClient {
    private const int TimeoutSeconds = 10;

    private readonly string api;
    private readonly string path;
    private Saved saved;
    public string Token { get; private set; }
    public string Device => saved.device;

    public AccountClient(string api) {
        this.api = api.TrimEnd('/');
        string profile = NetConfig.AccountProfile;
        // A non-empty profile gets its own file, so profile "b" reads account-b.json and keeps an
        // account apart from the default one.
        path = Path.Combine(Application.persistentDataPath,
            string.IsNullOrEmpty(profile) ? "account.json" : $"account-{profile}.json");
        saved = Load(path);
        if (saved == null && (saved = Load(Unnamed(path))) != null)
            Save(); // The first build used the product name, which carried an extra path folder
        if (saved == null) saved = new Saved();
        if (string.IsNullOrEmpty(saved.device)) {
            saved.device = Guid.NewGuid().ToString("N");
            Save();
        }
    }

    /// <summary>Signs in as an account, starting one as a guest the first time.</summary>
    public IEnumerator SignIn() {
        // Cleared first so a failed sign-in leaves Token empty rather than holding an earlier
        // session's token.
        Token = "";
        // The second pass runs only after a 401 has cleared the stored secret, so it makes a fresh
        // guest account and tries once more.
        for (int attempt = 0; attempt < 2; attempt++) {
            if (string.IsNullOrEmpty(saved.secret)) {
                Guest guest = null;
                yield return Post("/api/guest", "{}", text => guest = JsonUtility.FromJson<Guest>(text), _ => { });
                if (guest == null || string.IsNullOrEmpty(guest.secret)) yield break; // No account, LAN only
                saved.accountId = guest.accountId;
                saved.secret = guest.secret;
                Save();
                Debug.Log($"[account] a new guest account {guest.accountId}");
            }
            Session session = null;
            // Stays 0 unless the failure callback reports a response code, and only 401 discards
            // the stored account.
            long refused = 0;
            yield return Post("/api/session", JsonUtility.ToJson(new Guest { secret = saved.secret }),
                text => session = JsonUtility.FromJson<Session>(text), code => refused = code);
            if (session != null && !string.IsNullOrEmpty(session.token)) {
                Token = session.token;
                yield break;
            }
            if (refused != 401) yield break; // Unreachable, not refused, so keep the account
            saved.accountId = saved.secret = null; // Our account is gone from the server
        }
    }

    private IEnumerator Post(string route, string json,
            Action<string> done, Action<long> failed) {
        using var request = new UnityWebRequest(api + route, "POST") {
            uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json)),
            downloadHandler = new DownloadHandlerBuffer(),
            timeout = TimeoutSeconds,
        };
        request.SetRequestHeader("Content-Type", "application/json");
        yield return request.SendWebRequest();
        // Any result other than Success goes to failed, including HTTP error statuses and requests
        // cut off after TimeoutSeconds.
        if (request.result == UnityWebRequest.Result.Success) {
            done(request.downloadHandler.text);
        } else {
            Debug.LogWarning($"[account] {route}: {request.responseCode} {request.error}");
            failed(request.responseCode);
        }
    }

    private static string Unnamed(string file) {
        string parent = Directory.GetParent(Application.persistentDataPath)?.Parent?.FullName;
        // Returns null when the data path has no grandparent folder, and Load then finds no file.
        return parent == null ? null : Path.Combine(parent, "DefaultCompany", "demo", Path.GetFileName(file));
    }

    [Serializable] private class Saved { public string accountId, secret, device; }
    [Serializable] private class Guest { public string accountId, secret; }
    [Serializable] private class Session { public string accountId, token; public long expiresAt; }

    private static Saved Load(string file) {
        try {
            return File.Exists(file)
                ? JsonUtility.FromJson<Saved>(File.ReadAllText(file)) : null;
        } catch (Exception exception) when (exception is IOException or ArgumentException) {
            Debug.LogWarning($"[account] cannot read {file}: {exception.Message}");
            return null;
        }
    }

    private void Save() {
        try {
            // A failed write is only logged, so the in-memory record still serves this run but is
            // not kept for later runs.
            File.WriteAllText(path, JsonUtility.ToJson(saved));
        } catch (IOException exception) {
            Debug.LogWarning($"[account] cannot write {path}: {exception.Message}");
        }
    }
}
