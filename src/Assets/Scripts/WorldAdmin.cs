/*
 * Runs an operator console for the world server over local HTTP, and only when -admin-port or
 * ADMIN_PORT is set. A background task accepts requests and queues them; Update drains the queue
 * on the main thread, sends each request by method and path to the WorldServer on the same object,
 * and writes the reply. GET /status returns a JsonUtility snapshot built from the nested Status
 * classes, which server.Describe fills in. The other routes return short plain-text lines.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Пульт оператора мирового сервера.
/// </summary>
public class WorldAdmin : MonoBehaviour
{
    WorldServer server;
    HttpListener listener;
    // Taken on the listener's thread, carried out in Update: the world is not thread-safe.
    readonly ConcurrentQueue<HttpListenerContext> requests = new ConcurrentQueue<HttpListenerContext>();

    void Start()
    {
        server = GetComponent<WorldServer>();
        string port = NetConfig.Setting("-admin-port", "ADMIN_PORT");
        // With no port set, the listener stays null and the queue stays empty. OnDestroy's null
        // check then skips Close.
        if (port == null) return;
        listener = new HttpListener();
        // The prefix binds only to the loopback address, so only processes on this machine can
        // reach the console.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(Listen);
        Debug.Log($"[admin] on http://127.0.0.1:{port}/: GET /status, POST /kick?number=N&minutes=M, /pardon?account=A, /save");
    }

    /// <summary>
    /// Queues every accepted context until the listener is closed. The exception filter swallows
    /// the resulting throw only once IsListening is false, as after OnDestroy. An exception while
    /// the listener is still open escapes and ends this task.
    /// </summary>
    async Task Listen()
    {
        try
        {
            while (true) requests.Enqueue(await listener.GetContextAsync());
        }
        catch (Exception) when (!listener.IsListening) { }   // closed with the server
    }

    /// <summary>
    /// Answers every request queued since the last frame, so a request waits at most one frame.
    /// </summary>
    void Update()
    {
        while (requests.TryDequeue(out HttpListenerContext context))
        {
            HttpListenerRequest request = context.Request;
            // A POST that gives no length (curl -X POST without -d '') the listener has already answered: 411.
            if (request.HttpMethod == "POST" && !request.HasEntityBody && request.Headers["Content-Length"] == null) continue;
            (int code, string body) = Answer(request.HttpMethod + " " + request.Url.AbsolutePath,
                request.QueryString["number"], request.QueryString["minutes"], request.QueryString["account"]);
            // The content type follows the first character of the body. The status JSON starts
            // with "{", and every other reply is a plain sentence.
            byte[] bytes = Encoding.UTF8.GetBytes(body + "\n");
            context.Response.StatusCode = code;
            context.Response.ContentType = body.StartsWith("{") ? "application/json" : "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Close sends the response and ends the context, so each request that was not skipped
            // is answered exactly once.
            context.Response.Close();
        }
    }

    (int code, string body) Answer(string command, string number, string minutes, string account)
    {
        // The command is the method plus the path only, for example "POST /kick". Matching is
        // case-sensitive, so "get /status" falls to the default 404.
        switch (command)
        {
            case "GET /status":
                var status = new Status();
                server.Describe(status);
                return (200, JsonUtility.ToJson(status));
            case "POST /kick":
                // A missing or unparsable minutes value leaves away at 0; for example, minutes=2.5
                // gives 2.5.
                float.TryParse(minutes, NumberStyles.Float, CultureInfo.InvariantCulture, out float away);
                // If number is missing or not an integer, Kick is not called and the reply repeats
                // the raw text. For example, number=abc gives "no player abc online".
                return int.TryParse(number, out int n) && server.Kick(n, away)
                    ? (200, $"player {n} kicked") : (404, $"no player {number} online");
            case "POST /pardon":
                // A missing account is passed on as an empty string.
                return server.Pardon(account ?? "") ? (200, $"{account} pardoned") : (404, $"{account} is not barred");
            case "POST /save":
                // The reply only reports that a save was asked for, not whether it succeeded.
                server.SaveNow();
                return (200, "saving");
            default:
                return (404, "GET /status, POST /kick?number=N&minutes=M, /pardon?account=A, /save");
        }
    }

    void OnDestroy() => listener?.Close();

    /// <summary>
    /// JsonUtility writes the public fields of these [Serializable] classes, nested arrays
    /// included, under their field names. Renaming a field changes the keys that /status returns.
    /// </summary>
    [Serializable]
    public class Status
    {
        public int world;
        public bool ready;
        public int version;
        public double savedAgo;
        public string saveError;
        public int saveFailures;
        public int characterSaves;
        public int characterFailures;
        public double worldTime;
        public float hour;
        public bool day;
        public float secondsLeft;
        public int mazeDay;
        public int mazeSeed;
        public int mazeStanding;
        public int knownPlayers;
        public int stash;
        public bool forged;
        public int power;
        public int dejaCarried;
        public int dejaHanging;
        public int dejaBanked;
        public int tags;
        public PlayerInfo[] players;
        public ToolInfo[] tools;
        public MonsterInfo[] monsters;
        public BarredInfo[] barred;
    }

    [Serializable]
    public class PlayerInfo
    {
        public int number;
        public string account;
        public string name;
        public int hero;
        public string heroName;
        public bool online;
        public float awaySeconds;
        public float health;
        public bool dead;
        public byte life;
        public bool placed;
        public Vector3 position;
        public bool inMaze;
        public int rtt;
        public string tool;
        public int deja;
        public bool power;
    }

    [Serializable]
    public class ToolInfo
    {
        public string tool;
        public int holder;
        public bool playing;
    }

    [Serializable]
    public class MonsterInfo
    {
        public string kind;
        public string name;
        public int day;
        public int night;
    }

    [Serializable]
    public class BarredInfo
    {
        public string account;
        public float secondsLeft;
    }
}
