/*
 * Runs either as the authoritative world server or as a client of it; Start picks the role from
 * NetConfig.IsServer. On the server, the NetworkManager built in Awake listens, WorldServer
 * approves, joins and drops connections, and OnServerMessage answers pings itself, routes monster
 * traffic by room number and hands everything else to WorldServer.Handle; SendTo and SendToAll
 * carry the replies. On a client, SignInAndConnect signs in and starts a DNS lookup that Update
 * polls before StartClient connects. Until Welcome arrives no other message is acted on, and a
 * failed lookup or a disconnect schedules another attempt through Retry and Update. Remote bodies,
 * picks, lives, arms and compasses are kept per player number, so a body created later can be
 * dressed from what was already heard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Tasks = System.Threading.Tasks;
using Transport = Unity.Netcode.Transports.UTP.UnityTransport;

/// <summary>
/// The co-op hub: on a server build this is the world server, everywhere else a client of it. It signs the player in, connects and
/// reconnects. It claims heroes and relays poses, tools, shots and pings. It runs the world clock the day line reads, and the pinned
/// maze. The server decides the world; a client only shows what it is told.
/// </summary>
public class HubNetwork : MonoBehaviour
{
    /// <summary>
    /// A local player off the ground for less than this many seconds is still sent as grounded.
    /// </summary>
    const float MinAirTime = 0.1f;
    /// <summary>
    /// Seconds a hero claim may stay unanswered before Update grants it locally.
    /// </summary>
    const float ClaimTimeout = 5f;
    const float PingInterval = 1f;
    /// <summary>
    /// Seconds after the last pong during which the measured round trip is trusted over the
    /// transport's estimate.
    /// </summary>
    const double PingStale = 3d;
    /// <summary>
    /// Number of recent pings kept in the ring buffers that Loss judges.
    /// </summary>
    const int LossWindow = 30;
    /// <summary>
    /// A ping older than this many seconds counts as answered or lost; a younger one is not judged
    /// yet.
    /// </summary>
    const double LostAfter = 2d;
    /// <summary>
    /// The server's client id, and also the holder number of a tool lying loose in the world.
    /// </summary>
    public const int ServerId = 0;

    Transport transport;
    NetworkManager manager;
    WorldServer world;
    AccountClient account;
    /// <summary>
    /// DNS answer started by SignInAndConnect and collected by Update once it has completed.
    /// </summary>
    Tasks.Task<(bool found, string ip, ushort port)> lookup;
    bool connecting;
    float nextSendTime;
    float nextPingTime;
    /// <summary>
    /// Unscaled time of the next connection attempt; -1 means none is scheduled.
    /// </summary>
    float reconnectTime = -1f;
    double roundTrip;
    /// <summary>
    /// Negative infinity means no pong since the last Welcome, which makes Loss report -1 and
    /// MeasuredPing fall back to the transport.
    /// </summary>
    double pongAt = double.NegativeInfinity;
    int pingsSent;
    /// <summary>
    /// Ring buffers indexed by ping count modulo LossWindow: when each ping left, and whether its
    /// pong came back.
    /// </summary>
    readonly double[] pingTimes = new double[LossWindow];
    readonly bool[] pingAnswered = new bool[LossWindow];
    float airTime;
    /// <summary>
    /// Offset added to the network's server time to get world time; NaN until the server has sent
    /// one.
    /// </summary>
    double worldBase = double.NaN;
    /// <summary>
    /// Last live world-clock reading and the real time it was taken, used to keep the clock running
    /// while disconnected.
    /// </summary>
    double lastClock;
    double lastClockReal;
    /// <summary>
    /// Reused by SendToAll so each broadcast does not need a new list.
    /// </summary>
    readonly List<ulong> recipients = new List<ulong>();

    /// <summary>
    /// World server of a build, host[:port]. -connect and GLADE_SERVER override it.
    /// </summary>
    [Tooltip("World server of a build, host[:port]. -connect and GLADE_SERVER override it.")]
    [SerializeField] string serverAddress = "play.example:7777";

    /// <summary>
    /// World server of the editor's play mode, host[:port].
    /// </summary>
    [Tooltip("World server of the editor's play mode, host[:port].")]
    [SerializeField] string editorAddress = "127.0.0.1:7777";

    /// <summary>
    /// Account service of a build. -api and GLADE_API override it.
    /// </summary>
    [Tooltip("Account service of a build. -api and GLADE_API override it.")]
    [SerializeField] string apiAddress = "https://play.example";

    /// <summary>
    /// Account service of the editor's play mode.
    /// </summary>
    [Tooltip("Account service of the editor's play mode.")]
    [SerializeField] string editorApi = "http://127.0.0.1:8081";
    [SerializeField] FirstPersonController localPlayer;
    [SerializeField] RemoteHero.Look[] looks;
    [SerializeField] RuntimeAnimatorController heroAnimator;
    [SerializeField] ToolHolder toolHolder;
    /// <summary>
    /// Poses sent per second; at 15 the step is about 0.067 s.
    /// </summary>
    [SerializeField] float sendRate = 15f;
    /// <summary>
    /// Seconds to wait after a failure or disconnect before Connect runs again.
    /// </summary>
    [SerializeField] float reconnectDelay = 3f;

    // Who is here, excluding ourselves.
    readonly Dictionary<int, RemoteHero> heroes = new Dictionary<int, RemoteHero>();

    // Every pick the server has announced, whether or not the body is shown yet.
    readonly Dictionary<int, (int hero, string name)> picks = new Dictionary<int, (int, string)>();

    // Each player's life, as of their last pose.
    readonly Dictionary<int, int> lives = new Dictionary<int, int>();

    // What is in each player's hands, kept so a body shown later comes out armed.
    readonly Dictionary<int, (byte right, byte left)> arms = new Dictionary<int, (byte right, byte left)>();

    // And the compass each is holding.
    readonly Dictionary<int, byte> compasses = new Dictionary<int, byte>();

    /// <summary>
    /// Hero the server has agreed this player holds; -1 when none.
    /// </summary>
    int localHero = -1;

    // The last name and hero claimed in this sitting, claimed again after a reconnect.
    string localName;

    // Until the server agrees, a claimed hero is only pending: two players cannot hold the same one.
    int pendingHero = -1;
    string pendingName;

    /// <summary>
    /// ServerId on the server; on a client, the number the server gives in Welcome.
    /// </summary>
    public int LocalId { get; private set; }

    /// <summary>
    /// Null when no looks are set. Otherwise it is the held hero's look, or a look chosen by player
    /// number, for example LocalId 7 with 3 looks gives looks[1].
    /// </summary>
    public RemoteHero.Look LocalLook
    {
        get
        {
            if (looks == null || looks.Length == 0)
            {
                return null;
            }
            var picked = Hero.Get(localHero);
            return picked != null ? LookOf(picked) : looks[LocalId % looks.Length];
        }
    }

    /// <summary>
    /// Unscaled time after which a pending claim is granted without an answer.
    /// </summary>
    float pendingUntil;
    /// <summary>
    /// Cached through LocalHealth.
    /// </summary>
    PlayerHealth localHealth;
    public int HeroCount => heroes.Count;
    /// <summary>
    /// Found on first need, when the server reports this player died while away.
    /// </summary>
    NightDeath localDeath;

    public RuntimeAnimatorController HeroAnimator => heroAnimator;
    public bool IsServer { get; private set; }
    public bool Online { get; private set; }

    // Why the server turned the connection away, if it did: the room being full, or another reason it gave. Cleared once connected.
    public bool Full { get; private set; }
    public string Refusal { get; private set; }

    /// <summary>
    /// True from Connect until Welcome, and false again once Retry gives up on an attempt.
    /// </summary>
    public bool Connecting => !Online && connecting;

    public int HostId => ServerId;

    // The address being connected to, and the region the server reports. ServerRegion stays null until the server has answered.
    public string ServerAddress { get; private set; }
    public string ServerRegion { get; private set; }

    /// <summary>
    /// True offline as well as on the server.
    /// </summary>
    public bool IsHost => !Online || IsServer;
    public IReadOnlyDictionary<int, RemoteHero> Heroes => heroes;
    public IReadOnlyDictionary<int, (int hero, string name)> Picks => picks;

    // The hero already held, or the one still waiting on the server to agree with us.
    public int LocalHero => localHero < 0 ? pendingHero : localHero;

    // Name of the hero already held, or of the one still waiting on the server.
    public string LocalName => localHero < 0 ? pendingName : localName;

    public event Action<int> HeroGranted;
    public event Action<int, string> HeroRefused;

    // Monster traffic, handed over unread — the reader only lives for the one call.
    public event Action<Wire.Msg, int, FastBufferReader> MonsterMessage;

    /// <summary>
    /// The look a hero's body is shown in.
    /// </summary>
    public RemoteHero.Look LookOf(Hero hero)
    {
        // Indexes looks directly with the hero's look number.
        return looks[hero.look];
    }

    // Round trip in milliseconds, from the server's answers to our pings while they keep coming and from the transport once they
    // have gone stale; -1 offline and on the server.
    public int Ping => IsServer || !Online ? -1 : MeasuredPing(); // the server has no one to ask

    /// <summary>
    /// Uses our own pong timing while a pong came within PingStale seconds, for example a round
    /// trip of 0.0424 s gives 42. After that it asks the transport, and a non-positive estimate
    /// gives -1.
    /// </summary>
    int MeasuredPing()
    {
        if (Time.realtimeSinceStartupAsDouble - pongAt < PingStale)
        {
            return (int)Math.Round(roundTrip * 1000.0);
        }
        var measured = (int)transport.GetCurrentRtt(ServerId);
        return measured > 0 ? measured : -1;
    }

    /// <summary>
    /// Percentage of the recent pings that have gone unanswered, as much as we can judge an old one: a ping whose reply has not
    /// come yet is not yet lost, only one whose deadline has passed.
    /// </summary>
    public int Loss
    {
        get
        {
            // Nothing can be judged offline, on the server, or before the first pong after
            // Welcome.
            if (!Online || IsServer || double.IsNegativeInfinity(pongAt))
            {
                return -1;
            }
            var now = Time.realtimeSinceStartupAsDouble;
            int spoiled = 0, lost = 0;
            // Only filled slots are scanned, so after 4 pings just the first 4 count. With now at
            // 10.0, a ping sent at 7.5 with no answer is judged and lost, while one sent at 8.5 is
            // not judged yet; 1 lost out of 3 judged gives 33.
            for (var i = 0; i < Math.Min(pingsSent, LossWindow); i++)
            {
                if (now - pingTimes[i] > LostAfter)
                {
                    spoiled++;
                    if (!pingAnswered[i])
                    {
                        lost++;
                    }
                }
            }
            // -1 when no ping is old enough to judge.
            return spoiled > 0 ? (int)Math.Round(100.0 * lost / spoiled) : -1;
        }
    }

    /// <summary>
    /// The NetworkManager lives on its own GameObject, which OnDestroy shuts down and destroys.
    /// </summary>
    void Awake()
    {
        var go = new GameObject("NetworkManager");
        transport = go.AddComponent<Transport>();
        // Caps the transport payload at the largest message Wire builds.
        transport.MaxPayloadSize = Wire.MaxSize;
        manager = go.AddComponent<NetworkManager>();
        manager.NetworkConfig = new NetworkConfig
        {
            NetworkTransport = transport,
            // Handshake approval is what admits or refuses a connection; see WorldServer.Approve.
            ConnectionApproval = true,
            EnableSceneManagement = false,
            TickRate = 30,
        };
        manager.LogLevel = LogLevel.Normal;
    }

    void Start()
    {
        // Falls back to whatever FirstPersonController is in the scene.
        if (localPlayer == null)
        {
            localPlayer = FindAnyObjectByType<FirstPersonController>();
        }
        if (NetConfig.IsServer)
        {
            StartServer();
        }
        else
        {
            Connect();
        }
    }

    void OnDestroy()
    {
        // Detaches the day line and the maze from this hub before it goes away.
        DayNightCycle.UseClock(null);
        MazeBuilder.Pinned = null;
        if (manager != null)
        {
            manager.Shutdown();
            Destroy(manager.gameObject);
        }
    }

    /// <summary>
    /// Binds every interface on NetConfig.ServerPort, with WorldServer deciding who is admitted and
    /// tracking who joins and leaves.
    /// </summary>
    void StartServer()
    {
        IsServer = true;
        world = gameObject.AddComponent<WorldServer>();
        transport.SetConnectionData("0.0.0.0", NetConfig.ServerPort, "0.0.0.0");

        manager.ConnectionApprovalCallback = (request, response) => world.Approve(request, response);
        // A newly connected client is joined to the world first, then told the server's region.
        manager.OnClientConnectedCallback += client =>
        {
            world.Join((int)client);
            TellWhere(client);
        };
        manager.OnClientDisconnectCallback += client => world.Leave((int)client);

        if (!manager.StartServer())
        {
            Debug.LogError($"[net] the world server could not listen on port {NetConfig.ServerPort}");
            // Exits with a non-zero code when the port cannot be taken.
            Application.Quit(1);
            return;
        }
        // Both channels go to one handler; Delivery shows "f" as the unreliable lane and "g" as
        // the reliable one.
        manager.CustomMessagingManager.RegisterNamedMessageHandler("g", OnServerMessage);
        manager.CustomMessagingManager.RegisterNamedMessageHandler("f", OnServerMessage);
        // The server counts itself online under ServerId.
        Online = true;
        LocalId = ServerId;
        Debug.Log($"[net] world server listening on UDP {NetConfig.ServerPort}");
    }

    /// <summary>
    /// Sends nothing when no region is configured or the client is no longer connected; otherwise
    /// the region goes reliably on "g".
    /// </summary>
    void TellWhere(ulong client)
    {
        var region = NetConfig.Region;
        if (region == null || !manager.ConnectedClients.ContainsKey(client))
        {
            return;
        }
        using (var writer = Wire.Begin(Wire.Msg.Where, 64))
        {
            Wire.Write(writer, region);
            manager.CustomMessagingManager.SendNamedMessage("g", client, writer, Delivery(fast: false));
        }
    }

    /// <summary>
    /// The first byte of every message is its Wire.Msg type; the rest of the reader is left for
    /// whoever handles that type.
    /// </summary>
    void OnServerMessage(ulong sender, FastBufferReader reader)
    {
        var type = (Wire.Msg)Wire.ReadByte(reader);
        if (type == Wire.Msg.Ping)
        {
            // The sender's clock goes back unchanged.
            using var answer = Wire.Begin(Wire.Msg.Pong, 16);
            // The stamp is the client's own clock, so the client can work out the round trip
            // without the two clocks agreeing.
            var stamp = Wire.ReadDouble(reader);
            answer.WriteValueSafe(stamp);
            manager.CustomMessagingManager.SendNamedMessage("f", sender, answer, Delivery(fast: true));
            return;
        }
        // Every type from Mobs onward is monster traffic, which relies on the order of Wire.Msg. A
        // sender without a room number above zero is dropped.
        if (type >= Wire.Msg.Mobs)
        {
            // Monster traffic belongs to the sender's room rather than to the world.
            var number = world.NumberOf((int)sender);
            if (number > 0)
            {
                MonsterMessage?.Invoke(type, number, reader);
            }
            return;
        }
        world.Handle((int)sender, type, reader);
    }

    /// <summary>
    /// Stores the offset so that offset plus server time equals world time: world time 500 at
    /// server time 20 gives 480, so at server time 25 the clock reads 505.
    /// </summary>
    public void SetWorldTime(double worldTime)
    {
        worldBase = worldTime - manager.ServerTime.Time;
        DayNightCycle.UseClock(WorldClock);
    }

    // Offset of the world clock from the network's server time.
    public double WorldBase => worldBase;

    /// <summary>
    /// Message to one player. Fast goes unreliable and no handler blocks on it.
    /// </summary>
    public void SendTo(int player, FastBufferWriter writer, bool fast = false)
    {
        // On a client world is null, so client stays -1 and nothing is sent; an unknown player or
        // a dropped connection is skipped too.
        var client = world != null ? world.ClientOf(player) : -1;
        if (client >= 0 && manager.IsServer && manager.ConnectedClients.ContainsKey((ulong)client))
        {
            manager.CustomMessagingManager.SendNamedMessage(fast ? "f" : "g", (ulong)client, writer, Delivery(fast));
        }
    }

    /// <summary>
    /// Message to everyone past the handshake but not to player <paramref name="except"/> (-1 to leave nobody out).
    /// </summary>
    public void SendToAll(FastBufferWriter writer, bool fast = false, int except = -1)
    {
        // Only the server broadcasts.
        if (!manager.IsServer)
        {
            return;
        }
        recipients.Clear();
        foreach (var client in manager.ConnectedClientsIds)
        {
            // Only clients WorldServer has welcomed receive it, and except is matched against
            // player numbers, not client ids.
            if (world.Welcomed((int)client) && world.NumberOf((int)client) != except)
            {
                recipients.Add(client);
            }
        }
        if (recipients.Count > 0)
        {
            manager.CustomMessagingManager.SendNamedMessage(fast ? "f" : "g", recipients, writer, Delivery(fast));
        }
    }

    public void Disconnect(int client, string reason)
    {
        // The reason string reaches the client as its DisconnectReason, which OnClientDisconnected
        // reads.
        manager.DisconnectClient((ulong)client, reason);
    }

    /// <summary>
    /// A remote's pose as received, shown on a bare body until its hero is known.
    /// </summary>
    public void ShowPose(int id, Vector3 position, float yaw, float pitch, float senderTime, bool grounded, int life)
    {
        // A pose from someone not shown yet gets a bare body at once, and their life is recorded
        // with each pose.
        if (!heroes.TryGetValue(id, out var hero))
        {
            hero = RemoteHero.CreateBare(id, transform);
            heroes.Add(id, hero);
        }
        lives[id] = life;
        hero.AddPose(senderTime, position, yaw, pitch, grounded);
    }

    public void SetPick(int id, int hero, string playerName)
    {
        picks[id] = (hero, playerName);
    }

    public void Forget(int id)
    {
        // Drops the player's pick, life and shown body.
        picks.Remove(id);
        lives.Remove(id);
        if (heroes.Remove(id, out var hero) && hero != null)
        {
            Destroy(hero.gameObject);
        }
    }

    /// <summary>
    /// connecting stays true until Retry clears it, which keeps Update from starting a second
    /// attempt.
    /// </summary>
    void Connect()
    {
        connecting = true;
        StartCoroutine(SignInAndConnect());
    }

    IEnumerator SignInAndConnect()
    {
        if (account == null)
        {
            // Made once and kept, so reconnects sign in with the same client; the editor uses its
            // own address.
            account = new AccountClient(NetConfig.ApiAddress(Application.isEditor ? editorApi : apiAddress));
        }
        // First, so that a token is there for the handshake.
        yield return account.SignIn();

        var address = NetConfig.ServerAddress(Application.isEditor ? editorAddress : serverAddress);
        ServerAddress = address;
        // The DNS lookup stays off the main thread; Update picks up its answer.
        lookup = Tasks.Task.Run(() => NetConfig.Resolve(address, out var host, out var port) ? (true, host, port) : (false, null, (ushort)0));
    }

    /// <summary>
    /// The handshake payload carries the account token and device, which WorldServer.Approve checks
    /// on the other side.
    /// </summary>
    void StartClient(string ip, ushort port)
    {
        transport.SetConnectionData(ip, port);
        manager.NetworkConfig.ConnectionData = WorldServer.WritePayload(2, account.Token, account.Device);

        // Removing before adding keeps exactly one subscription however many times a reconnect
        // calls this.
        manager.OnClientDisconnectCallback -= OnClientDisconnected;
        manager.OnClientDisconnectCallback += OnClientDisconnected;

        // A client that cannot start is retried after reconnectDelay like any other failure.
        if (!manager.StartClient())
        {
            Retry();
            return;
        }
        manager.CustomMessagingManager.RegisterNamedMessageHandler("g", OnClientMessage);
        manager.CustomMessagingManager.RegisterNamedMessageHandler("f", OnClientMessage);
        Debug.Log($"[net] connecting to {ip}:{port}");
    }

    /// <summary>
    /// Another client's disconnect is ignored while we are still connected; only our own, or any
    /// once the link is gone, tears down.
    /// </summary>
    void OnClientDisconnected(ulong id)
    {
        if (id != manager.LocalClientId && manager.IsConnectedClient)
        {
            return;
        }
        var reason = manager.DisconnectReason;
        // A refusal with the reason "full" sets Full; an empty reason leaves Refusal null.
        Full = reason == "full";
        Refusal = string.IsNullOrEmpty(reason) ? null : reason;
        if (Online)
        {
            Debug.Log($"[net] disconnected{(Refusal != null ? ": " + Refusal : "")}");
        }
        else if (Refusal != null)
        {
            Debug.Log($"[net] turned away: {Refusal}");
        }
        // Going offline drops every shown body before the manager shuts down and a new attempt is
        // scheduled.
        Online = false;
        ClearHeroes();
        // A rider dismounts rather than riding on with nobody there.
        Mount.Instance?.Alone();
        manager.Shutdown();
        Retry();
    }

    /// <summary>
    /// Clearing connecting lets Update start Connect again, for example at 15.0 when this runs at
    /// 12.0 with a 3 s delay.
    /// </summary>
    void Retry()
    {
        connecting = false;
        reconnectTime = Time.unscaledTime + reconnectDelay;
    }

    void Update()
    {
        // Tracked on the server too, before the early return below.
        if (localPlayer != null)
        {
            // Time off the ground, so that a brief hop still counts as grounded.
            airTime = localPlayer.IsGrounded ? 0f : airTime + Time.deltaTime;
        }
        if (IsServer)
        {
            return;
        }
        // Picks up the DNS answer on the main thread, where the manager can be started.
        if (lookup != null && lookup.IsCompleted)
        {
            var (found, ip, port) = lookup.Result;
            lookup = null;
            if (found)
            {
                StartClient(ip, port);
            }
            else
            {
                Retry();
            }
        }
        // A reconnect waits until the previous shutdown has finished.
        if (!connecting && reconnectTime >= 0f && Time.unscaledTime >= reconnectTime && !manager.ShutdownInProgress)
        {
            reconnectTime = -1f;
            Connect();
        }

        if (Online && Time.unscaledTime >= nextSendTime)
        {
            SendPose();
        }
        if (Online && Time.unscaledTime >= nextPingTime)
        {
            SendPing();
        }
        // A claim the server has not answered within ClaimTimeout is granted locally.
        if (pendingHero >= 0 && Time.unscaledTime > pendingUntil)
        {
            Grant();
        }
    }

    /// <summary>
    /// Fast uses unreliable sequenced delivery, where a packet older than one already received is
    /// dropped; the reliable lane is fragmented, so it can carry messages bigger than one packet.
    /// </summary>
    static NetworkDelivery Delivery(bool fast) => fast ? NetworkDelivery.UnreliableSequenced : NetworkDelivery.ReliableFragmentedSequenced;

    /// <summary>Message to the server. Fast goes unreliable — ordered, but never held behind a lost packet.</summary>
    public void Send(FastBufferWriter writer, bool fast = false)
    {
        // Silently dropped on the server, offline, or before the manager counts as connected.
        if (!IsServer && Online && manager.IsConnectedClient)
        {
            manager.CustomMessagingManager.SendNamedMessage(fast ? "f" : "g", ServerId, writer, Delivery(fast));
        }
    }

    /// <summary>
    /// A message made of its type alone.
    /// </summary>
    void Send(Wire.Msg type)
    {
        using var writer = Wire.Begin(type, 8);
        Send(writer);
    }

    /// <summary>
    /// A message made of its type and a tool id.
    /// </summary>
    void Send(Wire.Msg type, string tool)
    {
        using var writer = Wire.Begin(type, 64);
        Wire.Write(writer, tool);
        Send(writer);
    }

    public void SendTake(string tool) => Send(Wire.Msg.Take, tool);

    /// <summary>
    /// Tool id, then position, then rotation.
    /// </summary>
    public void SendDrop(string tool, Vector3 p, Quaternion q)
    {
        using var writer = Wire.Begin(Wire.Msg.Drop, 96);
        Wire.Write(writer, tool);
        writer.WriteValueSafe(ref p);
        writer.WriteValueSafe(ref q);
        Send(writer);
    }

    public void SendSwing() => Send(Wire.Msg.Swing);

    public void SendCompass(byte kind)
    {
        using var writer = Wire.Begin(Wire.Msg.Compass, 4);
        writer.WriteValueSafe(ref kind);
        Send(writer);
    }

    /// <summary>
    /// What this player's hands are holding. Sent reliably, so a body shown later comes out the same way.
    /// </summary>
    public void SendArms(byte right, byte left)
    {
        using var writer = Wire.Begin(Wire.Msg.Arms, 8);
        writer.WriteValueSafe(ref right);
        writer.WriteValueSafe(ref left);
        Send(writer);
    }

    /// <summary>
    /// One shot, drawn on everyone's screen — sent on the fast lane.
    /// </summary>
    public void SendShot(Gun.Kind gun, int hand, Vector3 to, byte what)
    {
        // Gun kind and hand are narrowed to a byte each. Other clients get the same four fields
        // after the shooter's number, in the ShotBy case below.
        using var writer = Wire.Begin(Wire.Msg.Shot, 24);
        var kind = (byte)gun;
        writer.WriteValueSafe(ref kind);
        var h = (byte)hand;
        writer.WriteValueSafe(ref h);
        writer.WriteValueSafe(ref to);
        writer.WriteValueSafe(ref what);
        Send(writer, fast: true);
    }

    public void SendPlay(string tool) => Send(Wire.Msg.Play, tool);
    public void SendStop(string tool) => Send(Wire.Msg.Stop, tool);

    public bool TryGetHero(int id, out RemoteHero hero) => heroes.TryGetValue(id, out hero);

    /// <summary>
    /// Whose hero this is — the player's own name.
    /// </summary>
    public string NameOf(int id) => picks.TryGetValue(id, out var pick) ? pick.name : null;

    /// <summary>
    /// There is somebody here — either shown already, or with a pick the server has announced.
    /// </summary>
    public bool IsHere(int id) => heroes.ContainsKey(id) || picks.ContainsKey(id);

    /// <summary>
    /// What a remote player is made of, for whatever has to be shown of them before the maze does.
    /// </summary>
    public int LifeOf(int id) => lives.TryGetValue(id, out var life) ? life : 1;

    /// <summary>
    /// Take a totem from the field.
    /// </summary>
    public void SendDejaTake(int seed, int index)
    {
        using var writer = Wire.Begin(Wire.Msg.Deja, 16);
        writer.WriteValueSafe(ref seed);
        writer.WriteValueSafe(ref index);
        Send(writer);
    }

    /// <summary>
    /// Lay one of a pocket down, where the floor is.
    /// </summary>
    public void SendDejaDrop(int seed, int index, Vector3 p)
    {
        using var writer = Wire.Begin(Wire.Msg.DejaDrop, 32);
        writer.WriteValueSafe(ref seed);
        writer.WriteValueSafe(ref index);
        writer.WriteValueSafe(ref p);
        Send(writer);
    }

    /// <summary>
    /// Put a sign or a stencil on the wall for everyone.
    /// </summary>
    public void SendTag(int seed, Vector3 p, Vector3 n, int kind, float angle)
    {
        // Written as seed, point, normal, kind narrowed to a byte, then angle.
        using var writer = Wire.Begin(Wire.Msg.Tag, 48);
        writer.WriteValueSafe(ref seed);
        writer.WriteValueSafe(ref p);
        writer.WriteValueSafe(ref n);
        var k = (byte)kind;
        writer.WriteValueSafe(ref k);
        writer.WriteValueSafe(ref angle);
        Send(writer);
    }

    public void SendBank() => Send(Wire.Msg.Bank);
    public void SendForge(bool keep)
    {
        using var writer = Wire.Begin(Wire.Msg.Forge, 8);
        writer.WriteValueSafe(ref keep);
        Send(writer);
    }
    public void SendRelease() => Send(Wire.Msg.Release);
    public void SendWake() => Send(Wire.Msg.Wake);
    public void SendFell() => Send(Wire.Msg.Fell);
    public void SendHarm(byte hazard, float amount)
    {
        using var writer = Wire.Begin(Wire.Msg.Harm, 8);
        writer.WriteValueSafe(ref hazard);
        writer.WriteValueSafe(ref amount);
        Send(writer);
    }
    public void SendRide() => Send(Wire.Msg.Ride);
    public void SendGetOff() => Send(Wire.Msg.GetOff);
    public void SendSummon(Vector3 spot, float yaw)
    {
        using var writer = Wire.Begin(Wire.Msg.Summon, 24);
        writer.WriteValueSafe(ref spot);
        writer.WriteValueSafe(ref yaw);
        Send(writer);
    }
    public void SendWhirl(bool on)
    {
        using var writer = Wire.Begin(Wire.Msg.Whirl, 8);
        writer.WriteValueSafe(ref on);
        Send(writer);
    }
    public void SendFling(Vector3 aim)
    {
        using var writer = Wire.Begin(Wire.Msg.Fling, 24);
        writer.WriteValueSafe(ref aim);
        Send(writer);
    }

    /// <summary>
    /// Claims a hero for the local player. Offline it is held at once; online it waits for the server to grant it, or for the
    /// claim to time out.
    /// </summary>
    public bool ClaimHero(int hero, string playerName)
    {
        // Returns true only when the hero is held at once. False means the answer comes later
        // through HeroGranted or HeroRefused, or a grant after ClaimTimeout. A null name becomes
        // empty.
        if (!Online)
        {
            localHero = hero;
            localName = playerName ?? "";
            return true;
        }
        pendingHero = hero;
        pendingName = playerName ?? "";
        pendingUntil = Time.unscaledTime + ClaimTimeout;
        SendHero(pendingHero, pendingName);
        return false;
    }

    /// <summary>
    /// Whether another player already holds this hero, and under what name.
    /// </summary>
    public bool IsTaken(int hero, out string byName)
    {
        // Returns the first matching pick; picks holds other players' heroes, since the HeroIs
        // case never records our own.
        foreach (var pick in picks.Values)
        {
            if (pick.hero == hero)
            {
                byName = pick.name;
                return true;
            }
        }
        byName = null;
        return false;
    }

    void SendHero(int hero, string playerName)
    {
        using var writer = Wire.Begin(Wire.Msg.Hero, 96);
        writer.WriteValueSafe(ref hero);
        Wire.Write(writer, playerName);
        Send(writer);
    }

    /// <summary>
    /// Promotes the pending claim to held and tells listeners.
    /// </summary>
    void Grant()
    {
        localHero = pendingHero;
        localName = pendingName;
        pendingHero = -1;
        HeroGranted?.Invoke(localHero);
    }

    void SendPose()
    {
        // Advances by a fixed step but never behind the present. At 15 per second, a next send
        // time of 10.0 becomes 10.0667, while after a stall until 12.0 it becomes 12.0, so no
        // burst of catch-up sends follows.
        nextSendTime = Mathf.Max(nextSendTime + 1f / sendRate, Time.unscaledTime);   // fixed timestep, not once per frame
        // Nothing is sent until a hero is held, though the schedule above still moves on.
        if (localPlayer == null || localHero < 0)
        {
            return;
        }
        // Life byte: 0 when health says dead, otherwise 1 while the controller is enabled and 2
        // while it is disabled.
        var life = LocalHealth != null && !LocalHealth.Alive ? 0
            : localPlayer.enabled ? 1 : 2;
        using var writer = Wire.Begin(Wire.Msg.Pose, 40);
        var p = localPlayer.transform.position;
        writer.WriteValueSafe(ref p);
        var yaw = localPlayer.transform.eulerAngles.y;     // body
        writer.WriteValueSafe(ref yaw);
        var pitch = localPlayer.Pitch;                     // head
        writer.WriteValueSafe(ref pitch);
        var sent = Time.unscaledTime;
        writer.WriteValueSafe(ref sent);
        var grounded = airTime < MinAirTime;
        writer.WriteValueSafe(ref grounded);
        var stance = (byte)life;
        writer.WriteValueSafe(ref stance);
        Send(writer, fast: true);
    }

    void SendPing()
    {
        nextPingTime = Time.unscaledTime + PingInterval;
        var now = Time.realtimeSinceStartupAsDouble;
        // The slot wraps, so the 31st ping, with pingsSent at 30, writes slot 0 over the first
        // one.
        var index = pingsSent++ % LossWindow;
        pingTimes[index] = now;
        pingAnswered[index] = false;
        using var writer = Wire.Begin(Wire.Msg.Ping, 16);
        // Its own real time is the stamp the server echoes back, and the Pong case matches that
        // stamp exactly.
        writer.WriteValueSafe(ref now);
        Send(writer, fast: true);
    }

    double WorldClock()
    {
        // Reads live only while the offset is known and the manager is up as server or connected
        // client.
        if (!double.IsNaN(worldBase) && manager != null && (manager.IsServer || manager.IsConnectedClient))
        {
            lastClock = worldBase + manager.ServerTime.Time;
            lastClockReal = Time.realtimeSinceStartupAsDouble;
            return lastClock;
        }
        // Otherwise the last reading is carried forward at real-time speed, so the day line keeps
        // moving through a disconnect.
        return lastClock + (Time.realtimeSinceStartupAsDouble - lastClockReal);
    }

    void OnClientMessage(ulong sender, FastBufferReader reader)
    {
        var type = (Wire.Msg)Wire.ReadByte(reader);
        if (!Online && type != Wire.Msg.Welcome)
        {
            // Only the reply to the handshake means anything until we have been let in.
            return;
        }
        // Monster messages carry their subject number first; the rest is handed over as read.
        if (type >= Wire.Msg.Mobs)
        {
            var subject = Wire.ReadInt(reader);
            MonsterMessage?.Invoke(type, subject, reader);
            return;
        }
        switch (type)
        {
            case Wire.Msg.Welcome:
                Welcome(reader);
                break;

            case Wire.Msg.DejaIs:
            {
                var (seed, index, holder, banked, at) = WorldServer.ReadDeja(reader);
                DejaVuField.Instance?.ApplyItem(seed, index, holder, banked, at);
                break;
            }

            case Wire.Msg.TagBy:
            {
                // The tagger's number comes first and is read only to reach the tag.
                Wire.ReadInt(reader); // who
                var tag = WorldServer.ReadTag(reader);
                Graffiti.Instance?.Receive(tag.seed, tag.point, tag.normal, tag.kind, tag.angle);
                break;
            }

            case Wire.Msg.Stash:
            {
                var stash = Wire.ReadInt(reader);
                var forged = Wire.ReadBool(reader);
                var power = Wire.ReadInt(reader);
                DejaVuField.Instance?.ApplyStash(stash, forged, power);
                break;
            }

            case Wire.Msg.WhirlBy:
            {
                var id = Wire.ReadInt(reader);
                var on = Wire.ReadBool(reader);
                if (heroes.TryGetValue(id, out var body))
                {
                    var vortex = Vortex.On(body.gameObject, false);
                    if (on)
                    {
                        vortex.Begin();
                    }
                    else
                    {
                        vortex.Stop();
                    }
                }
                break;
            }

            case Wire.Msg.FlingBy:
            {
                var id = Wire.ReadInt(reader);
                var aim = Wire.ReadVector3(reader);
                if (heroes.TryGetValue(id, out var body))
                {
                    Vortex.On(body.gameObject, false).Fling(aim);
                }
                break;
            }

            case Wire.Msg.ToolIs:
            {
                var state = WorldServer.ReadTool(reader);
                ApplyTool(state.tool, state.holder, state.p, state.q, state.since);
                break;
            }
            case Wire.Msg.SwingBy:
            {
                var hero = Wire.ReadInt(reader);
                if (heroes.TryGetValue(hero, out var body))
                {
                    body.Swing();
                }
                break;
            }
            case Wire.Msg.ArmsOf:
            {
                var id = Wire.ReadInt(reader);
                var right = Wire.ReadByte(reader);
                var left = Wire.ReadByte(reader);
                // Kept even without a body, so ApplyPose can arm one created later.
                arms[id] = (right, left);
                if (heroes.TryGetValue(id, out var arming))
                {
                    arming.HoldGuns(right, left);
                }
                break;
            }
            case Wire.Msg.CompassOf:
            {
                var id = Wire.ReadInt(reader);
                var kind = Wire.ReadByte(reader);
                // Kinds above 2 are ignored, so only values 0 to 2 are ever cast to Compass.Kind
                // or stored.
                if (kind <= 2)
                {
                    compasses[id] = kind;
                    if (heroes.TryGetValue(id, out var body))
                    {
                        RemoteCompass.On(body).Show((Compass.Kind)kind);
                    }
                }
                break;
            }
            case Wire.Msg.RackIs:
                Armory.Instance?.Apply(reader);
                break;

            case Wire.Msg.ShotBy:
            {
                var hero = Wire.ReadInt(reader);
                var gun = Wire.ReadByte(reader);
                var hand = Wire.ReadByte(reader);
                var to = Wire.ReadVector3(reader);
                var what = Wire.ReadByte(reader);
                // The gun byte is checked before it is cast, and a shot by someone not shown is
                // dropped.
                if (Gun.Valid(gun) && heroes.TryGetValue(hero, out var body))
                {
                    body.Shoot((Gun.Kind)gun, hand, to, what);
                }
                break;
            }
            case Wire.Msg.PoseOf:
                ApplyPose(Wire.ReadInt(reader), WorldServer.ReadPose(reader));
                break;

            case Wire.Msg.HeroIs:
            {
                var who = Wire.ReadInt(reader);
                var hero = Wire.ReadInt(reader);
                var playerName = Wire.ReadString(reader);
                // An answer about ourselves only grants a claim still pending for that same hero;
                // otherwise it changes nothing.
                if (who == LocalId)
                {
                    if (hero == pendingHero)
                    {
                        Grant();
                    }
                    break;
                }
                // Destroying the body makes the next pose rebuild it through ApplyPose in the
                // picked hero's look and name.
                picks[who] = (hero, playerName);
                if (heroes.Remove(who, out var body))
                {
                    Destroy(body.gameObject);     // the view prefab is replaced once the remote player picks a hero
                }
                break;
            }

            case Wire.Msg.Refused:
            {
                var hero = Wire.ReadInt(reader);
                var who = Wire.ReadInt(reader);
                var holder = Wire.ReadString(reader);
                // The holder's pick is recorded; our pending claim is cleared only when it was for
                // that hero.
                picks[who] = (hero, holder);
                if (hero == pendingHero)
                {
                    pendingHero = -1;
                    HeroRefused?.Invoke(hero, holder);
                }
                break;
            }

            case Wire.Msg.Leave:
            {
                // All per-player state goes, not only the body.
                var who = Wire.ReadInt(reader);
                picks.Remove(who);
                lives.Remove(who);
                arms.Remove(who);
                compasses.Remove(who);
                if (heroes.Remove(who, out var body))
                {
                    Destroy(body.gameObject);
                    Debug.Log($"[net] hero {who} left, {heroes.Count} here");
                }
                break;
            }

            case Wire.Msg.Maze:
                MazeBuilder.Pinned = Wire.ReadInt(reader);
                break;

            case Wire.Msg.Clock:
                // Only the offset changes; Welcome has already pointed the day line at WorldClock.
                worldBase = Wire.ReadDouble(reader);
                break;

            case Wire.Msg.Hurt:
            {
                var amount = Wire.ReadFloat(reader);
                var life = Wire.ReadFloat(reader);
                var crushed = Wire.ReadBool(reader);
                var hazard = Wire.ReadByte(reader);
                if (LocalHealth != null)
                {
                    LocalHealth.Struck(amount, life, crushed, hazard);
                }
                break;
            }

            case Wire.Msg.MachineIs:
            case Wire.Msg.Machines:
                if (MazeMachines.Current != null)
                {
                    MazeMachines.Current.OnServer(type, reader);
                }
                break;

            case Wire.Msg.Health:
                if (LocalHealth != null)
                {
                    LocalHealth.Set(Wire.ReadFloat(reader));
                }
                break;

            case Wire.Msg.Pong:
            {
                // In seconds: a ping stamped 100.250 answered at 100.292 gives 0.042, which Ping
                // shows as 42.
                var sent = Wire.ReadDouble(reader);
                pongAt = Time.realtimeSinceStartupAsDouble;
                roundTrip = pongAt - sent;
                // A stamp whose slot has since been overwritten is not found, so that pong still
                // updates the round trip but marks no slot.
                var index = Array.IndexOf(pingTimes, sent);
                if (index >= 0)
                {
                    pingAnswered[index] = true;
                }
                break;
            }
            case Wire.Msg.Where:
                ServerRegion = Wire.ReadString(reader);
                break;

            case Wire.Msg.TreeIs:
            case Wire.Msg.Woods:
            case Wire.Msg.PileIs:
            case Wire.Msg.Wood:
                if (Firewood.Instance != null)
                {
                    Firewood.Instance.OnServer(type, reader);
                }
                break;

            case Wire.Msg.HearthIs:
                if (Hearth.Instance != null)
                {
                    Hearth.Instance.OnServer(reader);
                }
                break;

            case Wire.Msg.MountIs:
            {
                var who = Wire.ReadInt(reader);
                var horse = Wire.ReadInt(reader);
                var position = Wire.ReadVector3(reader);
                var yaw = Wire.ReadFloat(reader);
                var how = (Mount.How)Wire.ReadByte(reader);
                Mount.Instance?.Apply(who, horse, position, yaw, how);
                break;
            }
            case Wire.Msg.Riding:
            {
                var on = Wire.ReadBool(reader);
                var step = Wire.ReadFloat(reader);
                var casting = Wire.ReadBool(reader);
                Mount.Instance?.ApplyRiding(on, step, casting);
                break;
            }
        }
    }

    /// <summary>
    /// Looks up the component again while the cache is null; with no local player it returns the
    /// cached value, which may be null.
    /// </summary>
    PlayerHealth LocalHealth => localHealth != null || localPlayer == null
        ? localHealth : localHealth = localPlayer.GetComponent<PlayerHealth>();

    /// <summary>
    /// Reads the server's greeting in a fixed order: identity and placement, health and death,
    /// clock and maze, other players, tools, totems, tags and stash. Each read must stay in step
    /// with what the server writes.
    /// </summary>
    void Welcome(FastBufferReader reader)
    {
        LocalId = Wire.ReadInt(reader);
        var placed = Wire.ReadBool(reader);
        var position = Wire.ReadVector3(reader);
        var yaw = Wire.ReadFloat(reader);
        var life = Wire.ReadFloat(reader);
        var dead = Wire.ReadBool(reader);
        // An int and a string are read only to move past them.
        Wire.ReadInt(reader);
        Wire.ReadString(reader);

        if (localPlayer != null && placed)
        {
            localPlayer.Place(position, yaw);
        }
        if (LocalHealth != null)
        {
            LocalHealth.Set(life);
        }
        if (dead)
        {
            // The server says at the door that this player died while away.
            if (localDeath == null)
            {
                localDeath = FindAnyObjectByType<NightDeath>();
            }
            if (localDeath != null)
            {
                // Shows the death screen with a title and a message, without waiting for a pose.
                localDeath.Kill("ПОКА ТЕБЯ НЕ БЫЛО", "Лабиринт добрался до тебя.\nВсё, что было при тебе, осталось там.");
            }
        }
        worldBase = Wire.ReadDouble(reader);
        DayNightCycle.UseClock(WorldClock);
        MazeBuilder.Pinned = Wire.ReadInt(reader);
        // Each Welcome, including after a reconnect, resets the refusal, region, ping history and
        // everything known about other players.
        Online = true;
        Full = false;
        Refusal = null;
        ServerRegion = null;
        pongAt = double.NegativeInfinity;
        pingsSent = 0;
        nextPingTime = 0f;
        ClearHeroes();
        lives.Clear();
        picks.Clear();
        Mount.Instance?.Welcomed(LocalId);

        // A hero held before a reconnect goes back to pending and is claimed again, because
        // another player may have taken it meanwhile.
        if (localHero >= 0)
        {
            pendingHero = localHero;
            pendingName = localName;
            localHero = -1;
        }
        if (pendingHero >= 0)
        {
            pendingUntil = Time.unscaledTime + ClaimTimeout;
            SendHero(pendingHero, pendingName);
        }

        var others = Wire.ReadInt(reader);
        for (var i = 0; i < others; i++)
        {
            var who = Wire.ReadInt(reader);
            var hero = Wire.ReadInt(reader);
            var name = Wire.ReadString(reader);
            // A player with a negative hero number has no pick; the flag after the name says
            // whether a pose follows.
            if (hero >= 0)
            {
                picks[who] = (hero, name);
            }
            if (Wire.ReadBool(reader))
            {
                ApplyPose(who, WorldServer.ReadPose(reader));
            }
        }

        // Tools not in our own hands go back to the world until the server's list below says otherwise.
        foreach (var tool in Tool.All)
        {
            // Tools not lying loose and not in our own hands are returned to the world, so stale
            // holders from before the reconnect do not linger.
            if (tool.Holder == ServerId)
            {
                continue;
            }
            if (toolHolder == null || !toolHolder.Carries(tool))
            {
                tool.SetHolder(ServerId);
            }
        }
        var carried = Wire.ReadInt(reader);
        for (var i = 0; i < carried; i++)
        {
            var state = WorldServer.ReadTool(reader);
            ApplyTool(state.tool, state.holder, state.p, state.q, state.since);
        }
        // Whatever our own hands still carry is claimed from the server again, and a boombox that
        // is playing is announced as playing.
        foreach (var pack in toolHolder != null ? new Tool[] { toolHolder.Weapon, toolHolder.Thing } : Array.Empty<Tool>())
        {
            if (pack == null)
            {
                continue;
            }
            pack.SetHolder(LocalId);
            SendTake(pack.Id);
            if (pack.TryGetComponent<Boombox>(out var radio) && radio.Playing)
            {
                SendPlay(pack.Id);
            }
        }

        // Totems and tags are gathered first, then handed over in one call each together with the
        // stash.
        var dejaCount = Wire.ReadInt(reader);
        var dejaTotems = new List<(int seed, int index, int holder, bool banked, Vector3? at)>();
        for (var i = 0; i < dejaCount; i++)
        {
            dejaTotems.Add(WorldServer.ReadDeja(reader));
        }
        var tags = Wire.ReadInt(reader);
        var tagList = new List<Graffiti.Tag>();
        for (var i = 0; i < tags; i++)
        {
            tagList.Add(WorldServer.ReadTag(reader));
        }
        var stash = Wire.ReadInt(reader);
        var forged = Wire.ReadBool(reader);
        var power = Wire.ReadInt(reader);
        DejaVuField.Instance?.Welcome(dejaTotems, stash, forged, power);
        Graffiti.Instance?.Welcome(tagList);
        Debug.Log($"[net] in the world as player {LocalId}, {heroes.Count} heroes here");
    }

    void ApplyPose(int id, WorldServer.Pose pose)
    {
        // The first pose of a player makes their body: the picked hero's look, hair and name when
        // a pick is known, otherwise a look by number and HairFor(id). For example, id 5 with 4
        // looks gets looks[1].
        if (!heroes.TryGetValue(id, out var hero))
        {
            Hero picked = picks.TryGetValue(id, out var pick) ? Hero.Get(pick.hero) : null;
            hero = picked != null
                ? RemoteHero.Create(id, LookOf(picked), picked.hair, pick.name, heroAnimator, transform)
                : RemoteHero.Create(id, looks[id % looks.Length], RemoteHero.HairFor(id), null, heroAnimator, transform);
            heroes.Add(id, hero);
            // A new body is dressed from state heard earlier: tools held by this player, guns from
            // arms and the compass.
            foreach (var tool in Tool.All)
            {
                if (tool.Holder == id)
                {
                    hero.Hold(tool);
                }
            }
            if (arms.TryGetValue(id, out var armed))
            {
                hero.HoldGuns(armed.right, armed.left);
            }
            if (compasses.TryGetValue(id, out var kind))
            {
                RemoteCompass.On(hero).Show((Compass.Kind)kind);
            }
            Debug.Log($"[net] hero {id} appeared, {heroes.Count} here");
        }
        lives[id] = (int)pose.life;
        hero.AddPose(pose.senderTime, pose.position, pose.yaw, pose.pitch, pose.grounded);
    }

    /// <summary>
    /// A tool id not found is ignored. A holder of ServerId with both position and rotation puts
    /// the tool down there; any other case sets the holder.
    /// </summary>
    void ApplyTool(string id, int holder, Vector3? p, Quaternion? q, double since)
    {
        var tool = Tool.Find(id);
        if (tool == null)
        {
            return;
        }
        var before = tool.Holder;
        if (holder == ServerId && p.HasValue && q.HasValue)
        {
            tool.PutDown(p.Value, q.Value);
        }
        else
        {
            tool.SetHolder(holder);
        }
        // Keeps the local hands in line with the server: let go when someone else has it, take it
        // when it is ours.
        if (holder != LocalId && toolHolder != null && toolHolder.Carries(tool))
        {
            toolHolder.Release(tool);
        }
        else if (holder == LocalId && toolHolder != null && !toolHolder.Carries(tool))
        {
            toolHolder.Hold(tool);
        }
        // The previous holder's body lets go, and the new holder's body, if shown, takes it.
        if (before != holder && heroes.TryGetValue(before, out var gone))
        {
            gone.LetGo(tool);
        }
        if (holder != ServerId && heroes.TryGetValue(holder, out var hero))
        {
            hero.Hold(tool);
        }
        if (tool.TryGetComponent<Boombox>(out var radio))
        {
            // A carried boombox syncs to its start time; one lying in the world gets NaN.
            radio.Sync(holder != ServerId ? since : double.NaN);
        }
    }

    /// <summary>
    /// Destroys every shown body and forgets arms and compasses; picks and lives are left for
    /// callers to clear.
    /// </summary>
    void ClearHeroes()
    {
        foreach (var hero in heroes.Values)
        {
            if (hero != null)
            {
                Destroy(hero.gameObject);
            }
        }
        heroes.Clear();
        arms.Clear();
        compasses.Clear();
    }
}
