/*
 * Keeps the one authoritative copy of the shared world on the host and answers every client
 * through HubNetwork. Start loads the world record from WorldStore, retrying until the database
 * answers, and only then sets ready. Until then Approve refuses everyone. A connection goes from
 * Approve (and, for a new account, the asynchronous LoadCharacter) into arriving, then Join moves
 * it into players and byClient and sends a Welcome snapshot. Incoming messages pass through Handle
 * into Act, which checks each one against shared state (tools, deja, tags, stash, power, the two
 * mount seats) and rebroadcasts the result. Update runs the clocks: departures after the logout
 * grace, healing, the mount, delayed restores and the periodic saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;

// The authority for the shared world.
public class WorldServer : MonoBehaviour
{
    /// <summary>
    /// Public, and sent as the refusal reason when MaxPlayers players of other accounts are already
    /// connected.
    /// </summary>
    public const string FullReason = "full";

    /// <summary>
    /// Approve counts only connected players of other accounts against this, so an account coming
    /// back is never refused as full.
    /// </summary>
    const int MaxPlayers = 6;
    /// <summary>
    /// Caps the number of distinct tool ids in tools. A Take of a new id beyond it is dropped, but
    /// ids already known still work.
    /// </summary>
    const int MaxTools = 64;
    /// <summary>
    /// A chosen hero index must lie in [0, MaxHeroes).
    /// </summary>
    const int MaxHeroes = 64;
    /// <summary>
    /// Counted in text elements by CleanName, not in chars, so a combined character is never cut in
    /// half.
    /// </summary>
    const int MaxName = 20;
    /// <summary>
    /// SetDeja drops every entry whose seed is at or below newest - DejaDays. With the newest seed
    /// at 10, seed 6 goes and seed 7 stays.
    /// </summary>
    const int DejaDays = 4;
    const float MaxHealth = 100f;
    /// <summary>
    /// Seconds, on Time.time, that must pass after the last hurt before Regenerate heals.
    /// </summary>
    const float RegenDelay = 6f;
    /// <summary>
    /// Health per second outside the hub. From 50 to 100 takes 12.5 s at this rate, or 2.5 s at
    /// HubRegenRate inside the gates.
    /// </summary>
    const float RegenRate = 4f;
    const float HubRegenRate = 20f;
    /// <summary>
    /// The largest melee damage MayHit believes.
    /// </summary>
    const float MaxBlow = 160f;
    /// <summary>
    /// Melee reach in metres. It is also added to a gun's range in MayShoot.
    /// </summary>
    const float BlowReach = 9f;
    /// <summary>
    /// ShotRate and ShotBurst form a token bucket: it refills 40 shots a second and holds at most
    /// 12.
    /// </summary>
    const float ShotRate = 40f;
    const float ShotBurst = 12f;
    /// <summary>
    /// How close a player must be to the mount to ride it, and how close a summon point must be to
    /// the player.
    /// </summary>
    const float MountReach = 4.5f;
    /// <summary>
    /// Every LearnTick seconds KeepMount runs one schooling step worth LearnTick * LearnPace = 0.5
    /// s. LearnTell re-sends progress at most every 5 s while learning.
    /// </summary>
    const float LearnTick = 0.5f;
    const float LearnPace = 1f;
    const float LearnTell = 5f;
    /// <summary>
    /// A hit at least this big, like any pounce, throws both riders off if the victim is on the
    /// mount.
    /// </summary>
    const float BuckingBlow = 12f;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this object.
    /// </summary>
    public static WorldServer Instance { get; private set; }

    void Awake()
    {
        // Instance is set first so other objects can reach the world from their own Awake or
        // Start.
        Instance = this;
        network = GetComponent<HubNetwork>();
        // Adds a WorldAdmin component to this same object.
        gameObject.AddComponent<WorldAdmin>();
        builder = FindAnyObjectByType<MazeBuilder>();
        fauna = FindAnyObjectByType<MazeFauna>();
        // OnMazeStarted tells every client when a day's maze begins to go up.
        if (builder != null) builder.Started += OnMazeStarted;
        // Kept true until Start has loaded the world and pinned its maze day.
        MazeBuilder.Waiting = true;

        // With no JWT_SECRET set, Approve falls back to letting players in by device id.
        jwtSecret = Environment.GetEnvironmentVariable("JWT_SECRET");
        // If WORLD_ID is missing or not a number, worldId keeps its default of 1.
        if (int.TryParse(Environment.GetEnvironmentVariable("WORLD_ID"), out int id)) worldId = id;
        // SaveOnQuit writes the world and every character synchronously as the application quits.
        Application.quitting += SaveOnQuit;
    }

    /// <summary>
    /// Each failed LoadWorld is logged and retried 3 s later, with no limit. Approve refuses every
    /// connection in the meantime because ready is still false.
    /// </summary>
    async void Start()
    {
        store = WorldStore.Open();
        Debug.Log($"[world] keeping world {worldId} at {store.Where}" +
            (string.IsNullOrEmpty(jwtSecret) ? ", players by device (no JWT_SECRET)" : ""));
        WorldStore.WorldRecord record = null;
        while (record == null)
        {
            try
            {
                // A null answer means this world was never saved. The fresh record has version 0,
                // so Load treats it as new.
                record = await store.LoadWorld(worldId) ?? new WorldStore.WorldRecord { id = worldId };
            }
            catch (Exception error)
            {
                Debug.LogWarning("[world] cannot load the world yet (" + error.Message + "); trying again");
                await Task.Delay(3000);
            }
        }
        // Load runs before ready is set, so no player can be approved into a half-built world.
        // Only then is the maze builder released and the first periodic save scheduled SaveSeconds
        // ahead.
        Load(record);
        ready = true;
        MazeBuilder.Waiting = false;
        nextSave = Time.unscaledTime + SaveSeconds;
    }

    void OnDestroy()
    {
        // The guard keeps a newer WorldServer's Instance from being cleared by an older one being
        // destroyed.
        if (Instance == this) Instance = null;
        if (builder != null) builder.Started -= OnMazeStarted;
        Application.quitting -= SaveOnQuit;
    }

    // A player is somebody with an entry in `players`: present or only just gone.
    readonly Dictionary<int, Player> players = new Dictionary<int, Player>();
    // Whoever is connected right now.
    readonly Dictionary<int, Player> byClient = new Dictionary<int, Player>();
    // Approved in full: the database call has answered but the connection has not
    // been accepted yet, so nobody sees a world the client may then refuse.
    readonly Dictionary<ulong, (string account, WorldStore.CharacterRecord record)> arriving =
        new Dictionary<ulong, (string, WorldStore.CharacterRecord)>();
    /// <summary>
    /// Keyed by tool id. A holder of 0 means nobody holds the tool.
    /// </summary>
    readonly Dictionary<string, ToolState> tools = new Dictionary<string, ToolState>();
    /// <summary>
    /// Keyed by (maze seed, index within that day). SetDeja keeps only the last DejaDays seeds.
    /// </summary>
    readonly Dictionary<(int seed, int index), DejaState> deja = new Dictionary<(int, int), DejaState>();
    /// <summary>
    /// Every tag here shares one seed; AddTag enforces that.
    /// </summary>
    readonly List<Graffiti.Tag> tags = new List<Graffiti.Tag>();
    /// <summary>
    /// Maps account to a permanent player number. It outlives Depart and is saved with the world,
    /// so an account keeps its number.
    /// </summary>
    readonly Dictionary<string, int> numbers = new Dictionary<string, int>();
    /// <summary>
    /// Maps account to the unscaledTime until which Approve refuses it. Entries that have run out
    /// are removed lazily.
    /// </summary>
    readonly Dictionary<string, float> barred = new Dictionary<string, float>();
    /// <summary>
    /// Numbering starts at 1 because 0 means "nobody" in holder, power, front and back.
    /// </summary>
    int nextNumber = 1;
    int worldId = 1;

    HubNetwork network;
    MazeBuilder builder;
    MazeFauna fauna;
    WorldStore store;
    /// <summary>
    /// The version SaveWorld last got back, sent with the next snapshot.
    /// </summary>
    int worldVersion;
    /// <summary>
    /// How many deja have been banked and not yet spent by Forge.
    /// </summary>
    int stash;
    /// <summary>
    /// Number of the player holding the forged power, or 0.
    /// </summary>
    int power;
    /// <summary>
    /// Becomes true once Forge has paid DejaVuField.ForPower out of the stash.
    /// </summary>
    bool forged;
    /// <summary>
    /// Player numbers on the mount's front and back seats, 0 when a seat is empty. Only the front
    /// leads the mount.
    /// </summary>
    int front;
    int back;
    /// <summary>
    /// Where the mount stands when nobody leads it. Null means at Home.
    /// </summary>
    Vector3? mountAt;
    float mountYaw;
    /// <summary>
    /// Time.time of the next schooling step in KeepMount.
    /// </summary>
    float learnAt;
    /// <summary>
    /// Mount position at the last schooling step, used to tell whether it has moved since.
    /// </summary>
    Vector3 learnFrom;
    /// <summary>
    /// Time.time at which an empty mount was left outside the gates. Infinity while it is not
    /// stray.
    /// </summary>
    float strayedAt = float.PositiveInfinity;
    /// <summary>
    /// Time.time at which the mount throws a front who cannot ride. Infinity when no buck is due.
    /// </summary>
    float buckAt = float.PositiveInfinity;

    // Whether the database has answered and the world it holds is loaded.
    bool ready;
    /// <summary>
    /// Keeps SaveWorld calls from overlapping; a periodic save that comes due while one is running
    /// is skipped.
    /// </summary>
    bool savingWorld;
    SavedMonsters pendingMonsters;   // the day the database remembers, until that day has been raised
    MazeMachines.Saved pendingMachines;
    /// <summary>
    /// unscaledTime of the next periodic save. SaveNow sets it to 0 to force a save on the next
    /// Update.
    /// </summary>
    float nextSave;
    string jwtSecret;
    /// <summary>
    /// These counters, savedAt (-1 meaning never saved) and saveError exist for the Describe
    /// report.
    /// </summary>
    int saveFailures;
    int characterSaves;
    int characterFailures;
    double savedAt = -1;
    string saveError = "";

    /// <summary>
    /// True only between Join and Leave for that client id.
    /// </summary>
    public bool Welcomed(int client) => byClient.ContainsKey(client);

    public bool Ready => ready;

    public int Present => byClient.Count;

    /// <summary>
    /// Returns -1 for a client that has not joined.
    /// </summary>
    public int NumberOf(int client) => byClient.TryGetValue(client, out var p) ? p.number : -1;

    /// <summary>
    /// Returns -1 both for an unknown number and for a player whose connection is gone, since
    /// client is then -1.
    /// </summary>
    public int ClientOf(int number) => players.TryGetValue(number, out var p) ? p.client : -1;

    // ------------------------------------------------------------------ connecting

    const string BarredReason = "Вас отключил администратор, попробуйте позже";

    /// <summary>
    /// Builds the connection payload in the order Approve reads it: protocol int, token, device.
    /// The buffer starts at 256 bytes and may grow to 8192.
    /// </summary>
    public static byte[] WritePayload(int protocol, string token, string device)
    {
        using var writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 8192);
        writer.WriteValueSafe(protocol);
        Wire.Write(writer, token);
        Wire.Write(writer, device);
        return writer.ToArray();
    }

    /// <summary>
    /// The checks run in order: protocol version, readiness, identity, bar, room. The first refusal
    /// found wins. A known account is approved at once; a new one waits on the database.
    /// </summary>
    public void Approve(NetworkManager.ConnectionApprovalRequest request,
        NetworkManager.ConnectionApprovalResponse response)
    {
        // The world sends its own Welcome, so Netcode spawns no player object.
        response.CreatePlayerObject = false;
        int protocol = -1;
        string token = "";
        string device = "";
        // A payload too short for its reads stops at the OverflowException with whatever was read.
        // A protocol left at -1 then gets the older-build refusal.
        try
        {
            using var reader = new FastBufferReader(request.Payload ?? Array.Empty<byte>(), Unity.Collections.Allocator.Temp);
            protocol = Wire.ReadInt(reader);
            token = Wire.ReadString(reader);
            device = Wire.ReadString(reader);
        }
        catch (OverflowException) { }

        // What an older or newer build is told to update over, instead of a vanishing join.
        string refusal = protocol != 2
            ? (protocol < 2 ? "Обновите игру: сервер уже новее" : "Сервер ещё не обновился до этой версии")
            : !ready ? "Мир просыпается, ещё немного"
            : null;

        string account = null;
        if (refusal == null)
        {
            // A verified token sets the account. The "device-" account is used only when no secret
            // is configured and the device id passes IsDevice; anything else is refused.
            if (Jwt.TryVerify(token, jwtSecret, out var verified)) account = verified;
            else if (string.IsNullOrEmpty(jwtSecret) && IsDevice(device)) account = "device-" + device;
            else refusal = "Не удалось войти, попробуйте позже";
        }
        // account is non-null here, because every path that leaves it null also sets a refusal. An
        // expired bar is removed as it is met.
        if (refusal == null && barred.TryGetValue(account, out float until))
        {
            if (Time.unscaledTime < until) refusal = BarredReason;
            else barred.Remove(account);
        }
        // If six other accounts are online, a newcomer is refused. An account whose own old
        // connection is still counted slips past, because its entries are excluded.
        if (refusal == null && players.Values.Count(p => p.client >= 0 && p.account != account) >= MaxPlayers)
            refusal = FullReason;

        if (refusal != null)
        {
            response.Approved = false;
            response.Reason = refusal;
            return;
        }

        // A player already here is the same player coming back.
        if (players.Values.Any(p => p.account == account))
        {
            // No database call for an account still in players, online or within its logout grace.
            // The null record tells Join to reuse the player already in memory.
            arriving[request.ClientNetworkId] = (account, null);
            response.Approved = true;
            return;
        }

        // Pending holds Netcode's answer open until LoadCharacter sets Approved and clears
        // Pending.
        response.Pending = true;
        LoadCharacter(request.ClientNetworkId, account, response);
    }

    /// <summary>
    /// Accepts 1 to 64 characters, each a letter, a digit or a hyphen. char.IsLetterOrDigit also
    /// passes non-Latin letters.
    /// </summary>
    static bool IsDevice(string device)
        => !string.IsNullOrEmpty(device) && device.Length <= 64 &&
           device.All(c => char.IsLetterOrDigit(c) || c == '-');

    /// <summary>
    /// The record may be null for an account never saved; Arrive then makes a fresh player.
    /// arriving is filled before Approved is set, so Join finds the record once the connection is
    /// accepted.
    /// </summary>
    async void LoadCharacter(ulong client, string account, NetworkManager.ConnectionApprovalResponse response)
    {
        try
        {
            WorldStore.CharacterRecord record = await store.LoadCharacter(account);
            arriving[client] = (account, record);
            response.Approved = true;
        }
        catch (Exception error)
        {
            Debug.LogWarning("[world] cannot load the character of " + account + ": " + error.Message);
            response.Approved = false;
            response.Reason = "Не удалось загрузить персонажа, попробуйте позже";
        }
        response.Pending = false;
    }

    public void Join(int client)
    {
        // Join does nothing for a client that Approve and LoadCharacter did not leave in arriving.
        if (!arriving.Remove((ulong)client, out var arrival)) return;

        Player player = players.Values.FirstOrDefault(p => p.account == arrival.account);
        if (player != null)
        {
            // The same account connected elsewhere. Its old connection is unlinked from byClient
            // before being disconnected, so the Leave that follows finds nothing and does not mark
            // the player gone.
            if (player.client >= 0 && player.client != client)
            {
                byClient.Remove(player.client);
                network.Disconnect(player.client, "Вы вошли в игру в другом месте");
            }
            // A returning player is welcomed where their hero last stood. Without a pose, spawn
            // becomes null and the player is sent unplaced.
            player.spawn = player.pose?.position;
            player.spawnYaw = player.pose?.yaw ?? 0f;
        }
        else
        {
            player = Arrive(arrival.account, arrival.record);
            // players is keyed by number, which NumberFor keeps fixed for the account.
            players[player.number] = player;
        }
        player.client = client;
        // -1 stops Update from counting this player toward Depart.
        player.leftAt = -1;
        byClient[client] = player;
        if (player.hero >= 0) network.SetPick(player.number, player.hero, player.name);

        // The Welcome snapshot comes first. Each follow-up message carries state kept outside it
        // and goes only to this player.
        using (var writer = Wire.Begin(Wire.Msg.Welcome, 4096))
        {
            WriteWelcome(writer, player);
            network.SendTo(player.number, writer);
        }
        SendMount(Mount.How.Still, player.number);
        SendRiding(player);
        // Everybody else's bow is already out; the newcomer may not have seen it.
        foreach (Player other in players.Values)
            if (other != player && (other.right != Gun.None || other.left != Gun.None)) SendArms(other, player.number);
        foreach (Player other in players.Values)
            if (other != player && other.compass != 0) SendCompass(other, player.number);
        if (Armory.Instance != null) Armory.Instance.Welcome(player.number);
        SendWood(player);
        if (Hearth.Instance != null) Hearth.Instance.Tell(player.number);
        Debug.Log($"[world] player {player.number} ({player.account}) joined, {byClient.Count} online");
    }

    /// <summary>
    /// Without a saved record the player starts fresh: no hero, full health, unplaced. A saved hero
    /// already taken by someone present is reset to -1, so the client must pick again.
    /// </summary>
    Player Arrive(string account, WorldStore.CharacterRecord record)
    {
        CharacterData saved = record?.data;
        var player = new Player { account = account, number = NumberFor(account), version = record?.version ?? 0 };
        if (saved == null) return player;

        player.hero = players.Values.Any(p => p.hero == saved.hero) ? -1 : saved.hero;
        player.name = saved.name ?? "";
        player.rides = saved.rides;
        // The saved rideSeconds is clamped to [0, Mount.LearnSeconds] and wood to [0,
        // Firewood.Carry].
        player.rideSeconds = Mathf.Clamp(saved.rideSeconds, 0f, Mount.LearnSeconds);
        player.wood = Mathf.Clamp(saved.wood, 0, Firewood.Carry);
        // A dead hero, or one inside a day that is gone, does not come back where it was.
        bool strayed = saved.dead || (saved.inMaze && saved.mazeSeed != MazeSeed);
        // A living hero comes back with at least 1 health, so a saved 0.4 becomes 1. A dead one
        // comes back at full health with dead left false, and unplaced.
        player.health = saved.dead ? MaxHealth : Mathf.Clamp(saved.health, 1f, MaxHealth);
        if (saved.placed && !strayed)
        {
            player.spawn = saved.position;
            player.spawnYaw = saved.yaw;
        }
        return player;
    }

    int NumberFor(string account)
    {
        // The first account seen gets nextNumber, and later calls for it return the same number.
        // Numbers restored by Load carry across restarts.
        if (!numbers.TryGetValue(account, out int number)) numbers[account] = number = nextNumber++;
        return number;
    }

    /// <summary>
    /// The hero stays in players for LogoutSeconds so a reconnect within that time takes it back.
    /// Meanwhile the player is put off the mount and saved.
    /// </summary>
    public void Leave(int client)
    {
        arriving.Remove((ulong)client);
        // An unknown client, or one replaced by a newer connection in Join, changes nothing.
        if (!byClient.Remove(client, out Player player) || player.client != client) return;
        player.client = -1;
        player.leftAt = Time.unscaledTime;
        GetOff(player);
        SaveCharacter(player);
        Debug.Log($"[world] player {player.number} lost their connection; their hero stays {LogoutSeconds:0} s");
    }

    /// <summary>
    /// Called by Update once the logout grace has run out. Power held by the player is freed, a
    /// last save is made and everyone is told. The account keeps its entry in numbers.
    /// </summary>
    void Depart(Player player)
    {
        players.Remove(player.number);
        if (power == player.number)
        {
            power = 0;
            SendStash();
        }
        SaveCharacter(player);
        network.Forget(player.number);
        using (var writer = Wire.Begin(Wire.Msg.Leave, 8))
        {
            writer.WriteValueSafe(player.number);
            network.SendToAll(writer);
        }
        Debug.Log($"[world] player {player.number} left the world, {byClient.Count} online");
    }

    /// <summary>
    /// Field order here is the Welcome wire format. Each list is preceded by its count, and a pose
    /// is written only after a true placed flag.
    /// </summary>
    void WriteWelcome(FastBufferWriter writer, Player you)
    {
        writer.WriteValueSafe(you.number);
        bool placed = you.spawn != null;
        writer.WriteValueSafe(placed);
        writer.WriteValueSafe(you.spawn ?? Vector3.zero);
        writer.WriteValueSafe(you.spawnYaw);
        writer.WriteValueSafe(you.health);
        writer.WriteValueSafe(you.dead);
        writer.WriteValueSafe(you.hero);
        Wire.Write(writer, you.name);
        writer.WriteValueSafe(network.WorldBase);
        writer.WriteValueSafe(MazeSeed);
        // Only players who have a pose or a chosen hero are sent; the rest have nothing to show.
        List<Player> others = players.Values.Where(p => p != you && (p.pose != null || p.hero >= 0)).ToList();
        writer.WriteValueSafe(others.Count);
        foreach (Player other in others)
        {
            writer.WriteValueSafe(other.number);
            writer.WriteValueSafe(other.hero);
            Wire.Write(writer, other.name);
            placed = other.pose != null;
            writer.WriteValueSafe(placed);
            if (other.pose != null) WritePose(writer, other.pose.Value);
        }
        writer.WriteValueSafe(tools.Count);
        foreach (ToolState state in tools.Values) WriteTool(writer, state);
        writer.WriteValueSafe(deja.Count);
        foreach (DejaState d in deja.Values) WriteDeja(writer, d);
        writer.WriteValueSafe(tags.Count);
        foreach (Graffiti.Tag tag in tags) WriteTag(writer, tag);
        writer.WriteValueSafe(stash);
        writer.WriteValueSafe(forged);
        writer.WriteValueSafe(power);
    }

    // The day the maze is being raised for, or else the day it is pinned to, or today's.
    int MazeSeed
    {
        get
        {
            if (builder != null && builder.Target != int.MinValue) return builder.Target;
            return MazeBuilder.Pinned ?? (DayNightCycle.Instance != null ? DayNightCycle.Instance.MazeDay : 0);
        }
    }

    void OnMazeStarted(int seed)
    {
        using (var writer = Wire.Begin(Wire.Msg.Maze, 8))
        {
            writer.WriteValueSafe(seed);
            network.SendToAll(writer);
            Debug.Log($"[world] the maze of day {seed} goes up");
        }
    }

    // --------------------------------------------------------------------- health

    void Update()
    {
        if (!ready) return;
        float now = Time.unscaledTime;
        // Iterates a copy, since Depart removes entries from players.
        foreach (Player player in players.Values.ToList())
        {
            // A player whose connection is still within the grace keeps healing while away.
            if (player.client < 0 && now - player.leftAt > LogoutSeconds) Depart(player);
            else Regenerate(player);
        }
        KeepMount();
        // A day the database remembers is put back only when that day has been raised.
        if (pendingMachines != null && MazeMachines.Current != null && MazeMachines.Current.Seed == pendingMachines.seed)
        {
            MazeMachines.Current.Restore(pendingMachines);
            pendingMachines = null;
        }
        if (pendingMonsters != null && fauna != null && fauna.Seed == pendingMonsters.seed)
        {
            RestoreMonsters(pendingMonsters);
            pendingMonsters = null;
        }
        // Each periodic save writes the world and then every player in players, away ones
        // included.
        if (now >= nextSave)
        {
            nextSave = now + SaveSeconds;
            SaveWorld();
            foreach (Player player in players.Values) SaveCharacter(player);
        }
    }

    /// <summary>
    /// Only changes of at least 1 health, or reaching full, are sent to the client. At 4 per
    /// second, that is about one message every 0.25 s.
    /// </summary>
    void Regenerate(Player player)
    {
        if (player.dead || player.health >= MaxHealth) return;
        // lastHurt is stamped with Time.time in Hurt, so this compares on the same clock.
        if (Time.time - player.lastHurt <= RegenDelay) return;
        // A hunted hero does not heal.
        Prey prey = Prey.Find(player.number);
        if (prey != null && prey.Hunted) return;
        // The hub rate applies only when a pose exists and lies inside the gates.
        bool inHub = player.pose.HasValue && MazeGates.Instance != null
            && MazeGates.Instance.IsInside(player.pose.Value.position);
        player.health = Mathf.Min(MaxHealth,
            player.health + (inHub ? HubRegenRate : RegenRate) * Time.deltaTime);
        if (Mathf.Abs(player.health - player.healthSent) >= 1f || player.health >= MaxHealth) SendHealth(player);
    }

    void SendHealth(Player player)
    {
        player.healthSent = player.health;
        using (var writer = Wire.Begin(Wire.Msg.Health, 8))
        {
            writer.WriteValueSafe(player.health);
            network.SendTo(player.number, writer);
        }
    }

    /// <summary>
    /// Monster hits pass the monster's type as the byte naming the source.
    /// </summary>
    public void Hurt(int number, float amount, Monster from, bool pounce)
        => Hurt(number, amount, (byte)from.Type, pounce);

    /// <summary>
    /// Unknown and dead players are ignored. healthSent is updated because the Hurt message itself
    /// carries the new health.
    /// </summary>
    void Hurt(int number, float amount, byte from, bool pounce)
    {
        if (!players.TryGetValue(number, out Player player) || player.dead) return;
        player.health = Mathf.Max(0f, player.health - amount);
        player.lastHurt = Time.time;
        player.healthSent = player.health;
        // A pounce, or a blow of at least BuckingBlow, on either rider throws both riders off.
        if (pounce || amount >= BuckingBlow)
            if (front == number || back == number) Buck();
        using (var writer = Wire.Begin(Wire.Msg.Hurt, 16))
        {
            writer.WriteValueSafe(amount);
            writer.WriteValueSafe(player.health);
            writer.WriteValueSafe(pounce);
            writer.WriteValueSafe(from);
            network.SendTo(number, writer);
        }
        // The Hurt message goes out before Die, so the client sees the blow that killed it.
        if (player.health <= 0f) Die(player);
    }

    /// <summary>
    /// Death strips the player of everything where they fell. Only a later Wake message brings the
    /// hero back to full health.
    /// </summary>
    void Die(Player player)
    {
        player.dead = true;
        player.health = 0f;
        GetOff(player);
        // An empty bow and an empty sleeve.
        if (player.right != Gun.None || player.left != Gun.None)
        {
            player.left = player.right = Gun.None;
            SendArms(player);
        }
        if (player.compass != 0) { player.compass = 0; SendCompass(player); }
        // A player with no pose drops everything at the world origin.
        Vector3 ground = player.pose?.position ?? Vector3.zero;
        // Held tools are laid down 0.3 up from the ground in the fixed Lying rotation and stopped
        // from playing.
        foreach (ToolState state in tools.Values.Where(t => t.holder == player.number).ToList())
            SetTool(new ToolState { tool = state.tool, holder = 0,
                p = ground + Vector3.up * 0.3f, q = Lying, since = double.NaN });
        // Carried, unbanked deja are left hanging Hover above the ground for anyone to take.
        foreach (DejaState d in deja.Values.Where(d => d.holder == player.number && !d.banked).ToList())
            SetDeja(new DejaState { seed = d.seed, index = d.index, p = ground + Vector3.up * Hover });
        if (power == player.number)
        {
            power = 0;
            SendStash();
        }
        if (player.wood > 0)
        {
            if (Firewood.Instance != null) Firewood.Instance.Drop(ground, player.wood);
            player.wood = 0;
            SendWood(player);
        }
        Debug.Log($"[world] player {player.number} died");
        SaveCharacter(player);
    }

    /// <summary>
    /// Whether a client's claim that one of its blows or shots hit is one the world believes.
    /// The damage has to be one the weapon can make, the target has to be within reach of
    /// where this player stands, blows and shots are rate limited, and a gun that is not
    /// in their hands is not believed at all.
    /// </summary>
    public bool MayHit(int number, Monster monster, float damage, int gun = -1)
    {
        if (!players.TryGetValue(number, out Player player) || player.dead || player.pose == null) return false;
        if (Gun.Valid(gun)) return MayShoot(player, monster, damage, (Gun.Kind)gun);
        if (!(damage > 0f) || damage > MaxBlow) return false;
        if ((player.pose.Value.position - monster.transform.position).sqrMagnitude > BlowReach * BlowReach) return false;
        float now = Time.unscaledTime;
        if (now - player.lastBlow < 0.2f) return false;
        player.lastBlow = now;
        return true;
    }

    /// <summary>
    /// The bucket refills by elapsed time times ShotRate, capped at ShotBurst, and each shot costs
    /// 1. From 0.5 with 0.05 s passed it reaches 2.5, the shot passes and 1.5 is left.
    /// </summary>
    bool MayShoot(Player player, Monster monster, float damage, Gun.Kind kind)
    {
        if ((byte)kind != player.right && (byte)kind != player.left) return false;
        if (!(damage > 0f) || damage > Gun.MaxHit(kind)) return false;
        float reach = Gun.For(kind).range + BlowReach;
        if ((player.pose.Value.position - monster.transform.position).sqrMagnitude > reach * reach) return false;
        float now = Time.unscaledTime;
        player.shotBudget = Mathf.Min(ShotBurst, player.shotBudget + (now - player.shotAt) * ShotRate);
        player.shotAt = now;
        if (player.shotBudget < 1f) return false;
        player.shotBudget--;
        return true;
    }

    /// <summary>
    /// With a target number the arms go only to that player, as Join does for a newcomer; otherwise
    /// they are broadcast through SendToAll.
    /// </summary>
    void SendArms(Player player, int to = -1)
    {
        using (var writer = Wire.Begin(Wire.Msg.ArmsOf, 8))
        {
            writer.WriteValueSafe(player.number);
            writer.WriteValueSafe(player.right);
            writer.WriteValueSafe(player.left);
            if (to >= 0) network.SendTo(to, writer);
            else network.SendToAll(writer, false, player.number);
        }
    }

    void SendCompass(Player player, int to = -1)
    {
        using (var writer = Wire.Begin(Wire.Msg.CompassOf, 8))
        {
            writer.WriteValueSafe(player.number);
            writer.WriteValueSafe(player.compass);
            if (to >= 0) network.SendTo(to, writer);
            else network.SendToAll(writer, false, player.number);
        }
    }

    // ------------------------------------------------------------------ messages

    public void Handle(int client, Wire.Msg type, FastBufferReader reader)
    {
        if (!byClient.TryGetValue(client, out Player player)) return;
        try { Act(player, type, reader); }
        catch (OverflowException) { Debug.LogWarning($"[world] a short {type} from player {player.number}"); }
    }

    /// <summary>
    /// Each case reads all of its fields first and then validates them, so a message is refused as
    /// a whole before any state changes.
    /// </summary>
    void Act(Player player, Wire.Msg type, FastBufferReader reader)
    {
        int id = player.number;
        switch (type)
        {
            case Wire.Msg.Hero:
            {
                int hero = Wire.ReadInt(reader);
                // The name is cleaned before the range check. A hero taken by another player is
                // answered with Refused, naming who holds it.
                string name = CleanName(Wire.ReadString(reader));
                if (hero < 0 || hero >= MaxHeroes) return;
                Player holder = players.Values.FirstOrDefault(p => p != player && p.hero == hero);
                if (holder != null)
                {
                    using (var writer = Wire.Begin(Wire.Msg.Refused, 64))
                    {
                        writer.WriteValueSafe(hero);
                        writer.WriteValueSafe(holder.number);
                        Wire.Write(writer, holder.name);
                        network.SendTo(player.number, writer);
                    }
                    return;
                }
                player.hero = hero;
                player.name = name;
                network.SetPick(player.number, hero, name);
                using (var writer = Wire.Begin(Wire.Msg.HeroIs, 64))
                {
                    writer.WriteValueSafe(player.number);
                    writer.WriteValueSafe(hero);
                    Wire.Write(writer, name);
                    network.SendToAll(writer);
                }
                break;
            }
            case Wire.Msg.Pose:
            {
                Pose pose = ReadPose(reader);
                // Any non-finite field or a life above 2 drops the pose. A dead player's pose is
                // forced to life 0.
                if (!Wire.Finite(pose.position) || !float.IsFinite(pose.yaw) || !float.IsFinite(pose.pitch)
                    || !float.IsFinite(pose.senderTime) || pose.life > 2) return;
                if (player.dead) pose.life = 0;
                player.pose = pose;
                // Once a real pose arrives, spawn is cleared and saves use the pose.
                player.spawn = null;
                network.ShowPose(player.number, pose.position, pose.yaw, pose.pitch, pose.senderTime, pose.grounded, pose.life);
                using (var writer = Wire.Begin(Wire.Msg.PoseOf, 40))
                {
                    writer.WriteValueSafe(player.number);
                    WritePose(writer, pose);
                    network.SendToAll(writer, true, player.number);
                }
                break;
            }
            case Wire.Msg.Take:
            {
                string tool = Wire.ReadString(reader);
                if (!IsToolId(tool) || player.dead) return;
                bool known = tools.TryGetValue(tool, out ToolState current);
                // A tool held by someone else is not taken; the asker is sent its true state
                // instead. A tool lying free, or already held by this player, can be taken.
                if (known && current.holder != 0 && current.holder != player.number)
                {
                    using (var writer = Wire.Begin(Wire.Msg.ToolIs, 96))
                    {
                        WriteTool(writer, current);
                        network.SendTo(player.number, writer);
                    }
                    break;
                }
                // A new id past MaxTools is silently dropped.
                if (!known && tools.Count >= MaxTools) return;
                SetTool(new ToolState { tool = tool, holder = player.number, since = double.NaN });
                break;
            }
            case Wire.Msg.Drop:
            {
                string tool = Wire.ReadString(reader);
                Vector3 p = Wire.ReadVector3(reader);
                Quaternion q = Wire.ReadQuaternion(reader);
                // Only the holder can put a tool down, and it lands stopped at the given place and
                // rotation.
                if (!tools.TryGetValue(tool, out ToolState current) || current.holder != player.number) return;
                if (!Wire.Finite(p) || !Wire.Finite(q)) return;
                SetTool(new ToolState { tool = tool, holder = 0, p = p, q = q, since = double.NaN });
                break;
            }
            case Wire.Msg.Swing:
                using (var writer = Wire.Begin(Wire.Msg.SwingBy, 8))
                {
                    writer.WriteValueSafe(player.number);
                    network.SendToAll(writer, false, player.number);
                }
                break;
            case Wire.Msg.Arms:
            {
                // An unknown gun is refused. The empty hand is always valid.
                byte right = Wire.ReadByte(reader), left = Wire.ReadByte(reader);
                if ((right != Gun.None && !Gun.Valid(right)) || (left != Gun.None && !Gun.Valid(left))) return;
                // A dead player's hands are forced empty whatever was asked.
                if (player.dead) left = right = Gun.None;
                player.right = right;
                player.left = left;
                SendArms(player);
                break;
            }
            case Wire.Msg.Compass:
            {
                byte compass = Wire.ReadByte(reader);
                // Compass values run from 0 to 2. An unchanged value is not re-sent.
                if (compass > 2 || player.dead || compass == player.compass) return;
                player.compass = compass;
                SendCompass(player);
                break;
            }
            case Wire.Msg.RackTake:
            case Wire.Msg.RackPut:
            {
                int kind = Wire.ReadByte(reader);
                if (player.dead || Armory.Instance == null) return;
                if (type == Wire.Msg.RackTake) Armory.Instance.ServerTake(player.number, kind);
                else Armory.Instance.ServerPut(player.number, kind);
                break;
            }
            case Wire.Msg.Shot:
            {
                // A shot the world passes on: which bow, which way, from where this player is.
                byte kind = Wire.ReadByte(reader), flags = Wire.ReadByte(reader);
                Vector3 at = Wire.ReadVector3(reader);
                byte spent = Wire.ReadByte(reader);
                // A shot is relayed only from a bow that is in one of the player's hands. Damage
                // is judged separately in MayHit.
                if (player.dead || (kind != player.right && kind != player.left) || !Wire.Finite(at)) return;
                using (var writer = Wire.Begin(Wire.Msg.ShotBy, 24))
                {
                    writer.WriteValueSafe(player.number);
                    writer.WriteValueSafe(kind);
                    writer.WriteValueSafe(flags);
                    writer.WriteValueSafe(at);
                    writer.WriteValueSafe(spent);
                    network.SendToAll(writer, true, player.number);
                }
                break;
            }
            case Wire.Msg.Play:
            case Wire.Msg.Stop:
            {
                string tool = Wire.ReadString(reader);
                if (!tools.TryGetValue(tool, out ToolState current) || current.holder != player.number) return;
                // since holds the ServerTime play began, or NaN while stopped. Stop on a stopped
                // tool sends nothing.
                bool playing = !double.IsNaN(current.since);
                if (type == Wire.Msg.Play) current.since = DayNightCycle.ServerTime;
                else if (playing) current.since = double.NaN;
                else return;
                SetTool(current);
                break;
            }
            case Wire.Msg.Deja:
            {
                int seed = Wire.ReadInt(reader), index = Wire.ReadInt(reader);
                if (!IsDeja(seed, index) || player.dead) return;
                // A banked deja, or one held by another player, is not taken and the asker is told
                // its state. A hanging one, or one this player already holds, becomes theirs.
                if (deja.TryGetValue((seed, index), out DejaState current)
                    && (current.banked || (current.holder != 0 && current.holder != player.number)))
                {
                    using (var writer = Wire.Begin(Wire.Msg.DejaIs, 32))
                    {
                        WriteDeja(writer, current);
                        network.SendTo(player.number, writer);
                    }
                    break;
                }
                SetDeja(new DejaState { seed = seed, index = index, holder = player.number });
                break;
            }
            case Wire.Msg.DejaDrop:
            {
                int seed = Wire.ReadInt(reader), index = Wire.ReadInt(reader);
                Vector3 p = Wire.ReadVector3(reader);
                if (!IsDeja(seed, index) || !Wire.Finite(p) || !deja.TryGetValue((seed, index), out DejaState current)
                    || current.holder != player.number) return;
                // The dropped deja hangs at p with holder 0.
                SetDeja(new DejaState { seed = seed, index = index, p = p });
                break;
            }
            case Wire.Msg.Bank:
            {
                // Banking only happens inside the gates. Every unbanked deja the player carries
                // turns banked at once, so carrying 3 adds 3 to the stash.
                if (player.dead || !player.pose.HasValue || MazeGates.Instance == null
                    || !MazeGates.Instance.IsInside(player.pose.Value.position)) return;
                int banked = 0;
                foreach (DejaState d in deja.Values.Where(d => d.holder == player.number && !d.banked).ToList())
                {
                    SetDeja(new DejaState { seed = d.seed, index = d.index, banked = true });
                    banked++;
                }
                if (banked == 0) return;
                stash += banked;
                SendStash();
                SaveCharacter(player);
                break;
            }
            case Wire.Msg.Forge:
            {
                // The bool is read and not used.
                Wire.ReadBool(reader);
                // The first Forge that finds the stash at ForPower or more pays for the forging,
                // once for the world. Power is then handed to this player if nobody holds it and
                // they are alive; otherwise only they are sent the stash as it stands.
                if (!forged && stash >= DejaVuField.ForPower)
                {
                    stash -= DejaVuField.ForPower;
                    forged = true;
                }
                if (!forged || power != 0 || player.dead)
                {
                    using (var writer = Wire.Begin(Wire.Msg.Stash, 16))
                    {
                        WriteStash(writer);
                        network.SendTo(player.number, writer);
                    }
                    break;
                }
                power = player.number;
                SendStash();
                break;
            }
            case Wire.Msg.Release:
                if (power != player.number) return;
                power = 0;
                SendStash();
                break;
            case Wire.Msg.Whirl:
            {
                bool alt = Wire.ReadBool(reader);
                // Whirl and Fling are relayed only from the player who holds the power.
                if (power != player.number) return;
                using (var writer = Wire.Begin(Wire.Msg.WhirlBy, 8))
                {
                    writer.WriteValueSafe(player.number);
                    writer.WriteValueSafe(alt);
                    network.SendToAll(writer, false, player.number);
                }
                break;
            }
            case Wire.Msg.Fling:
            {
                Vector3 direction = Wire.ReadVector3(reader);
                if (power != player.number || !Wire.Finite(direction)) return;
                using (var writer = Wire.Begin(Wire.Msg.FlingBy, 24))
                {
                    writer.WriteValueSafe(player.number);
                    writer.WriteValueSafe(direction);
                    network.SendToAll(writer, false, player.number);
                }
                break;
            }
            case Wire.Msg.Tag:
            {
                Graffiti.Tag tag = ReadTag(reader);
                // The seed must be within a billion either way, the vectors finite, the kind from
                // 0 to 3 and the angle finite.
                if (Math.Abs(tag.seed) >= 1000000000 || !Wire.Finite(tag.point) || !Wire.Finite(tag.normal) || tag.kind > 3 || !float.IsFinite(tag.angle)) return;
                AddTag(tag);
                using (var writer = Wire.Begin(Wire.Msg.TagBy, 48))
                {
                    writer.WriteValueSafe(player.number);
                    WriteTag(writer, tag);
                    network.SendToAll(writer, false, player.number);
                }
                break;
            }
            case Wire.Msg.Wake:
                // Only a dead player can wake; they come back at full health.
                if (!player.dead) return;
                player.dead = false;
                player.health = MaxHealth;
                SendHealth(player);
                SaveCharacter(player);
                break;
            case Wire.Msg.Harm:
            {
                // Harm the maze did, as the client tells it: what did it, and how much.
                byte from = Wire.ReadByte(reader);
                float amount = Wire.ReadFloat(reader);
                // Client-reported harm must be finite, above 0 and at most 300, with a source
                // below 32. It is recorded as a hazard type offset by MazeMachines.HazardBase.
                if (!player.dead && float.IsFinite(amount) && amount > 0f && amount <= 300f && from < 32)
                    Hurt(player.number, amount, (byte)(MazeMachines.HazardBase + from), false);
                break;
            }
            case Wire.Msg.Trip:
            case Wire.Msg.Work:
            case Wire.Msg.WantMachines:
            case Wire.Msg.Noise:
                if (MazeMachines.Current != null)
                    MazeMachines.Current.OnClient(player.number, player.pose?.position, type, reader);
                break;
            case Wire.Msg.Chop:
            {
                int seed = Wire.ReadInt(reader);
                reader.ReadValueSafe(out ushort tree);
                float x = Wire.ReadFloat(reader), z = Wire.ReadFloat(reader);
                // Chopping needs a living player with a pose who holds a hatchet tool.
                if (player.dead || !player.pose.HasValue || Firewood.Instance == null
                    || !Holds(player, Tool.Kind.Hatchet)) return;
                Firewood.Instance.Chopped(seed, tree, x, z, player.pose.Value.position);
                break;
            }
            case Wire.Msg.Gather:
            {
                int seed = Wire.ReadInt(reader), stand = Wire.ReadInt(reader), from = Wire.ReadByte(reader);
                if (Firewood.Instance == null) return;
                // A failed gather sends back the day's firewood and the player's own count, so the
                // client undoes its guess. A successful one adds one piece.
                if (player.dead || !player.pose.HasValue || player.wood >= Firewood.Carry
                    || !Firewood.Instance.Gathered(seed, stand, from, player.pose.Value.position))
                {
                    // The client guessed and the world does not agree; the truth follows.
                    Firewood.Instance.Tell(id, seed);
                    SendWood(player);
                    break;
                }
                player.wood++;
                SendWood(player);
                break;
            }
            case Wire.Msg.WantWood:
            {
                int seed = Wire.ReadInt(reader);
                if (Firewood.Instance != null) Firewood.Instance.Tell(id, seed);
                break;
            }
            case Wire.Msg.Feed:
            {
                // The request is cut to what the player carries, so asking for 10 with 3 feeds 3.
                // Away from the hearth, both counts are simply re-sent.
                int count = Mathf.Min(Wire.ReadByte(reader), player.wood);
                if (player.dead || count <= 0 || !player.pose.HasValue || Hearth.Instance == null
                    || !Hearth.Instance.Near(player.pose.Value.position))
                {
                    SendWood(player);
                    if (Hearth.Instance != null) Hearth.Instance.Tell(id);
                    break;
                }
                player.wood -= count;
                SendWood(player);
                Hearth.Instance.Fed(count, id);
                SaveCharacter(player);
                break;
            }
            case Wire.Msg.Fell:
                // The hero fell to their end: the same consequences as any other death.
                if (player.dead) break;
                // healthSent is zeroed and health sent after Die, so the client is told its health
                // is 0.
                player.healthSent = 0f;
                Die(player);
                SendHealth(player);
                break;
            case Wire.Msg.Ride:
            {
                // Asking again while already on a seat is ignored.
                if (front == id || back == id) break;
                bool near = player.pose.HasValue
                    && (player.pose.Value.position - MountPose().position).sqrMagnitude < MountReach * MountReach;
                // Riding needs a living player within MountReach, past the ThrownSeconds cooldown
                // after a buck, and a free seat. The front seat is filled first, the back second,
                // and a refused rider is told the mount is still.
                if (player.dead || !near || Time.time - player.thrownAt < Mount.ThrownSeconds
                    || !(front == 0 || back == 0))
                {
                    SendMount(Mount.How.Still, id);
                    break;
                }
                if (front == 0) TakeFront(player);
                else back = id;
                SendMount(Mount.How.Still);
                break;
            }
            case Wire.Msg.GetOff:
                GetOff(player);
                break;
            case Wire.Msg.Summon:
            {
                Vector3 p = Wire.ReadVector3(reader);
                float yaw = Wire.ReadFloat(reader);
                bool near = player.pose.HasValue && Wire.Finite(p)
                    && float.IsFinite(yaw) && (p - player.pose.Value.position).sqrMagnitude < MountReach * MountReach;
                // Only a hero whose type rides can call an empty mount, to a point within
                // MountReach of themselves, once per CallSeconds.
                if (player.dead || !near || !(Hero.Get(player.hero)?.rides ?? false)
                    || front != 0 || back != 0 || Time.time - player.calledAt < Mount.CallSeconds)
                {
                    SendMount(Mount.How.Still, id);
                    break;
                }
                player.calledAt = Time.time;
                mountAt = p;
                mountYaw = yaw;
                // Starts the stray clock if the called spot lies outside the gates.
                Left();
                SendMount(Mount.How.Called);
                break;
            }
            case Wire.Msg.Ping:
                break;
        }
    }

    // ---------------------------------------------------------------- graffiti

    void AddTag(Graffiti.Tag tag)
    {
        // Tags hold only one seed at a time. A newer seed clears the list, an older one is
        // ignored, and past Graffiti.Most the oldest tag is dropped. With seed 5 stored, a seed 6
        // tag clears and adds, and a seed 4 tag does nothing.
        if (tags.Count > 0 && tag.seed > tags[0].seed) tags.Clear();
        if (tags.Count > 0 && tag.seed != tags[0].seed) return;
        tags.Add(tag);
        if (tags.Count > Graffiti.Most) tags.RemoveAt(0);
    }

    void SetTool(ToolState state)
    {
        // The host's own Tool object, if there is one, is put down only when both p and q are set;
        // otherwise it is handed to the holder.
        tools[state.tool] = state;
        Tool local = Tool.Find(state.tool);
        if (local != null)
        {
            if (state.holder == 0 && state.p != null && state.q != null) local.PutDown(state.p.Value, state.q.Value);
            else local.SetHolder(state.holder);
        }
        using (var writer = Wire.Begin(Wire.Msg.ToolIs, 96))
        {
            WriteTool(writer, state);
            network.SendToAll(writer);
        }
    }

    void SetDeja(DejaState state)
    {
        // The newest seed is taken over all keys, including the one just stored. Then every seed
        // DejaDays or more behind it is pruned.
        deja[(state.seed, state.index)] = state;
        int newest = deja.Keys.Max(k => k.seed);
        foreach (var key in deja.Keys.Where(k => k.seed <= newest - DejaDays).ToList()) deja.Remove(key);
        using (var writer = Wire.Begin(Wire.Msg.DejaIs, 32))
        {
            WriteDeja(writer, state);
            network.SendToAll(writer);
        }
    }

    void SendStash()
    {
        using (var writer = Wire.Begin(Wire.Msg.Stash, 16))
        {
            WriteStash(writer);
            network.SendToAll(writer);
        }
    }

    void WriteStash(FastBufferWriter writer)
    {
        writer.WriteValueSafe(stash);
        writer.WriteValueSafe(forged);
        writer.WriteValueSafe(power);
    }

    void SendWood(Player player)
    {
        using (var writer = Wire.Begin(Wire.Msg.Wood, 4))
        {
            // The count is clamped to [0, Firewood.Carry] to fit the byte it is sent as.
            byte count = (byte)Mathf.Clamp(player.wood, 0, Firewood.Carry);
            writer.WriteValueSafe(count);
            network.SendTo(player.number, writer);
        }
    }

    // Whether the player holds a tool of that kind.
    bool Holds(Player player, Tool.Kind kind)
        => tools.Values.Any(t => t.holder == player.number && Tool.Find(t.tool) is Tool tool && tool.Type == kind);

    // ----------------------------------------------------------------- validation

    const float Hover = 1.35f;
    /// <summary>
    /// Seconds a disconnected hero stays in the world before Depart.
    /// </summary>
    const float LogoutSeconds = 30f;

    /// <summary>
    /// Seeds must be within a billion either way, and the index in [0, DejaVuField.PerDay).
    /// </summary>
    static bool IsDeja(int seed, int index) => Math.Abs(seed) < 1000000000 && index >= 0 && index < DejaVuField.PerDay;

    /// <summary>
    /// Accepts 1 to 48 characters, each a lowercase ASCII letter, a digit or a hyphen.
    /// </summary>
    static bool IsToolId(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 48) return false;
        foreach (char c in value)
            if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-') return false;
        return true;
    }

    /// <summary>
    /// Whitespace runs become one space, leading whitespace and control characters are dropped, the
    /// result is cut to MaxName text elements, and the end is trimmed. "  Ann\t\tLee " becomes "Ann
    /// Lee".
    /// </summary>
    static string CleanName(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var collapsed = new StringBuilder();
        bool space = false;
        foreach (char c in value)
        {
            // space is set only after something has been written, so leading whitespace leaves no
            // mark. A trailing run is never appended.
            if (char.IsWhiteSpace(c)) { space = collapsed.Length > 0; continue; }
            if (char.IsControl(c)) continue;
            if (space) collapsed.Append(' ');
            space = false;
            collapsed.Append(c);
        }
        var graphemes = new System.Globalization.StringInfo(collapsed.ToString());
        string clean = graphemes.LengthInTextElements > MaxName
            ? graphemes.SubstringByTextElements(0, MaxName) : graphemes.String;
        return clean.Trim();
    }

    /// <summary>
    /// With no Mount in the scene, home is the origin facing yaw 0.
    /// </summary>
    static Vector3 Home => Mount.Instance != null ? Mount.Instance.Home : Vector3.zero;

    static float HomeYaw => Mount.Instance != null ? Mount.Instance.HomeYaw : 0f;
    // Whether the player can ride: learnt, or the hero knows how.
    bool Rides(Player player) => player.rides || (Hero.Get(player.hero)?.rides ?? false);

    (Vector3 position, float yaw) MountPose()
    {
        if (front != 0 && players.TryGetValue(front, out Player rider) && rider.pose.HasValue)
            return (rider.pose.Value.position, rider.pose.Value.yaw);       // it goes where the front takes it
        return mountAt.HasValue ? (mountAt.Value, mountYaw) : (Home, HomeYaw);
    }

    void TakeFront(Player player)
    {
        front = player.number;
        // A front who can ride is never bucked. One who cannot is thrown at a random time between
        // Mount.BuckMin and Mount.BuckMax from now.
        buckAt = Rides(player) ? float.PositiveInfinity : Time.time + UnityEngine.Random.Range(Mount.BuckMin, Mount.BuckMax);
        strayedAt = float.PositiveInfinity;
    }

    /// <summary>
    /// The rider is off, of their own will. The back moves up to be the front, the mount goes
    /// still where it was left, and nobody is thrown anywhere.
    /// </summary>
    void GetOff(Player player)
    {
        int id = player.number;
        if (front != id && back != id) return;
        // The mount is left standing where the front was. A back rider moves up to the front, and
        // gets a new buck time if they cannot ride.
        if (front == id)
        {
            (Vector3 position, float yaw) left = MountPose();
            mountAt = left.position;
            mountYaw = left.yaw;
            front = 0;
            buckAt = float.PositiveInfinity;
            if (back != 0 && players.TryGetValue(back, out Player next)) TakeFront(next);
            back = 0;
        }
        else back = 0;
        Left();
        SendMount(Mount.How.Still);
        // Teaching 0 seconds turns off this player's learning flag and tells them so.
        Teach(player, 0f);
    }

    /// <summary>The mount throws both riders off where it stands.</summary>
    void Buck()
    {
        (Vector3 position, float yaw) left = MountPose();
        mountAt = left.position;
        mountYaw = left.yaw;
        // Both riders are stamped with thrownAt, which Ride checks against Mount.ThrownSeconds
        // before letting them on again.
        int front0 = front, back0 = back;
        foreach (int id in new[] { front0, back0 })
            if (players.TryGetValue(id, out Player down)) down.thrownAt = Time.time;
        back = front = 0;
        buckAt = float.PositiveInfinity;
        Left();
        SendMount(Mount.How.Bucked);
        // The back rider's schooling stops with the fall.
        if (players.TryGetValue(back0, out Player after)) Teach(after, 0f);
        Debug.Log("[world] the mount threw its riders off");
    }

    void Left()
    {
        // The stray clock runs only for an empty mount left outside the gates.
        bool strayed = front == 0 && mountAt.HasValue && MazeGates.Instance != null
            && !MazeGates.Instance.IsInside(mountAt.Value);
        strayedAt = strayed ? Time.time : float.PositiveInfinity;
    }

    /// <summary>
    /// The mount's clocks: the bucking under a front who cannot ride, the way home of a mount
    /// left outside, and the schooling of whoever sits at the back.
    /// </summary>
    void KeepMount()
    {
        // The buck check and the way home run every frame. The way home sends the mount back after
        // Mount.StraySeconds outside.
        if (front != 0 && Time.time >= buckAt) Buck();
        if (front == 0 && Time.time - strayedAt > Mount.StraySeconds)
        {
            mountAt = null;
            strayedAt = float.PositiveInfinity;
            SendMount(Mount.How.Home);
        }
        if (Time.time < learnAt) return;
        learnAt = Time.time + LearnTick;
        Vector3 here = MountPose().position;
        // Moving means more than 0.5 m since the last step, since 0.25 is the squared distance.
        bool moved = (here - learnFrom).sqrMagnitude > 0.25f;
        learnFrom = here;
        foreach (Player player in players.Values)
        {
            if (player.number == back)
                Teach(player, moved && players.TryGetValue(front, out Player leads) && Rides(leads) ? LearnTick * LearnPace : 0f);
            else if (player.learning)
                Teach(player);
        }
    }

    // Schooling adds up only while the mount moves under a front who can ride;
    // once enough of it has gathered, the player can ride.
    void Teach(Player player, float seconds = 0f)
    {
        // Someone who can already ride learns nothing more.
        if (Rides(player)) return;
        bool learning = seconds > 0f;
        player.rideSeconds += seconds;
        if (player.rideSeconds >= Mount.LearnSeconds)
        {
            player.rides = true;
            player.learning = false;
            SendRiding(player);
            SaveCharacter(player);
            Debug.Log($"[world] player {player.number} can ride now");
            return;
        }
        // Progress is sent when the learning flag flips, and at most every LearnTell seconds while
        // it stays on.
        if (learning != player.learning || (learning && Time.time - player.toldAt >= LearnTell))
        {
            player.learning = learning;
            SendRiding(player);
        }
    }

    void SendRiding(Player player)
    {
        // toldAt is what Teach measures LearnTell against.
        player.toldAt = Time.time;
        using (var writer = Wire.Begin(Wire.Msg.Riding, 16))
        {
            writer.WriteValueSafe(player.rides);
            writer.WriteValueSafe(player.rideSeconds);
            writer.WriteValueSafe(player.learning);
            network.SendTo(player.number, writer);
        }
    }

    /// <summary>
    /// With a target number only that player hears the mount's state; otherwise everyone does.
    /// </summary>
    void SendMount(Mount.How how, int to = -1)
    {
        (Vector3 position, float yaw) = MountPose();
        using (var writer = Wire.Begin(Wire.Msg.MountIs, 32))
        {
            writer.WriteValueSafe(front);
            writer.WriteValueSafe(back);
            writer.WriteValueSafe(position);
            writer.WriteValueSafe(yaw);
            writer.WriteValueSafe((byte)how);
            if (to >= 0) network.SendTo(to, writer);
            else network.SendToAll(writer);
        }
    }

    // ------------------------------------------------------------- the database

    void Load(WorldStore.WorldRecord record)
    {
        // A version of 0 or less marks a world never saved: its clock starts at the current Unix
        // time in seconds, and the maze day is not pinned.
        worldVersion = record.version;
        // A world never saved before starts its clock from now.
        network.SetWorldTime(record.version <= 0
            ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0
            : record.worldTime);
        // A saved world pins the maze to its saved day, so that day's saved things match what gets
        // raised.
        if (record.version > 0) MazeBuilder.Pinned = record.mazeSeed;
        WorldData state = record.state ?? new WorldData();
        nextNumber = Math.Max(1, state.nextNumber);
        // Restoring numbers and nextNumber keeps every account on the number it had before.
        foreach (AccountNumber entry in state.numbers ?? Array.Empty<AccountNumber>()) numbers[entry.account] = entry.number;
        foreach (SavedTool saved in state.tools ?? Array.Empty<SavedTool>())
        {
            if (!IsToolId(saved.tool)) continue;
            // Tools go through SetTool so any host-side Tool objects follow. A tool restored as
            // held keeps its holder number.
            SetTool(new ToolState
            {
                tool = saved.tool,
                holder = saved.holder,
                p = saved.lying ? saved.position : (Vector3?)null,
                q = saved.lying ? saved.rotation : (Quaternion?)null,
                since = double.NaN
            });
        }
        foreach (SavedDeja d in state.deja ?? Array.Empty<SavedDeja>())
            deja[(d.seed, d.index)] = new DejaState
            { seed = d.seed, index = d.index, holder = d.holder, banked = d.banked, p = d.moved ? d.at : (Vector3?)null };
        stash = state.stash;
        forged = state.forged;
        foreach (SavedTag t in state.tags ?? Array.Empty<SavedTag>())
            tags.Add(new Graffiti.Tag(t.seed, t.point, t.normal, t.kind, t.angle));
        // Monsters, machines and firewood are taken only when saved for the record's maze day.
        // Monsters and machines wait in pending fields until Update sees that day standing.
        if (state.monsters != null && state.monsters.seed == record.mazeSeed && record.version > 0)
            pendingMonsters = state.monsters;
        if (state.machines != null && state.machines.seed == record.mazeSeed && state.machines.ids.Count > 0)
            // Restored in Update, once that day's machines stand.
            pendingMachines = state.machines;
        if (Firewood.Instance != null && state.firewood != null && state.firewood.seed == record.mazeSeed)
            Firewood.Instance.Restore(state.firewood);
        if (Hearth.Instance != null) Hearth.Instance.Restore(state.hearth);
        {
            SavedMount mount = state.mount;
            // A saved away mount is put back only if it stands inside the gates; otherwise it
            // starts at home.
            if (mount != null && mount.away && MazeGates.Instance != null
                && MazeGates.Instance.IsInside(state.mount.position))
            {
                mountAt = state.mount.position;
                mountYaw = state.mount.yaw;
            }
            Debug.Log(record.version > 0
                ? $"[world] world {worldId} back as it was saved (version {record.version}): day {record.mazeSeed}, {numbers.Count} players known"
                : $"[world] a new world {worldId}");
        }
    }

    /// <summary>
    /// Copies the whole world into a record for WorldStore, tagged with the current version so the
    /// store can order saves.
    /// </summary>
    WorldStore.WorldRecord Snapshot() => new WorldStore.WorldRecord
    {
        id = worldId,
        version = worldVersion,
        worldTime = DayNightCycle.ServerTime,
        mazeSeed = MazeSeed,
        state = new WorldData
        {
            nextNumber = nextNumber,
            numbers = numbers.Select(p => new AccountNumber { account = p.Key, number = p.Value }).ToArray(),
            tools = tools.Values.Select(t => new SavedTool
            {
                tool = t.tool, holder = t.holder, lying = t.p != null && t.q != null,
                position = t.p ?? Vector3.zero, rotation = t.q ?? Quaternion.identity
            }).ToArray(),
            deja = deja.Values.Select(d => new SavedDeja
            { seed = d.seed, index = d.index, holder = d.holder, banked = d.banked, moved = d.p != null, at = d.p ?? Vector3.zero }).ToArray(),
            stash = stash,
            forged = forged,
            tags = tags.Select(t => new SavedTag
            { seed = t.seed, point = t.point, normal = t.normal, kind = t.kind, angle = t.angle }).ToArray(),
            monsters = SaveMonsters(),
            mount = SaveMount(),
            machines = pendingMachines != null ? pendingMachines
                : MazeMachines.Current != null ? MazeMachines.Current.Save() : new MazeMachines.Saved(),
            firewood = Firewood.Instance != null ? Firewood.Instance.Save() : new Firewood.Saved(),
            hearth = Hearth.Instance != null ? Hearth.Instance.Save() : new Hearth.Saved()
        }
    };

    SavedMount SaveMount()
    {
        // Returning a default SavedMount means "home and still"; Load then leaves the mount at
        // home.
        if (front == 0 && !mountAt.HasValue) return new SavedMount();     // home, still: nothing to keep
        (Vector3 position, float yaw) = MountPose();
        return new SavedMount { away = true, position = position, yaw = yaw };
    }

    SavedMonsters SaveMonsters()
    {
        // Monsters still pending are saved unchanged, since their day never stood.
        if (pendingMonsters != null) return pendingMonsters;      // the day was never raised
        int seed = fauna != null ? fauna.Seed : int.MinValue;
        return new SavedMonsters
        {
            seed = seed,
            alive = Monster.All.Where(m => m.Seed == seed && !m.Dead && m.Id < MonsterSync.HordeIds && !m.Shadow)
                .Select(m => new SavedMonster { id = m.Id, position = m.transform.position,
                    yaw = m.transform.eulerAngles.y, health = m.Health })
                .ToArray()
        };
    }

    /// <summary>
    /// Day monsters of that seed found in the save are put back as saved; the rest are destroyed,
    /// since they were gone when the world was saved. Night ones are left alone.
    /// </summary>
    static void RestoreMonsters(SavedMonsters saved)
    {
        var alive = saved.alive.ToDictionary(m => m.id);
        int matched = 0;
        foreach (Monster monster in Monster.All.ToList())
        {
            if (monster.Seed != saved.seed || monster.Id >= MonsterSync.HordeIds) continue;
            if (alive.TryGetValue(monster.Id, out SavedMonster kept))
            {
                monster.Restore(kept.position, kept.yaw, kept.health);
                matched++;
            }
            else Destroy(monster.gameObject);
        }
        Debug.Log($"[world] the day's monsters back as they were: {matched} alive");
    }

    async void SaveWorld()
    {
        // Also skipped before ready, so an empty world can never overwrite the stored one.
        if (savingWorld || store == null || !ready) return;
        savingWorld = true;
        try
        {
            worldVersion = await store.SaveWorld(Snapshot());
            savedAt = Time.realtimeSinceStartupAsDouble;
            saveError = "";
        }
        catch (Exception error)
        {
            saveFailures++;
            saveError = error.Message;
            Debug.LogWarning("[world] the world was not saved: " + error.Message);
        }
        savingWorld = false;
    }

    /// <summary>
    /// Held tool ids, sorted and comma-joined, so holding "saw" and "axe" always gives "axe,saw".
    /// </summary>
    string Carried(int number)
    {
        var names = new List<string>();
        foreach (ToolState state in tools.Values)
            if (state.holder == number) names.Add(state.tool);
        return string.Join(",", names.OrderBy(id => id));
    }

    WorldStore.CharacterRecord CharacterOf(Player player)
    {
        string worn = Carried(player.number);
        Pose? pose = player.pose;
        // The position comes from the pose, else the unplaced spawn, else the origin. inMaze is
        // true when that spot is outside the gates.
        Vector3 position = pose?.position ?? player.spawn ?? Vector3.zero;
        return new WorldStore.CharacterRecord
        {
            accountId = player.account,
            version = player.version,
            data = new CharacterData
            {
                number = player.number,
                hero = player.hero,
                name = player.name,
                placed = pose != null || player.spawn != null,
                position = position,
                yaw = pose?.yaw ?? player.spawnYaw,
                mazeSeed = MazeSeed,
                inMaze = MazeGates.Instance != null && !MazeGates.Instance.IsInside(position),
                health = player.health,
                dead = player.dead,
                tool = worn,
                // What the player carries and has not banked yet.
                deja = deja.Values.Where(d => d.holder == player.number && !d.banked)
                    .Select(d => new DejaKey { seed = d.seed, index = d.index }).ToArray(),
                rides = player.rides,
                rideSeconds = player.rideSeconds,
                wood = player.wood
            }
        };
    }

    /// <summary>
    /// One save per player can be in flight; a call made meanwhile is dropped, not queued. The
    /// version returned is kept for the next save.
    /// </summary>
    async void SaveCharacter(Player player)
    {
        if (player.saving || store == null) return;
        player.saving = true;
        try
        {
            player.version = await store.SaveCharacter(CharacterOf(player));
            characterSaves++;
        }
        catch (Exception error)
        {
            characterFailures++;
            Debug.LogWarning($"[world] player {player.number} was not saved: {error.Message}");
        }
        player.saving = false;
    }

    /// <summary>
    /// Blocks the quit for up to 20 s while the world and every character save together. A failed
    /// save is logged.
    /// </summary>
    void SaveOnQuit()
    {
        if (store == null || !ready) return;
        var jobs = new List<Task> { store.SaveWorld(Snapshot()) };
        foreach (Player player in players.Values) jobs.Add(store.SaveCharacter(CharacterOf(player)));
        try
        {
            Task.WaitAll(jobs.ToArray(), TimeSpan.FromSeconds(20));
            Debug.Log($"[world] saved on the way out: the world and {players.Count} players");
        }
        catch (Exception error)
        {
            Debug.LogWarning("[world] not everything was saved on the way out: " + error.Message);
        }
    }

    // --------------------------------------------------------------- the report

    public void Describe(WorldAdmin.Status status)
    {
        DayNightCycle day = DayNightCycle.Instance;
        NetworkTransport transport = NetworkManager.Singleton != null ? NetworkManager.Singleton.NetworkConfig.NetworkTransport : null;
        float now = Time.unscaledTime;
        status.world = worldId;
        status.ready = ready;
        status.version = worldVersion;
        // -1 means nothing has been saved since start.
        status.savedAgo = savedAt < 0 ? -1 : Time.realtimeSinceStartupAsDouble - savedAt;
        status.saveError = saveError;
        status.saveFailures = saveFailures;
        status.characterSaves = characterSaves;
        status.characterFailures = characterFailures;
        status.worldTime = DayNightCycle.ServerTime;
        if (day != null)
        {
            status.hour = day.Hour;
            status.day = day.IsDay;
            status.secondsLeft = day.SecondsLeft;
            status.mazeDay = day.MazeDay;
        }
        status.mazeSeed = MazeSeed;
        status.mazeStanding = builder != null ? builder.Seed : int.MinValue;
        status.knownPlayers = numbers.Count;
        status.stash = stash;
        status.forged = forged;
        status.power = power;
        status.dejaCarried = deja.Values.Count(d => d.holder != 0 && !d.banked);
        status.dejaHanging = deja.Values.Count(d => d.holder == 0 && !d.banked);
        status.dejaBanked = deja.Values.Count(d => d.banked);
        status.tags = tags.Count;
        status.players = players.Values.OrderBy(p => p.number).Select(p => new WorldAdmin.PlayerInfo
        {
            number = p.number,
            account = p.account,
            name = p.name,
            hero = p.hero,
            heroName = Hero.Get(p.hero)?.title ?? "",
            online = p.client >= 0,
            awaySeconds = p.client >= 0 ? 0f : now - p.leftAt,
            health = p.health,
            dead = p.dead,
            life = p.pose?.life ?? 1,
            placed = p.pose != null,
            position = p.pose?.position ?? Vector3.zero,
            inMaze = p.pose != null && MazeGates.Instance != null && !MazeGates.Instance.IsInside(p.pose.Value.position),
            rtt = p.client >= 0 && transport != null ? (int)transport.GetCurrentRtt((ulong)p.client) : -1,
            tool = Carried(p.number),
            deja = deja.Values.Count(d => d.holder == p.number && !d.banked),
            power = power == p.number
        }).ToArray();
        status.tools = tools.Values.OrderBy(t => t.tool).Select(t => new WorldAdmin.ToolInfo
        {
            tool = t.tool,
            holder = t.holder,
            playing = !double.IsNaN(t.since)
        }).ToArray();
        var alive = Monster.All.Where(m => m != null && !m.Dead && !m.Shadow).ToList();
        // Each monster kind is counted twice: day monsters below MonsterSync.HordeIds and night
        // ones at or above it.
        status.monsters = ((Monster.Kind[])System.Enum.GetValues(typeof(Monster.Kind))).Select(kind => new WorldAdmin.MonsterInfo
        {
            kind = kind.ToString(),
            name = Monster.For(kind).name,
            day = alive.Count(m => m.Type == kind && m.Id < MonsterSync.HordeIds),
            night = alive.Count(m => m.Type == kind && m.Id >= MonsterSync.HordeIds)
        }).ToArray();
        foreach (var away in barred.Where(b => b.Value <= now).Select(b => b.Key).ToList()) barred.Remove(away);
        status.barred = barred.Select(b => new WorldAdmin.BarredInfo
        {
            account = b.Key,
            secondsLeft = b.Value - now
        }).ToArray();
    }

    public void SaveNow() => nextSave = 0;

    /// <summary>
    /// Only a connected player can be sent away. With minutes above 0 the account is also barred
    /// for that long; with 0 it may come straight back.
    /// </summary>
    public bool Kick(int number, float minutes)
    {
        if (!players.TryGetValue(number, out Player player) || player.client < 0) return false;
        if (minutes > 0) barred[player.account] = Time.unscaledTime + minutes * 60f;
        Debug.Log($"[world] the admin sent player {player.number} away"
            + (minutes > 0 ? $" for {minutes:0.#} min" : ""));
        network.Disconnect(player.client, BarredReason);
        return true;
    }

    /// <summary>
    /// Returns whether the account was barred.
    /// </summary>
    public bool Pardon(string account) => barred.Remove(account);

    const float SaveSeconds = 30f;

    struct DejaState
    {
        /// <summary>
        /// holder 0 means nobody carries it. p is where it hangs when dropped, and null when it
        /// lies where the day placed it.
        /// </summary>
        public int seed;
        public int index;
        public int holder;
        public bool banked;
        public Vector3? p;
    }

    // ---------------------------------------------------------------- the wire

    class Player
    {
        public string account;
        public int number;
        /// <summary>
        /// -1 while the player has no live connection.
        /// </summary>
        public int client = -1;
        /// <summary>
        /// unscaledTime of the disconnect; -1 while connected.
        /// </summary>
        public float leftAt = -1;
        public int hero = -1;
        public string name = "";
        public Pose? pose;
        public float health = MaxHealth;
        /// <summary>
        /// The -999 starting values make the first time checks pass at once.
        /// </summary>
        public float lastHurt = -999f;
        public float lastBlow = -999f;
        public float healthSent = MaxHealth;
        public bool dead;
        /// <summary>
        /// The character version the store last returned, sent with the next save.
        /// </summary>
        public int version;
        public bool saving;
        /// <summary>
        /// Where the client should place the hero before its first pose arrives. The first pose
        /// clears it.
        /// </summary>
        public Vector3? spawn;
        public float spawnYaw;
        public float toldAt = -999f;
        public float thrownAt = -999f;
        public float calledAt = -999f;
        public bool rides;
        public float rideSeconds;
        public bool learning;
        public byte right = Gun.None;
        public byte left = Gun.None;
        public byte compass;
        /// <summary>
        /// The shot bucket starts full.
        /// </summary>
        public float shotBudget = ShotBurst;
        public float shotAt;
        public int wood;
    }

    public struct Pose
    {
        public Vector3 position;
        public float yaw;
        public float pitch;
        public float senderTime;
        public bool grounded;
        /// <summary>
        /// Pose messages are accepted only with life from 0 to 2, and a dead player's is forced to
        /// 0.
        /// </summary>
        public byte life;
    }

    public struct ToolState
    {
        public string tool;
        /// <summary>
        /// holder 0 means the tool is free. p and q are set together only while it lies somewhere.
        /// </summary>
        public int holder;
        public Vector3? p;
        public Quaternion? q;
        /// <summary>
        /// NaN while stopped; otherwise the ServerTime at which playing began.
        /// </summary>
        public double since;
    }

    /// <summary>
    /// The rotation given to tools a dying player drops.
    /// </summary>
    static readonly Quaternion Lying = new Quaternion(0, 0, 0.7071f, 0.7071f);

    /// <summary>
    /// Reads fields in the order WritePose writes them; a change to one must be made to both.
    /// </summary>
    public static Pose ReadPose(FastBufferReader reader)
    {
        return new Pose
        {
            position = Wire.ReadVector3(reader),
            yaw = Wire.ReadFloat(reader),
            pitch = Wire.ReadFloat(reader),
            senderTime = Wire.ReadFloat(reader),
            grounded = Wire.ReadBool(reader),
            life = Wire.ReadByte(reader)
        };
    }

    public static void WritePose(FastBufferWriter writer, Pose pose)
    {
        writer.WriteValueSafe(pose.position);
        writer.WriteValueSafe(pose.yaw);
        writer.WriteValueSafe(pose.pitch);
        writer.WriteValueSafe(pose.senderTime);
        writer.WriteValueSafe(pose.grounded);
        writer.WriteValueSafe(pose.life);
    }

    static void WriteTool(FastBufferWriter writer, ToolState state)
    {
        Wire.Write(writer, state.tool);
        writer.WriteValueSafe(state.holder);
        // The lying flag precedes the optional position and rotation, and ReadTool reads them only
        // when it is true.
        bool lying = state.p != null && state.q != null;
        writer.WriteValueSafe(lying);
        if (lying)
        {
            writer.WriteValueSafe(state.p.Value);
            writer.WriteValueSafe(state.q.Value);
        }
        writer.WriteValueSafe(state.since);
    }

    public static ToolState ReadTool(FastBufferReader reader)
    {
        var state = new ToolState { tool = Wire.ReadString(reader), holder = Wire.ReadInt(reader) };
        if (Wire.ReadBool(reader))
        {
            state.p = Wire.ReadVector3(reader);
            state.q = Wire.ReadQuaternion(reader);
        }
        state.since = Wire.ReadDouble(reader);
        return state;
    }

    /// <summary>
    /// ReadDeja reads these fields back in the same order, with the position written as an
    /// optional.
    /// </summary>
    static void WriteDeja(FastBufferWriter writer, DejaState state)
    {
        writer.WriteValueSafe(state.seed);
        writer.WriteValueSafe(state.index);
        writer.WriteValueSafe(state.holder);
        writer.WriteValueSafe(state.banked);
        Wire.WriteOptional(writer, state.p);
    }

    public static (int seed, int index, int holder, bool banked, Vector3? p) ReadDeja(FastBufferReader reader)
        => (Wire.ReadInt(reader), Wire.ReadInt(reader), Wire.ReadInt(reader), Wire.ReadBool(reader), Wire.ReadOptionalVector3(reader));

    static void WriteTag(FastBufferWriter writer, Graffiti.Tag tag)
    {
        writer.WriteValueSafe(tag.seed);
        writer.WriteValueSafe(tag.point);
        writer.WriteValueSafe(tag.normal);
        // The kind goes out as one byte, matching the ReadByte in ReadTag.
        writer.WriteValueSafe((byte)tag.kind);
        writer.WriteValueSafe(tag.angle);
    }

    public static Graffiti.Tag ReadTag(FastBufferReader reader)
        => new Graffiti.Tag(Wire.ReadInt(reader), Wire.ReadVector3(reader), Wire.ReadVector3(reader),
                            Wire.ReadByte(reader), Wire.ReadFloat(reader));
}
