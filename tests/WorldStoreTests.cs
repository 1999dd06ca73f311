/*
 * Tests the persistence and operation of a world: WorldStore saves and loads world and character
 * records with version numbers, and a world server is run in-process or as a child process and
 * driven over its admin HTTP port. Each test instance draws its own world id and device, so runs
 * against a shared database don't collide. Serve points the server at those ids through
 * environment variables and records the game port that Join then connects to. Admin pumps the Host
 * loop while an HTTP call completes. Status decodes the admin status JSON built on top of it.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// Against the PostgreSQL that DATABASE_URL names (.ci/postgres starts one); fresh ids each run.
public class WorldStoreTests : IDisposable
{
    readonly WorldStore store = WorldStore.Open();
    /// <summary>
    /// The lower bound of 1000 keeps the id clear of small ids; the upper bound is exclusive.
    /// </summary>
    readonly int world = System.Random.Shared.Next(1000, int.MaxValue);
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens; the account id the server derives is
    /// this prefixed with "device-".
    /// </summary>
    readonly string device = Guid.NewGuid().ToString("N");
    string account => "device-" + device;
    HttpClient admin;
    ushort port;

    // Serve's settings stay in this test: the servers that later tests start read their own.
    public void Dispose()
    {
        foreach (var name in new[] { "WORLD_ID", "GLADE_PORT", "ADMIN_PORT" }) Environment.SetEnvironmentVariable(name, null);
    }

    [Fact]
    public async Task WorldAndCharacterComeBackAsSaved()
    {
        var saved = new WorldStore.WorldRecord
        {
            id = world, worldTime = 86400.25, mazeSeed = 19,
            state = new WorldData { nextNumber = 3, stash = 7, forged = true,
                numbers = new[] { new AccountNumber { account = account, number = 2 } },
                tags = new[] { new SavedTag { seed = 19, kind = 2, point = new Vector3(1, 2, 3), angle = 0.5f } } }
        };
        // The version returned must be written back onto the record, or the next save is refused
        // as stale.
        saved.version = await store.SaveWorld(saved);
        // The second save of the same record returns 2, so each successful save raises the version
        // by one.
        Assert.Equal(2, saved.version = await store.SaveWorld(saved));
        WorldStore.WorldRecord loaded = await store.LoadWorld(world);
        Assert.Equal((2, 86400.25, 19), (loaded.version, loaded.worldTime, loaded.mazeSeed));
        // States are compared as their JSON, field by field, not by reference.
        Assert.Equal(JsonUtility.ToJson(saved.state), JsonUtility.ToJson(loaded.state));
        Assert.Equal(account, loaded.state.numbers[0].account);

        var hero = new WorldStore.CharacterRecord
        {
            accountId = account,
            data = new CharacterData { number = 2, hero = 1, name = "Ёжик", placed = true, position = new Vector3(4, 0.5f, -6),
                deja = new[] { new DejaKey { seed = 19, index = 3 } }, wood = 4 }
        };
        // A character saved for the first time comes back as version 1.
        Assert.Equal(1, hero.version = await store.SaveCharacter(hero));
        WorldStore.CharacterRecord back = await store.LoadCharacter(account);
        Assert.Equal(1, back.version);
        Assert.Equal(JsonUtility.ToJson(hero.data), JsonUtility.ToJson(back.data));
        Assert.Equal(("Ёжик", new Vector3(4, 0.5f, -6)), (back.data.name, back.data.position));
    }

    [Fact]
    public async Task StaleVersionIsRefused()
    {
        // first.version is never updated from the save's result, so the second save carries an
        // outdated version and throws.
        var first = new WorldStore.WorldRecord { id = world, state = new WorldData() };
        await store.SaveWorld(first);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveWorld(first));
        var hero = new WorldStore.CharacterRecord { accountId = account, data = new CharacterData() };
        hero.version = await store.SaveCharacter(hero);
        // This save succeeds but its new version is discarded, so the third save with the same
        // record is stale.
        await store.SaveCharacter(hero);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveCharacter(hero));
    }

    [Fact]
    public async Task MissingLoadsAsNull()
    {
        // A freshly drawn world id and device have no rows, so both loads return null rather than
        // throwing.
        Assert.Null(await store.LoadWorld(world));
        Assert.Null(await store.LoadCharacter(account));
    }

    [Fact]
    public void OperatorSeesKicksBarsAndPardonsAPlayer()
    {
        Serve();
        NetworkManager first = Join();
        WorldAdmin.PlayerInfo player = Assert.Single(Status().players);
        Assert.Equal((account, true), (player.account, player.online));

        // A number one past the only player's matches nobody and gets 404.
        Assert.Equal(HttpStatusCode.NotFound, Admin(HttpMethod.Post, $"/kick?number={player.number + 1}").code);
        Assert.Equal(HttpStatusCode.OK, Admin(HttpMethod.Post, $"/kick?number={player.number}&minutes=5").code);
        Assert.True(Host.RunUntil(() => !first.IsConnectedClient, 5f));
        // A kicked account is turned away with this reason for the kick's minutes until pardoned.
        Assert.Equal("Вас отключил администратор, попробуйте позже", Join().DisconnectReason);
        Assert.Equal(HttpStatusCode.OK, Admin(HttpMethod.Post, "/pardon?account=" + account).code);
        Assert.True(Join().IsConnectedClient);
    }

    [Fact]
    public void RestartedServerComesBackAsSaved()
    {
        Serve();
        Join();
        Admin(HttpMethod.Post, "/save");
        WorldAdmin.Status saved = Status();
        // Polls status up to 100 times, treating a negative savedAgo as no save finished yet.
        for (int i = 0; i < 100 && saved.savedAgo < 0; i++) saved = Status();
        Assert.True(saved.version > 0);
        // Serving again resets the Host and starts a new server on the same world id, which must
        // load what was saved.
        Serve();
        WorldAdmin.Status back = Status();
        // The reloaded version matches the saved one and the one joined device is remembered.
        Assert.Equal((saved.version, 1), (back.version, back.knownPlayers));
    }

    // Stopped while the day's machines still go up, the world server keeps the world and the player who came in meanwhile.
    [Fact]
    public void StopWhileTheMazeGoesUpKeepsThePlayer()
    {
        Host.Reset();
        using Process server = PlayTests.Server(port = PlayTests.FreePort());
        try
        {
            NetworkManager client = PlayTests.Manager(port, WorldServer.WritePayload(2, "", device));
            // Turned away until the world is awake, and it raises the maze as it wakes: asked again until let in.
            Assert.True(Host.RunUntil(() => { client.StartClient(); return client.IsConnectedClient; }, 60f));
            // SIGTERM asks for an orderly stop, which must exit with code 0 and leave the
            // character in the store.
            Process.Start("kill", $"-TERM {server.Id}").WaitForExit();
            Assert.True(server.WaitForExit(60000));
            Assert.Equal(0, server.ExitCode);
            Assert.NotNull(store.LoadCharacter(account).Result);
        }
        finally
        {
            if (!server.HasExited) server.Kill();
            Host.Reset();
        }
    }

    // The world server as HubNetwork starts it, on free loopback ports, keeping this test's world.
    void Serve()
    {
        Host.Reset();
        Host.Start("-batchmode");
        Environment.SetEnvironmentVariable("WORLD_ID", world.ToString());
        // The port is kept in the field because Join and the later tests' clients connect to it.
        Environment.SetEnvironmentVariable("GLADE_PORT", (port = PlayTests.FreePort()).ToString());
        ushort adminPort = PlayTests.FreePort();
        Environment.SetEnvironmentVariable("ADMIN_PORT", adminPort.ToString());
        admin = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{adminPort}") };
        var hub = new GameObject("Hub").AddComponent<HubNetwork>();
        hub.enabled = false;   // its Start would sign in as a client: the test process has no -server flag
        // StartServer is private and is called through reflection.
        typeof(HubNetwork).GetMethod("StartServer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hub, null);
        // The server is only usable once WorldServer.Instance reports Ready; the wait allows 10
        // seconds.
        Assert.True(Host.RunUntil(() => WorldServer.Instance.Ready, 10f));
    }

    // A client of this test's device, once it is let in or sent away.
    NetworkManager Join()
    {
        NetworkManager client = PlayTests.Manager(port, WorldServer.WritePayload(2, "", device));
        bool gone = false;
        client.OnClientDisconnectCallback += _ => gone = true;
        client.StartClient();
        // Returns on either outcome, sent away or counted as present by the server; callers check
        // which.
        Assert.True(Host.RunUntil(() => gone || client.IsConnectedClient && WorldServer.Instance.Present > 0, 10f));
        return client;
    }

    (HttpStatusCode code, string body) Admin(HttpMethod method, string path)
    {
        Task<HttpResponseMessage> call = admin.SendAsync(new HttpRequestMessage(method, path));
        // Host.RunUntil keeps the frame loop turning so the in-process server can answer while the
        // HTTP task completes.
        Assert.True(Host.RunUntil(() => call.IsCompleted, 5f));
        return (call.Result.StatusCode, call.Result.Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// A GET of /status, its body parsed as WorldAdmin.Status.
    /// </summary>
    WorldAdmin.Status Status() => JsonUtility.FromJson<WorldAdmin.Status>(Admin(HttpMethod.Get, "/status").body);
}
