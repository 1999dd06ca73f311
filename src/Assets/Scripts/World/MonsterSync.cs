using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Online, every monster is run by the host, or by a player who borrowed it,
/// and every other page follows what that runner sends, fifteen times a second.
/// State moves over only where it cannot be remade: deaths, beasts that leave,
/// loans given back, splats, and hits, which go to whoever runs the beast.
/// </summary>
[DefaultExecutionOrder(-50)]
[RequireComponent(typeof(MazeFauna))]
public class MonsterSync : MonoBehaviour
{
    /// <summary>
    /// Fifteen sends a second, one every 0.0667 s.
    /// </summary>
    public const float Interval = 1f / 15f;

    /// <summary>Beasts are shown this far behind their sender's clock.</summary>
    const float Delay = 0.15f;

    /// <summary>When nothing changed, an empty packet still goes out this often,
    /// so the sender is known to be awake.</summary>
    const float Quiet = 0.5f;

    /// <summary>An unchanged body is sent again after this long, in case the
    /// packet was lost: they are not reliable.</summary>
    const float Refresh = 1f;

    /// <summary>Past this a borrower is taken to have left the world without
    /// saying so, and its beasts come home.</summary>
    const float LendQuiet = 3f;

    /// <summary>Horde beasts carry this from, so their numbers cannot meet the
    /// beasts every page builds for itself from its own row of them.</summary>
    public const int HordeIds = 100000;

    /// <summary>Beasts in one packet: far under the size one packet may be.</summary>
    const int PerPacket = 28;

    /// <summary>
    /// Offline, or with no MonsterSync, this page counts as host.
    /// </summary>
    public static bool IsHost => instance == null || instance.Hosting;

    /// <summary>
    /// Whether this page runs a beast's brain: what has no brain still moves
    /// toward where the brain says it is. Offline every brain is this page's.
    /// </summary>
    public static bool Runs(Monster monster)
        => !monster.Shadow && (instance == null
            ? true
            : (monster.Borrower != 0 ? monster.Borrower == instance.LocalId : instance.Hosting));

    static MonsterSync instance;

    readonly Dictionary<int, Monster> byId = new Dictionary<int, Monster>();
    readonly Dictionary<Monster, Sent> sent = new Dictionary<Monster, Sent>();

    /// <summary>Each page's clock, by how far behind this one's it runs: single
    /// samples ride the jitter, and one late packet would move a placed beast
    /// backwards by its own lateness.</summary>
    readonly Dictionary<int, float> clocks = new Dictionary<int, float>();

    /// <summary>When a page's packet was heard, to take its beasts home when the
    /// page goes silent.</summary>
    readonly Dictionary<int, float> heard = new Dictionary<int, float>();

    /// <summary>The number of each loan this page asked for, so a refusal that
    /// arrives late is not of a loan that is already over.</summary>
    readonly Dictionary<Monster, int> borrowed = new Dictionary<Monster, int>();
    readonly List<int> gone = new List<int>();
    readonly List<int> returned = new List<int>();
    readonly List<Splat> splats = new List<Splat>();

    /// <summary>The beasts to be sent this time.</summary>
    readonly List<Monster> changed = new List<Monster>();

    /// <summary>Whether this page is the host as of last frame, so the moment it
    /// changes can be seen and acted on once.</summary>
    bool wasHosting = true;

    MazeFauna fauna;
    HubNetwork network;
    struct Note
    {
        public NoteKind kind;
        public int sender, to, m, seed, n;
        public float d, x, z;

        /// <summary>The hurter's page id, set when a hit is forwarded.</summary>
        public int by;

        /// <summary>
        /// The fields must be written in the order Read reads them. The sender is not written; it
        /// comes from who delivered the packet.
        /// </summary>
        public void Write(FastBufferWriter writer)
        {
            var b = (byte)kind;
            writer.WriteValueSafe(ref b);
            writer.WriteValueSafe(ref to);
            writer.WriteValueSafe(ref m);
            writer.WriteValueSafe(ref seed);
            writer.WriteValueSafe(ref n);
            writer.WriteValueSafe(ref d);
            writer.WriteValueSafe(ref x);
            writer.WriteValueSafe(ref z);
            writer.WriteValueSafe(ref by);
        }

        public static Note Read(FastBufferReader reader, int from) => new Note
        {
            sender = from,
            kind = (NoteKind)Wire.ReadByte(reader),
            to = Wire.ReadInt(reader), m = Wire.ReadInt(reader), seed = Wire.ReadInt(reader),
            n = Wire.ReadInt(reader),
            d = Wire.ReadFloat(reader), x = Wire.ReadFloat(reader), z = Wire.ReadFloat(reader),
            by = Wire.ReadInt(reader),
        };
    }

    /// <summary>
    /// One message about a beast: a hit dealt to it, a loan asked for, a loan
    /// refused, or a page asking the host for its full list.
    /// </summary>
    enum NoteKind : byte { Hit, Seize, Refuse, Want }

    struct Sent
    {
        public Vector3 p;
        public Quaternion q;
        public int state, health, target;
        public float at;
    }

    struct Splat
    {
        public int id;
        public Vector3 point, normal, thrown;
    }

    /// <summary>
    /// int.MinValue means no day yet. Want and incoming packets wait until there is one.
    /// </summary>
    int seed = int.MinValue;
    int nextHordeId = HordeIds;
    (bool online, int host, int local) seen = (false, 0, 0);

    bool full;
    int seizes;
    float nextSend;
    float lastSend;
    float lastFrame;

    bool Online => network != null && network.Online;

    bool Hosting => !Online || network.IsHost;

    bool Server => network != null && network.IsServer;

    int LocalId => Online ? network.LocalId : 0;

    void Awake()
    {
        instance = this;
        fauna = GetComponent<MazeFauna>();
    }

    void Start()
    {
        network = FindAnyObjectByType<HubNetwork>();
        if (network != null) network.MonsterMessage += Handle;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
        if (network != null) network.MonsterMessage -= Handle;
    }

    public static void Register(Monster monster)
    {
        if (instance == null) return;
        instance.byId[monster.Id] = monster;
        // Ids seen here are never handed out again as horde ids.
        if (monster.Id >= instance.nextHordeId) instance.nextHordeId = monster.Id + 1;
        if (!instance.Hosting) monster.Shade();
    }

    /// <summary>
    /// A beast this page ran that leaves while still alive is sent as gone, so
    /// no other page keeps its shadow.
    /// </summary>
    public static void Forget(Monster monster)
    {
        var sync = instance;
        if (sync == null) return;

        if (sync.byId.TryGetValue(monster.Id, out var known) && known == monster)
            sync.byId.Remove(monster.Id);
        sync.sent.Remove(monster);
        sync.borrowed.Remove(monster);

        // Only a live beast this page runs, of the current day, is sent as gone.
        if (!sync.Online || monster.Shadow || monster.Dead || sync.fauna == null
            || monster.Seed != sync.fauna.Seed)
            return;
        sync.gone.Add(monster.Id);
    }

    /// <summary>The next id for a horde beast, past every id seen so far.</summary>
    public static int NextHordeId()
        => instance == null ? 0 : instance.nextHordeId++;

    /// <summary>The moment of a page's clock its beasts are shown at, Delay
    /// behind what it sent. float.MinValue until a page has been heard: the
    /// beast is then waited on, not run to.</summary>
    public static float RenderTime(int page)
        => instance != null && instance.clocks.TryGetValue(page, out var clock)
            ? Time.unscaledTime - clock - Delay : float.MinValue;

    /// <summary>
    /// Sends a hit on a beast, flattened to the ground, to whoever runs it.
    /// </summary>
    public static void SendHit(Monster monster, float damage, Vector3 direction, int gun = -1)
    {
        var sync = instance;
        if (sync == null || !sync.Online) return;

        var flat = new Vector3(direction.x, 0f, direction.z).normalized;
        sync.SendNote(new Note
        {
            kind = NoteKind.Hit, to = monster.Borrower, m = monster.Id, seed = monster.Seed,
            d = damage, x = flat.x, z = flat.z, n = Gun.Valid(gun) ? gun + 1 : 0,
        });
    }

    /// <summary>
    /// Asks the host to lend a beast, to be run here. It is run here at once and
    /// given back on a refusal; a beast that turns out dead is not borrowed.
    /// </summary>
    public static bool Borrow(Monster monster)
    {
        var sync = instance;
        if (sync == null || !sync.Online || sync.Server || monster.Borrower != 0) return false;

        // The beast is run here before the host answers. TakeOver may show it dead, and then the
        // loan is undone.
        monster.Borrower = sync.LocalId;
        monster.TakeOver();
        if (monster.Dead)
        {
            monster.Borrower = 0;
            monster.Shade();
            return false;
        }

        // Loans are numbered from 1, so a refusal can be matched to the loan it answers.
        var message = ++sync.seizes;
        sync.borrowed[monster] = message;
        sync.SendNote(new Note { kind = NoteKind.Seize, m = monster.Id, seed = monster.Seed, n = message });
        return true;
    }

    /// <summary>
    /// Queues the mess a thrown body makes, for the other pages to show.
    /// </summary>
    public static void Splatted(Monster monster, Vector3 point, Vector3 normal, Vector3 thrown)
    {
        var sync = instance;
        if (sync == null || !sync.Online) return;
        sync.splats.Add(new Splat { id = monster.Id, point = point, normal = normal, thrown = thrown });
    }

    void Update()
    {
        KeepPrey();

        var online = Online;
        var hosting = Hosting;
        var local = LocalId;

        // A change of host changes whose beasts a page runs: a host stepping down
        // keeps the seized beasts it ran as borrowed, and a seized shadow of the
        // last host stays with it.
        var now = online ? (true, network.HostId, network.LocalId) : (false, 0, 0);
        // The tuple compares online, host and local id together, so any one changing counts.
        if (now != seen)
        {
            var was = seen.host;
            seen = now;
            foreach (var monster in Monster.All)
            {
                // Offline, every loan ends.
                if (!online) { monster.Borrower = 0; continue; }
                if (wasHosting && !hosting && !monster.Shadow && monster.Seized)
                    monster.Borrower = local;
                else if (monster.Shadow && monster.Borrower == 0 && monster.Seized && was != 0
                         && was != network.HostId)
                    monster.Borrower = was;
            }
            // Everything is sent again to whoever now hosts.
            sent.Clear();
            // A new host sends its full list on its next send.
            full = hosting;
            if (!hosting) Want();
        }
        wasHosting = hosting;

        // A new day clears what was sent, and a page that is not the host asks for the full list.
        if (fauna.Seed != seed)
        {
            seed = fauna.Seed;
            sent.Clear();
            if (!hosting) Want();
        }

        var tick = Time.realtimeSinceStartup;
        // A frame gap longer than LendQuiet means the host may already have taken this page's
        // loans back as silent. The first frame, with lastFrame still 0, never counts.
        var jumped = lastFrame > 0f && tick - lastFrame > LendQuiet;
        lastFrame = tick;

        if (!online)
        {
            gone.Clear();
            splats.Clear();
        }

        foreach (var monster in Monster.All)
        {
            // A borrower that has left the world has not said so: taken to have,
            // so its beasts come home rather than standing idle.
            if (monster.Borrower != 0 && monster.Borrower != local && (!online
                || !network.IsHere(monster.Borrower) || monster.Borrower == network.HostId
                || Time.unscaledTime - Heard(monster.Borrower) > LendQuiet))
                monster.Borrower = 0;

            // A host borrows nothing, and a page that stalled gives back what it
            // had borrowed: it may have been taken while it stood still.
            if (monster.Borrower == local && (hosting || jumped))
            {
                monster.Borrower = 0;
                if (jumped && !hosting) returned.Add(monster.Id);
            }

            // A lent beast is run by its borrower. Every other beast is run by the host.
            var runs = monster.Borrower == 0 ? hosting : monster.Borrower == local;
            if (runs && monster.Shadow) monster.TakeOver();
            else if (!runs && !monster.Shadow) monster.Shade();
        }

        CountSwings();

        if (!online || Time.unscaledTime < nextSend) return;
        Send(hosting);
    }

    float Heard(int page) => heard.TryGetValue(page, out var at) ? at : float.MinValue;

    /// <summary>
    /// Tells Prey which players are in the world: this page's own and, online,
    /// every remote hero.
    /// </summary>
    void KeepPrey()
    {
        if (fauna.Player != null) Prey.SetLocal(fauna.Player, fauna.Health, LocalId);

        var online = Online;
        if (online)
            foreach (var kv in network.Heroes)
                if (kv.Value != null) Prey.SetRemote(kv.Key, kv.Value.transform, network.LifeOf(kv.Key));
        Prey.Keep(p => online && network.TryGetHero(p.Id, out var hero) && hero != null);
    }

    /// <summary>
    /// Counts, for each player, the beasts this page runs that are swinging at it.
    /// </summary>
    static void CountSwings()
    {
        foreach (var p in Prey.All) p.Swinging = 0;
        foreach (var monster in Monster.All)
            if (!monster.Shadow && monster.Swinging && monster.Target != null) monster.Target.Swinging++;
    }

    void Want()
    {
        if (Online && seed != int.MinValue) SendNote(new Note { kind = NoteKind.Want, seed = seed });
    }

    /// <summary>
    /// A page's note goes to the host; the host sends its own straight to the
    /// page the note names.
    /// </summary>
    void SendNote(Note note)
    {
        if (Server)
        {
            using var writer = Wire.Begin(Wire.Msg.Note, 48);
            var none = 0;
            // The host's note carries the same leading page-id slot that relayed packets have,
            // here 0.
            writer.WriteValueSafe(ref none);
            note.Write(writer);
            network.SendTo(note.to, writer, false);
        }
        else
        {
            using var writer = Wire.Begin(Wire.Msg.Note, 48);
            note.Write(writer);
            network.Send(writer, false);
        }
    }

    /// <summary>
    /// Sends the beasts this page runs that changed: moved 2 cm, turned 2 degrees,
    /// or changed state, health or target. Every beast is sent again after Refresh
    /// in case a packet was lost, and a host sends all of them, shadows too, when
    /// a full list is due.
    /// </summary>
    void Send(bool hosting)
    {
        // This keeps a steady fifteen sends a second without a burst after a stall. At nextSend
        // 10.0 and now 10.02 the next send is at about 10.067. After a 2 s stall it is now, so one
        // send follows instead of thirty in a row.
        nextSend = Mathf.Max(nextSend + Interval, Time.unscaledTime);
        var everyone = full && hosting;
        var local = LocalId;
        var now = Time.unscaledTime;

        changed.Clear();
        var lending = false;
        foreach (var monster in Monster.All)
        {
            // A borrowed beast run here that is no longer seized has its state sent without the
            // change test. In the same pass it is given back.
            var seized = !hosting && monster.Borrower == local && !monster.Shadow && !monster.Seized;
            lending |= !hosting && monster.Borrower == local && !monster.Shadow;
            // Shadows are sent only in a host's full list.
            if (monster.Shadow && !everyone) continue;
            if (monster.Seed != seed) continue;

            var position = monster.transform.position;
            var rotation = monster.transform.rotation;
            var state = monster.StateIndex;
            // Health is rounded up, so damage under a whole point sends nothing. For example, 49.2
            // and 49.9 both give 50.
            var health = Mathf.CeilToInt(monster.Health);
            var target = monster.Target != null ? monster.Target.Id : -1;

            // A full list and a returned beast skip the change test. So does anything last sent
            // Refresh ago or longer.
            if (!everyone && !seized && sent.TryGetValue(monster, out var was)
                && now - was.at < Refresh)
            {
                var move = was.p - position;
                // 0.0004 is 0.02 squared, because sqrMagnitude is compared.
                if (move.sqrMagnitude < 0.0004f // 2cm
                    && Quaternion.Angle(was.q, rotation) < 2f
                    && was.state == state && was.health == health && was.target == target)
                    continue;
            }

            sent[monster] = new Sent { p = position, q = rotation, state = state, health = health, target = target, at = now };
            if (seized) returned.Add(monster.Id);
            changed.Add(monster);
        }

        var events = gone.Count > 0 || returned.Count > 0 || splats.Count > 0;
        // Events go before the beast packets of the same send.
        if (events) SendEvents();

        // A full list must go in one packet. Receivers destroy any unlent shadow it leaves out, so
        // splitting it would destroy the beasts named in the other packets.
        if (everyone) SendMobs(0, changed.Count, true, true);
        else
        {
            for (var first = 0; first < changed.Count; first += PerPacket)
                SendMobs(first, Mathf.Min(PerPacket, changed.Count - first), false, false);

            // Nothing changed: say so now and then, so the host, or a page still
            // running a lent beast, is not taken for gone.
            if (changed.Count == 0 && !events && (hosting || lending) && now - lastSend >= Quiet)
                SendMobs(0, 0, false, false);
        }
        if (changed.Count > 0 || events) lastSend = now;

        // Beasts given back are no longer lent.
        foreach (var id in returned)
            if (byId.TryGetValue(id, out var monster)) { monster.Borrower = 0; borrowed.Remove(monster); }

        gone.Clear();
        returned.Clear();
        splats.Clear();
        if (hosting) full = false;
    }

    void SendMobs(int first, int count, bool all, bool reliable)
    {
        // Each beast takes 38 bytes: id 4, type 1, position 12, angles 12, state 1, health 4,
        // target 4. The header is at most 17 bytes.
        using var writer = Wire.Begin(Wire.Msg.Mobs, 32 + count * 38);
        if (Server)
        {
            // Same leading page-id slot as a relayed packet, 0 for the host itself.
            var none = 0;
            writer.WriteValueSafe(ref none);
        }
        writer.WriteValueSafe(ref seed);
        var now = Time.unscaledTime;
        writer.WriteValueSafe(ref now);
        writer.WriteValueSafe(ref all);
        writer.WriteValueSafe(ref count);

        for (var i = first; i < first + count; i++)
        {
            var monster = changed[i];
            var id = monster.Id;
            writer.WriteValueSafe(ref id);
            var type = (byte)monster.Type;
            writer.WriteValueSafe(ref type);

            var position = monster.transform.position;
            writer.WriteValueSafe(ref position);
            // The rotation goes as Euler angles and is rebuilt with Quaternion.Euler on arrival.
            var euler = monster.transform.rotation.eulerAngles;
            writer.WriteValueSafe(ref euler);

            var state = (byte)monster.StateIndex;
            writer.WriteValueSafe(ref state);
            var health = monster.Health;
            writer.WriteValueSafe(ref health);
            var target = monster.Target != null ? monster.Target.Id : -1;
            writer.WriteValueSafe(ref target);
        }

        // Unreliable unless asked, so only full lists go reliably.
        Deliver(writer, !reliable);
    }

    void SendEvents()
    {
        using var writer = Wire.Begin(Wire.Msg.MobEvents,
            32 + gone.Count * 4 + returned.Count * 4 + splats.Count * 40);
        if (Server)
        {
            // Same leading page-id slot as a relayed packet, 0 for the host itself.
            var none = 0;
            writer.WriteValueSafe(ref none);
        }
        writer.WriteValueSafe(ref seed);
        var now = Time.unscaledTime;
        writer.WriteValueSafe(ref now);

        WriteIds(writer, gone);
        WriteIds(writer, returned);

        var count = splats.Count;
        writer.WriteValueSafe(ref count);
        foreach (var s in splats)
        {
            var id = s.id;
            writer.WriteValueSafe(ref id);
            var point = s.point;
            writer.WriteValueSafe(ref point);
            var normal = s.normal;
            writer.WriteValueSafe(ref normal);
            var thrown = s.thrown;
            writer.WriteValueSafe(ref thrown);
        }

        Deliver(writer, false);
    }

    static void WriteIds(FastBufferWriter writer, List<int> ids)
    {
        var count = ids.Count;
        writer.WriteValueSafe(ref count);
        foreach (var id in ids)
        {
            var i = id;
            writer.WriteValueSafe(ref i);
        }
    }

    static List<int> ReadIds(FastBufferReader reader)
    {
        var count = Wire.ReadInt(reader);
        // The capacity is clamped, so a huge count in a packet cannot allocate much up front.
        var ids = new List<int>(Mathf.Clamp(count, 0, 1024));
        for (var i = 0; i < count; i++) ids.Add(Wire.ReadInt(reader));
        return ids;
    }

    void Deliver(FastBufferWriter writer, bool fast)
    {
        if (Server) network.SendToAll(writer, fast, -1);
        else network.Send(writer, fast);
    }

    void Handle(Wire.Msg type, int from, FastBufferReader reader)
    {
        try
        {
            if ((type == Wire.Msg.Mobs || type == Wire.Msg.MobEvents) && Server)
            {
                // The host passes on what a page says to every other page, and
                // applies it itself.
                var length = reader.Length - reader.Position;
                // The rest is copied out because the reader is used up by reading. The bytes are
                // then both relayed and applied here.
                var rest = new byte[length];
                reader.ReadBytesSafe(ref rest, length);

                using (var relayed = Wire.Begin(type, length + 8))
                {
                    // The original sender's id goes first, so other pages know whose account it
                    // is.
                    relayed.WriteValueSafe(ref from);
                    relayed.WriteBytesSafe(rest);
                    // Beast packets go on unreliably and events reliably, as they were sent. The
                    // sender's own id is passed along with them.
                    network.SendToAll(relayed, type == Wire.Msg.Mobs, from);
                }

                using var copy = new FastBufferReader(rest, Allocator.Temp);
                if (type == Wire.Msg.Mobs) ApplyMobs(from, copy);
                else ApplyEvents(from, copy);
                return;
            }

            if (type == Wire.Msg.Mobs) { ApplyMobs(from, reader); return; }
            if (type == Wire.Msg.MobEvents) { ApplyEvents(from, reader); return; }
            if (type != Wire.Msg.Note) return;

            var note = Note.Read(reader, from);
            // A note naming a page is passed on to it. A note with no page named is meant for the
            // host and acted on here.
            if (Server && note.to != 0)
            {
                using var writer = Wire.Begin(Wire.Msg.Note, 48);
                writer.WriteValueSafe(ref from);
                note.Write(writer);
                network.SendTo(note.to, writer, false);
            }
            else Act(note);
        }
        catch (System.OverflowException)
        {
            // A packet too short for what it says is dropped.
            Debug.LogWarning($"[monsters] a short {type} from {from}");
        }
    }

    /// <summary>
    /// Keeps how far each page's clock runs behind this one's: a smaller offset
    /// is taken at once, a larger one drifts in slowly, so one late packet moves
    /// nothing.
    /// </summary>
    void Heard(int from, float senderTime)
    {
        var latest = Time.unscaledTime - senderTime;
        // A smaller offset means a faster packet, so it is nearer the true gap and is taken at
        // once. A larger one moves only 1% of the way: at 0.30 s, a packet giving 0.50 s makes it
        // 0.302 s.
        clocks[from] = clocks.TryGetValue(from, out var then) && latest >= then
            ? Mathf.Lerp(then, latest, 0.01f) : latest;

        // When a page was last heard from, by this page's clock.
        heard[from] = Time.unscaledTime;
    }

    void ApplyMobs(int from, FastBufferReader reader)
    {
        var day = Wire.ReadInt(reader);
        var at = Wire.ReadFloat(reader);
        var all = Wire.ReadBool(reader);
        var count = Wire.ReadInt(reader);

        // A different day is one this page has not reached yet, or one already
        // called off; neither has a place here.
        if (seed == int.MinValue || day != seed) return;
        Heard(from, at);

        var hosting = Hosting;
        var fromHost = from == network.HostId;

        // A host's full list names every beast it has: a shadow not among them
        // on this day is gone there.
        var reported = all && fromHost ? new HashSet<int>() : null;

        for (var i = 0; i < count; i++)
        {
            var id = Wire.ReadInt(reader);
            var kind = (Monster.Kind)Wire.ReadByte(reader);
            var position = Wire.ReadVector3(reader);
            var euler = Wire.ReadVector3(reader);
            var state = Wire.ReadByte(reader);
            var health = Wire.ReadFloat(reader);
            var target = Wire.ReadInt(reader);
            reported?.Add(id);

            // Horde ids made here stay past every id any page has used.
            if (id >= nextHordeId) nextHordeId = id + 1;

            if (!Find(id, day, out var monster))
            {
                // A host never builds from packets, and a dead beast is never built. An id already
                // held by a beast of another day is not built again.
                if (hosting || Monster.IsDead(state) || byId.ContainsKey(id)) continue;

                // One this page has not met yet is built where it is said to be.
                monster = fauna.Spawn(kind, position, id >= HordeIds, null, null, id);
                if (monster == null) continue;
            }

            if (Follows(monster, from, fromHost, state))
                monster.Receive(from, at, position, Quaternion.Euler(euler), state, health, target);
        }

        if (reported == null) return;

        // A copy is walked, so nothing done to Monster.All during the loop touches the walk.
        foreach (var monster in Monster.All.ToArray())
        {
            // Lent shadows are left alone, since their borrower reports them, not the host.
            if (monster.Shadow && monster.Borrower == 0 && !monster.Dead
                && monster.Seed == day && !reported.Contains(monster.Id))
                Destroy(monster.gameObject);
        }
    }

    void ApplyEvents(int from, FastBufferReader reader)
    {
        var day = Wire.ReadInt(reader);
        var at = Wire.ReadFloat(reader);
        var gone = ReadIds(reader);
        var returned = ReadIds(reader);
        var count = Wire.ReadInt(reader);
        if (seed == int.MinValue || day != seed) return;
        Heard(from, at);
        var fromHost = from == network.HostId;

        foreach (var id in gone)
            if (Find(id, day, out var monster) && monster.Shadow && Owns(monster, from, fromHost))
                Destroy(monster.gameObject);

        foreach (var id in returned)
            if (Find(id, day, out var mine) && mine.Borrower == from)
                mine.Borrower = 0;

        for (var i = 0; i < count; i++)
        {
            var id = Wire.ReadInt(reader);
            var point = Wire.ReadVector3(reader);
            var normal = Wire.ReadVector3(reader);
            var thrown = Wire.ReadVector3(reader);

            // Only on a shadow, and only from whoever runs it.
            if (Find(id, day, out var monster) && monster.Shadow && Owns(monster, from, fromHost))
                monster.ReceiveSplat(at, point, normal, thrown);
        }
    }

    bool Find(int id, int day, out Monster monster)
        => byId.TryGetValue(id, out monster) && monster != null && monster.Seed == day;

    /// <summary>Whether a page's account of a beast counts for it: its borrower's
    /// does, and the host's for a beast that is not lent.</summary>
    static bool Owns(Monster monster, int from, bool fromHost)
        => monster.Borrower == from || (fromHost && monster.Borrower == 0);

    /// <summary>
    /// Whether this page follows what a page's packet says of a beast: it does
    /// for a shadow whose runner sent it, and takes a seized beast that a page
    /// other than the host sends as lent to that page.
    /// </summary>
    bool Follows(Monster monster, int from, bool fromHost, int state)
    {
        if (!monster.Shadow) return false;
        if (Owns(monster, from, fromHost)) return true;
        // A page that is not the host sending a seized beast is taken to have borrowed it.
        if (!fromHost && !Hosting && Monster.IsSeized(state))
        {
            monster.Borrower = from;
            return true;
        }
        return false;
    }

    void Act(Note note)
    {
        if (note.seed != seed) return;
        Find(note.m, note.seed, out var monster);

        switch (note.kind)
        {
            case NoteKind.Hit:
                if (monster != null)
                {
                    if (monster.Shadow)
                    {
                        // The brain is in another page: the hit goes on, once, to
                        // its borrower, or to the host; a host dropping it here.
                        var brain = monster.Borrower != 0 ? monster.Borrower : (Hosting ? -1 : 0);
                        if (note.by == 0 && brain >= 0)
                            SendNote(new Note
                            {
                                kind = NoteKind.Hit, to = brain, m = note.m, seed = note.seed,
                                d = note.d, x = note.x, z = note.z, n = note.n, by = note.sender,
                            });
                        break;
                    }

                    // For a forwarded hit, the hurter is the page that first sent it, not the page
                    // that passed it on.
                    var who = note.by != 0 ? note.by : note.sender;
                    var gun = Gun.Valid(note.n - 1) ? note.n - 1 : -1;
                    // A server checks a hit on its own beast with WorldServer before applying it.
                    if (!Server || WorldServer.Instance == null
                        || WorldServer.Instance.MayHit(who, monster, note.d, gun))
                        monster.TakeHit(
                            note.d,
                            new Vector3(note.x, 0f, note.z),
                            Prey.Find(who),
                            gun);
                }
                break;

            case NoteKind.Seize:
                if (Hosting)
                {
                    if (monster != null && !monster.Shadow && !monster.Dead
                        && !monster.Seized && monster.Borrower == 0)
                    {
                        monster.Borrower = note.sender;
                        // Without this the new borrower, never heard from, would count as silent
                        // in the next Update and lose the loan at once.
                        heard[note.sender] = Time.unscaledTime;
                    }
                    else
                    {
                        SendNote(new Note { kind = NoteKind.Refuse, to = note.sender, m = note.m, seed = note.seed, n = note.n });
                        // Dropping what was last sent makes the next send carry this beast, so the
                        // refused page gets the host's state back.
                        if (monster != null && !monster.Shadow) sent.Remove(monster);
                    }
                }
                break;

            case NoteKind.Refuse:
                // The loan number must match, so a late refusal of an earlier loan leaves a newer
                // one standing.
                if (monster != null && monster.Borrower == LocalId && borrowed.TryGetValue(monster, out var loan)
                    && loan == note.n)
                {
                    monster.Borrower = 0;
                    borrowed.Remove(monster);
                    returned.Add(monster.Id);
                }
                break;

            case NoteKind.Want:
                if (Hosting) full = true;
                break;
        }
    }
}
