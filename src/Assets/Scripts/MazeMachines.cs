/*
 * Runs the maze's traps and moving walls from a shared clock and the layout seed. Build wraps each
 * layout machine in a Part subclass, indexes it by wall edge and by cell, and gives it a starting
 * State. Update then ticks each part that some listener or prey is near, tests the local player
 * against it and, where this side holds authority, lets it hurt monsters. Parts read their State
 * from the shared states array, and Set, Rest and the network handlers replace entries there and
 * call the part's Changed hook. Clients send trip, work and noise requests, and host broadcasts
 * and save files wait in pending until the matching seed is built.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The living machines of the maze: walls that slide, turn and crack, gears, saws, pendulums, plates and the traps they set
/// off. Everything timed is a function of <see cref="DayNightCycle.ServerTime"/> and the layout's seed, so every client and
/// the host arrive at the same state on their own.
///
/// Built with <see cref="MazeMeshes"/> from the machines <see cref="MazeLayout"/> placed. The host is the only thing that
/// decides a state changed. A client asks, and it is told what happened. What has to be kept is a plate somebody stepped
/// on or a wall somebody knocked open. The rest follows from time and the seed.
/// </summary>
public class MazeMachines : MonoBehaviour
{
    public const byte HazardBase = 100;

    /// <summary>What each of the things that can kill you says, on the death screen.</summary>
    public static (string, string) Death(Hazard hazard)
    {
        // Any hazard value not listed here, such as a byte outside 0 to 11, falls to the default
        // title with an empty second line.
        switch (hazard)
        {
            case Hazard.Gear: return ("ШЕСТЕРНИ", "Зубья провернулись ещё раз — уже без тебя.");
            case Hazard.Saw: return ("ПИЛА", "Пила в полу не останавливается ни для кого.");
            case Hazard.Blade: return ("МАЯТНИК", "Ты слышал, как он качается. Не угадал с мгновением.");
            case Hazard.Arrow: return ("СТРЕЛЫ", "Щелчок под ногой, свист из стены.");
            case Hazard.Boulder: return ("ВАЛУН", "Камень катился по коридору, и коридор был слишком узким.");
            case Hazard.Crush: return ("РАЗДАВЛЕН", "Стены сошлись. Лабиринт любит тесноту.");
            case Hazard.Steam: return ("ПАР", "Из решётки ударил пар.");
            case Hazard.Fire: return ("ОГОНЬ", "Из решётки ударило пламя.");
            case Hazard.Spores: return ("СПОРЫ", "Ты вдохнул то, что жило в грибах.");
            case Hazard.Fall: return ("ПАДЕНИЕ", "Лабиринт высокий. Земля твёрдая.");
            case Hazard.Trap: return ("КАПКАН", "Железные челюсти держали, пока не пришли они.");
            case Hazard.Grate: return ("РЕШЁТКА", "Решётка упала быстрее, чем ты пробежал.");
            default: return ("ЛАБИРИНТ НЕ ПРОЩАЕТ", "");
        }
    }

    /// <summary>
    /// Backed by a byte and numbered in declaration order, from Gear = 0 to Grate = 11. Harm sends
    /// the cast byte to the host, so both ends must keep the same order.
    /// </summary>
    public enum Hazard : byte
    {
        Gear = 0, Saw, Blade, Arrow, Boulder, Crush, Steam, Fire, Spores, Fall, Trap, Grate
    }

    /// <summary>
    /// The only per-machine data that is stored, saved and sent. Everything else a machine shows is
    /// recomputed from the clock, the seed and this.
    /// </summary>
    public struct State
    {
        /// <summary>
        /// 0 means armed or standing. Any other value means tripped, torn or knocked through, and
        /// TrippedState picks which value a trip writes.
        /// </summary>
        public byte state;
        /// <summary>
        /// Server time of the last change. A machine never touched holds double.NegativeInfinity,
        /// which makes every "now - since &gt; limit" test true and every "now - since &lt; limit"
        /// test false.
        /// </summary>
        public double since;
        /// <summary>
        /// Work left before a breakable machine gives way. It starts at Toughness, which is 0 for
        /// machines that cannot be broken.
        /// </summary>
        public float value;
    }

    [SerializeField] private AudioClip[] clips;
    [SerializeField] private Material smokeMaterial;
    [SerializeField] private Material flameMaterial;
    [SerializeField] private Material vineMaterial;
    [SerializeField] private Material stoneMaterial;

    /// <summary>
    /// Parent of every object the parts create. It hangs under the maze root that Build receives.
    /// </summary>
    private Transform root;
    private FirstPersonController player;
    private PlayerHealth health;
    private HubNetwork network;
    private NightDeath death;
    private InputAction interact;
    private bool landedHooked;
    /// <summary>
    /// Seed and states received from the host or restored from a save for a layout that is not yet
    /// the built one. ApplyPending clears it only once it has been applied.
    /// </summary>
    private (int, List<(int, State)>) pending;

    /// <summary>
    /// parts and states are parallel arrays. spec.id is used as the index into both, and a null
    /// entry in parts means Build has not reached that machine yet.
    /// </summary>
    private Part[] parts = new Part[0];
    private State[] states = new State[0];
    /// <summary>
    /// Maps an edge key from Layout.EdgeKey to the wall machine standing on that edge. A later part
    /// on the same edge replaces an earlier one.
    /// </summary>
    private readonly Dictionary<int, Part> byEdge = new Dictionary<int, Part>();
    /// <summary>
    /// Maps the cell key x + y * Size + level * Size * Size to the machine placed in that cell. On
    /// the ground the level term is zero, which is why Blocks leaves it out.
    /// </summary>
    private readonly Dictionary<int, Part> byCell = new Dictionary<int, Part>();
    private List<Light> braziers = new List<Light>();
    /// <summary>
    /// Time of the last player search. Starting at -9 lets the first Find search at once instead of
    /// waiting a second.
    /// </summary>
    private float lookedAt = -9f;

    public static MazeMachines Current { get; private set; }
    public MazeLayout Layout { get; private set; }
    public MazeGround Ground { get; private set; }
    /// <summary>
    /// Returns int.MinValue when no layout is built, so incoming seeds and pending data do not
    /// match until Build has run.
    /// </summary>
    public int Seed => Layout == null ? int.MinValue : Layout.Seed;
    /// <summary>The network-synchronised clock every machine on the maze reads.</summary>
    public static double Now => DayNightCycle.ServerTime;
    /// <summary>
    /// True only on a connected client that is not the host.
    /// </summary>
    private bool Online => network != null && network.Online && !network.IsServer;
    private bool IsServer => (network != null && network.IsServer) || NetConfig.IsServer;
    /// <summary>
    /// Offline play and the host both hold authority. Only a remote client defers to the host.
    /// </summary>
    private bool Authority => !Online;

    /// <summary>
    /// Build registers the same clips again when it runs.
    /// </summary>
    private void Awake() { MazeSound.Register(clips); }
    /// <summary>
    /// Clears the static pointer only if it still names this instance, so a newer MazeMachines that
    /// has already taken over is not unset.
    /// </summary>
    private void OnDestroy() { if (Current == this) Current = null; }

    /// <summary>Called once the geometry exists. Yields every few machines so the build is spread over frames.</summary>
    public IEnumerator Build(MazeLayout layout, MazeGround ground, Transform mazeRoot,
        List<Light> towerLights, Material stone, Material ivy)
    {
        // The controller hands these over for whichever materials were not set on this component.
        if (stoneMaterial == null) stoneMaterial = stone;
        if (vineMaterial == null) vineMaterial = ivy;

        // Current lets the static BlocksNow and Gone reach this instance. They answer only while
        // its Layout is the layout being asked about.
        Current = this; MazeSound.Register(clips);
        Layout = layout; Ground = ground;
        root = new GameObject("Machines").transform; root.SetParent(mazeRoot, false);
        braziers = new List<Light>(towerLights);
        // Cleared for a rebuild. The parts and states arrays are replaced wholesale below.
        byEdge.Clear(); byCell.Clear();

        parts = new Part[layout.Machines.Count];
        states = new State[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            var spec = layout.Machines[i];
            var p = Part.Make(spec);
            p.owner = this; p.spec = spec; p.Place();
            // A fresh machine is armed, has never changed (since is -infinity) and holds its full
            // Toughness, for example 140 for vines and 400 for a cracked wall.
            states[i] = new State { since = double.NegativeInfinity, value = p.Toughness };
            p.Build(root);
            parts[i] = p;
            // Only parts that stand on a corridor edge yield keys, so Blocks can find them by
            // edge.
            foreach (var e in p.Edges()) byEdge[e] = p;
            // The same cell key layout as byCell, with the level included so storeys do not
            // collide.
            byCell[spec.x + spec.y * layout.Size + spec.level * layout.Size * layout.Size] = p;
            // Yields after the 8th, 16th and every further 8th part, so 20 machines take three
            // frames. Until then the later entries of parts stay null, and Update, Strike,
            // OnServer and the Save and WantMachines loops all skip them.
            if (i % 8 == 7) yield return null;
        }

        // Pending data is applied only now, when every part exists. A client then asks the host
        // for whatever differs from the defaults for this seed.
        ApplyPending();
        if (Online) SendWant();
    }

    /// <summary>
    /// Each frame refreshes the references, then decides for each built part whether it sleeps,
    /// ticks, meets the local player and meets monsters. The braziers are driven last.
    /// </summary>
    private void Update()
    {
        if (Layout == null) return;
        Find();
        var now = Now; float dt = Time.deltaTime;

        // Who it is near, for loops and sound distance. A machine far from every listener and every prey sleeps.
        var ear = MazeAcoustics.Listener;
        var me = LocalBody();

        for (int i = 0; i < parts.Length; i++)
        {
            var p = parts[i];
            if (p == null) continue;
            // Flat distance to the nearest listener or prey. Beyond reach + 90 the part only gets
            // Asleep, so a sliding wall with reach 14 sleeps once everyone is past 104 m.
            float near = Nearest(p.center, ear);
            if (near > p.reach + 90f) { p.Asleep(); continue; }

            p.Tick(now, dt);
            // A cheap square test of ±(reach + 3) around the centre, and each part's Local does
            // the exact check. A dead or absent player has alive false and is skipped. Because me
            // is passed by ref, a push from one part is seen by the parts after it.
            if (me.alive && Mathf.Abs(me.feet.x - p.center.x) < p.reach + 3f && Mathf.Abs(me.feet.z - p.center.z) < p.reach + 3f)
                p.Local(now, ref me);
            // Monster damage and monster trips are decided only where this side has authority, and
            // only within reach + 40 of someone.
            if (Authority && near < p.reach + 40f) p.Monsters(now);
        }

        Lights();
    }

    /// <summary>
    /// Returns float.MaxValue when there is no listener and no prey, which puts every part to
    /// sleep.
    /// </summary>
    private float Nearest(Vector3 p, Transform ear)
    {
        float near = ear != null ? Flat(ear.position - p) : float.MaxValue;
        foreach (var pr in Prey.All)
        {
            if (pr == null) continue;
            near = Mathf.Min(near, Flat(pr.Position - p));
        }
        return near;
    }

    private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    // ------------------------------------------------------------------------------- what it is talking about

    private void Find()
    {
        // Searches for the player at most once a second of unscaled time, and only while none is
        // known.
        if (player == null && Time.unscaledTime - lookedAt > 1f)
        {
            lookedAt = Time.unscaledTime;
            player = FindAnyObjectByType<FirstPersonController>();
            if (player != null)
            {
                health = player.GetComponent<PlayerHealth>() ?? FindAnyObjectByType<PlayerHealth>();
                // A newly found controller needs its own Landed subscription, which the next line
                // adds.
                landedHooked = false;
            }
        }
        if (player != null && !landedHooked) { player.Landed += OnLanded; landedHooked = true; }
        // These two searches run only in the frame in which the player search has just set
        // lookedAt to the current time. That gives them the same once-a-second pace.
        if (network == null && Time.unscaledTime - lookedAt < 0.01f) network = FindAnyObjectByType<HubNetwork>();
        if (death == null && Time.unscaledTime - lookedAt < 0.01f) death = FindAnyObjectByType<NightDeath>();
        // The Input System action is looked up by name without throwing, and the lookup is retried
        // each frame until the action exists.
        if (interact == null && InputSystem.actions != null)
            interact = InputSystem.actions.FindAction("Player/Interact", throwIfNotFound: false);
    }

    /// <summary>
    /// A per-frame snapshot of the local player that is handed to each part by ref. Parts that push
    /// the player rewrite feet, so later parts in the same frame test the moved position.
    /// </summary>
    public struct Body
    {
        public bool alive;
        public Vector3 feet;
        public float radius;
        public float height;
        public bool grounded;
        public FirstPersonController controller;
        /// <summary>
        /// Mid-height of the capsule, which is 0.9 m above the feet with the default height of 1.8.
        /// </summary>
        public Vector3 Center => feet + Vector3.up * (height * 0.5f);
    }

    private Body LocalBody()
    {
        // Default capsule used by every hit test: 0.35 m radius and 1.8 m tall.
        var me = new Body { radius = 0.35f, height = 1.8f };
        // Returns a body with alive false, so Update skips every Local call.
        if (player == null || !player.isActiveAndEnabled) return me;
        // A player riding in seat 2, dead, at zero health, or running where IsServer holds also
        // gets a body with alive false.
        if ((player.Riding && player.Seat == 2) || (death != null && death.Dead)
            || (health != null && !health.Alive) || IsServer) return me;
        me.alive = true; me.feet = player.transform.position; me.grounded = player.IsGrounded; me.controller = player;
        return me;
    }

    /// <summary>
    /// True only in the frame the Interact action was pressed, and false while the action has not
    /// been found.
    /// </summary>
    public bool InteractPressed => interact != null && interact.WasPressedThisFrame();

    // --------------------------------------------------------------------------------------------- the braziers

    // Lit through the night and faded in at dusk and out at dawn, with a flicker.
    private void Lights()
    {
        // Does nothing without a day cycle or without brazier lights.
        var cycle = DayNightCycle.Instance;
        if (cycle == null || braziers.Count == 0) return;
        float hour = cycle.Hour;
        // Night factor: 1 from 18:30 through 05:30. It rises over 17:30 to 18:30 and falls over
        // 05:30 to 06:30, and is 0 otherwise. At 18:00 and at 06:00 it is 0.5.
        float night = hour > 18.5f || hour < 5.5f ? 1f : hour > 17.5f ? hour - 17.5f : hour < 6.5f ? 6.5f - hour : 0f;
        for (int i = 0; i < braziers.Count; i++)
        {
            if (braziers[i] == null) continue;
            // Intensity is 3.2 plus up to about 1.2 of Perlin flicker, scaled by the night factor.
            // The i * 7.3 offset gives each brazier its own flicker.
            braziers[i].intensity = Mathf.Clamp01(night) * (3.2f + Mathf.PerlinNoise(Time.time * 3f, i * 7.3f) * 1.2f);
        }
    }

    // --------------------------------------------------------------------------------------------------- the player

    /// <summary>Hurts the local player. A client asks the host to apply it; otherwise it is applied here.</summary>
    public void Harm(Hazard hazard, float amount, Vector3 knock)
    {
        // Does nothing without a known player and health, once the player is dead, or for a zero
        // or negative amount.
        if (player == null || health == null || !health.Alive || amount <= 0f) return;
        // Knockback is applied locally on every side, and only when the push is longer than 0.1 m
        // (a squared length of 0.01).
        if (knock.sqrMagnitude > 0.01f) player.Lunge(knock);
        // A remote client sends the hazard byte and the amount for the host to apply. Offline and
        // on the host, the local PlayerHealth takes the damage.
        if (network != null && network.Online && !network.IsServer) network.SendHarm((byte)hazard, amount);
        else health.Harm(amount, hazard);
    }

    private void OnLanded(float speed)
    {
        // A landing harder than the legs can take hurts, more the faster it was.
        if (player == null || player.Riding || speed < 12.5f) return;
        // Damage grows with the square of the speed past 12.5. At 20 it is 7.5 × 7.5 × 0.6 + 4 =
        // 37.75, and the fixed 4 means a landing just past the threshold still hurts.
        float amount = (speed - 12.5f) * (speed - 12.5f) * 0.6f + 4f;
        // Above 20 the heavier bone sound plays instead of the plain impact.
        MazeSound.Here(speed > 20f ? "Bone_Break" : "Fall_Impact_Heavy", 0.9f);
        Harm(Hazard.Fall, amount, Vector3.zero);
    }

    // ------------------------------------------------------------------------------------ what blocks the corridor

    /// <summary>Whether the way from this cell through this side is shut <b>right now</b>.
    ///
    /// On the ground that is a wall machine on the edge or a machine in either cell that shuts this side; on a storey above
    /// it is a floor that has already fallen in either cell.</summary>
    public bool Blocks(Vector2Int cell, int side, int level)
    {
        // Cells outside the maze, on either side of the edge, never block here.
        if (Layout == null || !Layout.Inside(cell.x, cell.y)) return false;
        var other = cell + MazeSpace.Step(side);
        if (!Layout.Inside(other.x, other.y)) return false;
        var now = Now;

        // On the ground, the first check is a wall machine sitting on the shared edge.
        if (level == 0)
        {
            if (byEdge.TryGetValue(Layout.EdgeKey(cell.x, cell.y, side), out var part) && part.Shuts(now)) return true;
        }
        // Ground-level cell keys leave out the level term, which is zero there.
        if (level == 0)
        {
            // A machine in either cell can shut the side between them, so both ends are asked.
            if (byCell.TryGetValue(cell.x + cell.y * Layout.Size, out var mine) && mine.ShutsSide(side, now)) return true;
            // (side + 2) % 4 names the same edge as seen from the neighbour, so side 1 becomes
            // side 3.
            if (byCell.TryGetValue(other.x + other.y * Layout.Size, out var theirs) && theirs.ShutsSide((side + 2) % 4, now)) return true;
        }
        else if (DeckGone(level, other.x, other.y) || DeckGone(level, cell.x, cell.y)) return true;
        return false;
    }

    /// <summary>
    /// Returns false when no instance exists or when the built layout is a different one.
    /// </summary>
    public static bool BlocksNow(MazeLayout layout, Vector2Int cell, int side, int level)
        => Current != null && Current.Layout == layout && Current.Blocks(cell, side, level);

    /// <summary>Whether the false floor in this cell on this storey has already given way.</summary>
    public bool DeckGone(int level, int x, int y)
    {
        // The ground has no false floor here. Only storeys above it count.
        if (Layout == null || level <= 0) return false;
        if (!byCell.TryGetValue(x + y * Layout.Size + level * Layout.Size * Layout.Size, out var p)) return false;
        // A floor counts as gone only after Collapse.Warning has passed. A floor tripped at t =
        // 100 still stands at 100.5 and is gone at 100.8.
        return p is Collapse && states[p.spec.id].state >= 1 && Now - states[p.spec.id].since > Collapse.Warning;
    }

    public static bool Gone(MazeLayout layout, int level, int x, int y)
        => Current != null && Current.Layout == layout && Current.DeckGone(level, x, y);

    // ----------------------------------------------------------------------------------------------- the hammer

    /// <summary>The tool has already done what it does elsewhere; this is the part where it answers the maze.</summary>
    public void Strike(Vector3 eye, Vector3 forward, float reach, Tool.Kind tool, float damage)
    {
        // Each part within reach + 8 flat metres of the eye decides for itself whether it was hit.
        // A positive return is fed to Work, and in this class only vines and cracked walls return
        // positive work.
        foreach (var p in parts)
        {
            if (p == null || Flat(p.center - eye) > reach + 8f) continue;
            float hit = p.Struck(eye, forward, reach, tool, damage);
            if (hit > 0f) Work(p.spec.id, hit);
        }
    }

    // -------------------------------------------------------------------------------------- net-sync for the daylight

    // A machine is a function of the clock and the seed, so most of the time there is nothing to send. What has to be sent
    // is the exception: a wall somebody knocked open, a plate somebody stepped on, a floor that has already fallen. Those are
    // kept as the state they were left in and told to anyone who asks.

    /// <summary>The state of one machine; the default for an id that does not exist.</summary>
    public State StateOf(int id) => id < 0 || id >= states.Length ? default : states[id];

    /// <summary>A player set off a machine. A client asks the host; otherwise it is set here.</summary>
    public void Trip(int id)
    {
        // Ignored for an unknown id or for a machine that is not Ready, such as a portcullis still
        // in the middle of its cycle.
        if (id < 0 || id >= parts.Length || !parts[id].Ready(Now)) return;
        if (Online)
        {
            // A client asks at most once per half second per machine and changes nothing locally.
            // The new state arrives in the host's MachineIs broadcast.
            if (Time.time < parts[id].askedAt + 0.5f) return;
            parts[id].askedAt = Time.time;
            SendTrip(id);
            return;
        }
        // Offline or on the host the trip lands at once and keeps the remaining value.
        Set(id, parts[id].TrippedState, Now, states[id].value);
    }

    /// <summary>An amount of hammering, shown here straight away; the host decides whether the machine gives way.</summary>
    public void Work(int id, float amount)
    {
        // Work counts only while the machine still stands (state 0).
        if (id < 0 || id >= parts.Length || states[id].state != 0) return;
        // Felt here straight away, and the host says so too.
        parts[id].Hit(amount);
        // A client sends the amount and waits for the host's verdict, having already shown the
        // blow through Hit.
        if (Online) { SendWork(id, amount); return; }
        Worked(id, amount);
    }

    /// <summary>
    /// Subtracts from the remaining toughness. A cracked wall at 400 hit by a sledgehammer with
    /// damage 50 (bite 2) loses 100 per blow. It falls on the fourth blow with state 1, since set
    /// to now and value 0. Partial work keeps state 0 and the old since.
    /// </summary>
    private void Worked(int id, float amount)
    {
        var s = states[id];
        if (s.state != 0) return;
        float left = s.value - amount;
        if (left <= 0f) Set(id, 1, Now, 0f);
        else Set(id, 0, s.since, left);
    }

    /// <summary>
    /// The single path for authoritative changes: store the new state, tell the part through
    /// Changed, then broadcast on a server.
    /// </summary>
    private void Set(int id, byte state, double since, float value)
    {
        var was = states[id];
        states[id] = new State { state = state, since = since, value = value };
        parts[id].Changed(was, states[id]);
        // True on the host as well, so the host's own changes reach every client.
        if (IsServer) Broadcast(id);
    }

    /// <summary>Puts one part back as it was before it was tripped, for machines that rearm.</summary>
    public void Rest(int id, float value)
    {
        // Not broadcast. The parts that call this from Tick do so once now - since passes a fixed
        // limit, so every side holding the same since reaches that point on its own.
        var was = states[id];
        states[id] = new State { state = 0, since = double.NegativeInfinity, value = value };
        parts[id].Changed(was, states[id]);
    }

    /// <summary>A monster set off a machine; only acted on where this side has the authority.</summary>
    public void TripByMonster(int id) { if (Authority && parts[id].Ready(Now)) Set(id, parts[id].TrippedState, Now, states[id].value); }

    /// <summary>
    /// With authority, monsters hear the noise directly. A client forwards it, and the host then
    /// limits both the radius and the position.
    /// </summary>
    public void Noise(Vector3 at, float radius)
    {
        if (Authority) Monster.Hear(at, radius);
        else SendNoise(at, radius);
    }

    // ------------------------------------------------------------------------------------ the payloads

    private void ApplyPending()
    {
        // Waits while nothing is pending, while the pending seed is not the built layout's, or
        // while Build is still creating parts (the last entry is null). Build calls this again at
        // its end.
        if (pending.Item2 == null || pending.Item1 != Seed || parts.Length > 0 && parts[^1] == null) return; // still going up: Build applies it at its end
        foreach (var (id, st) in pending.Item2)
        {
            if (id < 0 || id >= states.Length) continue;
            // Out-of-range ids are skipped. Each accepted state goes through Changed so the part
            // plays its transition.
            var was = states[id]; states[id] = st; parts[id].Changed(was, st);
        }
        // Cleared only after a successful apply, so a mismatched seed keeps the data waiting.
        pending = default;
    }

    /// <summary>
    /// Asks the host for every machine state that differs from the default. The request is tagged
    /// with the seed so that a host on another layout ignores it.
    /// </summary>
    private void SendWant()
    {
        using var w = Wire.Begin(Wire.Msg.WantMachines, 8);
        int seed = Seed; w.WriteValueSafe(in seed);
        network.Send(w, false);
    }

    /// <summary>
    /// Payload: the seed, then the machine id as a ushort.
    /// </summary>
    private void SendTrip(int id)
    {
        using var w = Wire.Begin(Wire.Msg.Trip, 12);
        int seed = Seed; w.WriteValueSafe(in seed);
        ushort part = (ushort)id; w.WriteValueSafe(in part);
        network.Send(w, false);
    }

    /// <summary>
    /// Payload: the seed, the ushort id and the float amount. The host checks the range and the
    /// distance again.
    /// </summary>
    private void SendWork(int id, float amount)
    {
        using var w = Wire.Begin(Wire.Msg.Work, 16);
        int seed = Seed; w.WriteValueSafe(in seed);
        ushort part = (ushort)id; w.WriteValueSafe(in part);
        w.WriteValueSafe(in amount);
        network.Send(w, false);
    }

    /// <summary>
    /// No seed is sent, because noise belongs to a place rather than to a machine.
    /// </summary>
    private void SendNoise(Vector3 at, float radius)
    {
        if (network == null || !network.Online) return;
        using var w = Wire.Begin(Wire.Msg.Noise, 24);
        w.WriteValueSafe(in at); w.WriteValueSafe(in radius);
        network.Send(w, false);
    }

    /// <summary>
    /// Wire layout of one state: ushort id, byte state, double since and float value, 15 bytes in
    /// all. OnServer reads the fields in the same order.
    /// </summary>
    private static void WriteState(FastBufferWriter w, int id, State s)
    {
        ushort part = (ushort)id;
        w.WriteValueSafe(in part);
        w.WriteValueSafe(in s.state);
        w.WriteValueSafe(in s.since);
        w.WriteValueSafe(in s.value);
    }

    /// <summary>
    /// Sends one machine's state, preceded by the seed, to every client as MachineIs.
    /// </summary>
    private void Broadcast(int id)
    {
        if (network == null) return;
        using var w = Wire.Begin(Wire.Msg.MachineIs, 32);
        int seed = Seed; w.WriteValueSafe(in seed);
        WriteState(w, id, states[id]);
        network.SendToAll(w, false);
    }

    /// <summary>
    /// Host-side handler for client requests. number is the sender, and pose is its last known
    /// position. A null pose makes trip, work and noise requests be dropped.
    /// </summary>
    public void OnClient(int number, Vector3? pose, Wire.Msg type, FastBufferReader reader)
    {
        switch (type)
        {
            case Wire.Msg.WantMachines:
            {
                reader.ReadValueSafe(out int theirs);
                if (theirs != Seed) break; // Belongs to a layout that does not exist here.
                var loose = new List<int>();
                // Collects every built machine that is tripped or partly worked. The loop stops at
                // the first part Build has not yet created.
                for (int i = 0; i < states.Length && parts[i] != null; i++) if (states[i].state != 0 || states[i].value != parts[i].Toughness) loose.Add(i);
                // Reserves 16 bytes per state, a little more than the 15 each one takes.
                using var w = Wire.Begin(Wire.Msg.Machines, 16 + loose.Count * 16);
                int seed = Seed; w.WriteValueSafe(in seed);
                ushort count = (ushort)loose.Count; w.WriteValueSafe(in count);
                foreach (int i in loose) WriteState(w, i, states[i]);
                network.SendTo(number, w);
                break;
            }
            case Wire.Msg.Trip:
            {
                reader.ReadValueSafe(out int seed); reader.ReadValueSafe(out ushort id);
                // Rejected for another layout, an unknown id, an unknown sender position, a sender
                // farther than reach + 10 flat metres from the machine, or a machine that is not
                // Ready. A ushort id cannot be negative, so only the upper bound is tested.
                if (seed != Seed || id >= parts.Length || pose == null || Flat(pose.Value - parts[id].center) > parts[id].reach + 10f || !parts[id].Ready(Now)) break;
                Set(id, parts[id].TrippedState, Now, states[id].value);
                break;
            }
            case Wire.Msg.Work:
            {
                reader.ReadValueSafe(out int seed); reader.ReadValueSafe(out ushort id); reader.ReadValueSafe(out float amount);
                // Amounts must lie in (0, 400] and the sender must be within reach + 8. Accepted
                // work goes through Worked and reaches clients by the broadcast in Set.
                if (seed != Seed || id >= parts.Length || pose == null || amount <= 0f || amount > 400f
                    || Flat(pose.Value - parts[id].center) > parts[id].reach + 8f) break;
                Worked(id, amount);
                break;
            }
            case Wire.Msg.Noise:
            {
                reader.ReadValueSafe(out Vector3 at); reader.ReadValueSafe(out float radius);
                // The noise must be finite, within 30 m of the sender and have a positive radius.
                // The radius is capped at 70 on the next line.
                if (pose == null || !Wire.Finite(at) || (at - pose.Value).sqrMagnitude > 30f * 30f || radius <= 0f) break;
                Monster.Hear(at, Mathf.Min(radius, 70f)); // Only near the sender, and never louder than this.
                break;
            }
            // Harm requests are not acted on in this method.
            case Wire.Msg.Harm: break;
        }
    }

    /// <summary>What the host said about the machines. Kept for later if it belongs to a layout that is not built yet.</summary>
    public void OnServer(Wire.Msg type, FastBufferReader reader)
    {
        // The whole message is read before the seed is checked.
        reader.ReadValueSafe(out int seed);
        int count = 1;
        // MachineIs carries one state with no count. Machines carries a ushort count first.
        if (type == Wire.Msg.Machines) { reader.ReadValueSafe(out ushort n); count = n; }
        var got = new List<(int, State)>();
        for (int i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out ushort id); reader.ReadValueSafe(out byte st);
            reader.ReadValueSafe(out double since); reader.ReadValueSafe(out float value);
            got.Add((id, new State { state = st, since = since, value = value }));
        }
        // States for another layout replace whatever was pending and wait for that layout to be
        // built.
        if (seed != Seed) { pending = (seed, got); return; }
        foreach (var (id, st) in got)
        {
            if (id >= states.Length || parts[id] == null) continue; // not up yet: the list Build asks for at its end has it
            var was = states[id]; states[id] = st; parts[id].Changed(was, st);
        }
    }

    // ------------------------------------------------------------------------------------------- save and load

    [System.Serializable]
    public class Saved
    {
        /// <summary>
        /// The lists are parallel: entry i of ids, states, since and values describes one machine,
        /// so all four must stay the same length.
        /// </summary>
        public int seed;
        public List<int> ids = new List<int>();
        public List<int> states = new List<int>();
        public List<double> since = new List<double>();
        public List<float> values = new List<float>();
    }

    /// <summary>
    /// Stores only machines that differ from their built default, the same rule the WantMachines
    /// reply uses.
    /// </summary>
    public Saved Save()
    {
        var s = new Saved { seed = Seed };
        for (int i = 0; i < states.Length && parts[i] != null; i++) // the machines not up yet are left out
            if (states[i].state != 0 || states[i].value != parts[i].Toughness)
            {
                s.ids.Add(i); s.states.Add(states[i].state); s.since.Add(states[i].since); s.values.Add(states[i].value);
            }
        return s;
    }

    public void Restore(Saved saved)
    {
        // A null save does nothing.
        if (saved == null) return;
        var got = new List<(int, State)>();
        for (int i = 0; i < saved.ids.Count; i++)
            got.Add((saved.ids[i], new State { state = (byte)saved.states[i], since = saved.since[i], value = saved.values[i] }));
        // The file can belong to another layout; then it waits until that layout is built.
        pending = (saved.seed, got);
        // Applies at once if the save matches the built layout and Build has finished. Otherwise
        // Build applies it later.
        ApplyPending();
    }

    // ------------------------------------------------------------------------------------------------- the parts

    private abstract class Part
    {
        /// <summary>
        /// Back-reference through which the part reaches the layout, the ground, the shared states
        /// and the materials.
        /// </summary>
        public MazeMachines owner;
        public MazeLayout.Machine spec;
        /// <summary>
        /// World anchor used for the sleep distance, the player box test, Strike filtering and the
        /// host's distance checks. Subclasses move it in Place.
        /// </summary>
        public Vector3 center;
        /// <summary>
        /// Radius in metres around center to which the distance tests in MazeMachines add their
        /// margins.
        /// </summary>
        public float reach = 6f;
        /// <summary>
        /// Last time a client asked the host to trip this part, used by the half-second throttle in
        /// Trip.
        /// </summary>
        public float askedAt = -9f;
        protected Transform body;
        /// <summary>
        /// One cooldown for HurtPlayer on this part, shared by whatever hazard it deals.
        /// </summary>
        protected float hurtAt = -9f;
        /// <summary>
        /// Per-monster cooldown for HurtMonster.
        /// </summary>
        private readonly Dictionary<Monster, float> struckAt = new Dictionary<Monster, float>();

        protected MazeLayout L => owner.Layout;
        protected MazeGround G => owner.Ground;
        /// <summary>
        /// A view of the shared states array by spec.id. It returns a copy of the struct, so
        /// writing to it changes nothing.
        /// </summary>
        protected State S => owner.states[spec.id];
        protected static bool Quiet => MazeSound.Silent;

        /// <summary>
        /// Starting work a breakable part absorbs, and 0 for parts that cannot be broken.
        /// </summary>
        public virtual float Toughness => 0f;
        public virtual byte TrippedState => 1;

        /// <summary>
        /// Any kind not listed, Mud included, becomes a Mud patch.
        /// </summary>
        public static Part Make(MazeLayout.Machine spec)
        {
            switch (spec.kind)
            {
                case MazeLayout.MachineKind.Vines: return new Vines();
                case MazeLayout.MachineKind.Cracked: return new Cracked();
                case MazeLayout.MachineKind.Slider: return new Slider();
                case MazeLayout.MachineKind.Portcullis: return new Portcullis();
                case MazeLayout.MachineKind.Lever: return new Lever();
                case MazeLayout.MachineKind.Drum: return new Drum();
                case MazeLayout.MachineKind.Gear: return new Gear();
                case MazeLayout.MachineKind.Saw: return new Saw();
                case MazeLayout.MachineKind.Pendulum: return new Pendulum();
                case MazeLayout.MachineKind.Arrows: return new Arrows();
                case MazeLayout.MachineKind.Collapse: return new Collapse();
                case MazeLayout.MachineKind.Boulder: return new Boulder();
                case MazeLayout.MachineKind.Squeeze: return new Squeeze();
                case MazeLayout.MachineKind.Crusher: return new Crusher();
                case MazeLayout.MachineKind.Vent: return new Vent();
                case MazeLayout.MachineKind.Chimes: return new Chimes();
                case MazeLayout.MachineKind.BearTrap: return new BearTrap();
                case MazeLayout.MachineKind.Spores: return new Spores();
                default: return new Mud();
            }
        }

        /// <summary>
        /// Default anchor: the cell centre, raised to storey height above the ground, otherwise
        /// placed on the terrain, or at 0 when there is no terrain.
        /// </summary>
        public virtual void Place()
        {
            var (x, z) = L.CellCenter(spec.x, spec.y);
            float y = spec.level > 0 ? MazeLayout.LevelHeight(spec.level) : G != null ? G.Height(x, z) : 0f;
            center = new Vector3(x, y, z);
        }

        /// <summary>
        /// Only parts standing on a wall edge override this, so that Blocks can find them.
        /// </summary>
        public virtual IEnumerable<int> Edges() { yield break; }
        public virtual void Build(Transform root) { }
        /// <summary>
        /// Called every awake frame with server time and the frame's deltaTime.
        /// </summary>
        public virtual void Tick(double now, float dt) { }
        public virtual void Asleep() { }
        /// <summary>
        /// Called only when the local player is alive and inside the square box that Update tests.
        /// </summary>
        public virtual void Local(double now, ref Body player) { }
        /// <summary>
        /// Called only where this side has authority.
        /// </summary>
        public virtual void Monsters(double now) { }
        public virtual bool Shuts(double now) => false;
        public virtual bool ShutsSide(int side, double now) => false;
        /// <summary>
        /// Whether a trip would be accepted now. It is checked on the asking side and again by the
        /// host.
        /// </summary>
        public virtual bool Ready(double now) => true;
        /// <summary>
        /// Called after states already holds the new value, with the old and new states. It runs on
        /// every side that applies the change.
        /// </summary>
        public virtual void Changed(State was, State now) { }
        /// <summary>
        /// Returns the work a tool blow adds, or 0 when the blow misses or the part cannot be
        /// worked.
        /// </summary>
        public virtual float Struck(Vector3 eye, Vector3 forward, float reach, Tool.Kind tool, float damage) => 0f;
        public virtual void Hit(float amount) { }

        /// <summary>
        /// Axis and Across are the cell's two horizontal directions. For side 0 Axis is world X and
        /// Across is world Z, and for any other side they swap.
        /// </summary>
        protected Vector3 Axis => spec.side != 0 ? Vector3.forward : Vector3.right;
        protected Vector3 Across => spec.side != 0 ? Vector3.right : Vector3.forward;

        /// <summary>
        /// Creates and remembers the part's root, which Piece and Puff parent to.
        /// </summary>
        protected Transform Root(Transform parent, string name)
        {
            body = new GameObject(name).transform;
            body.SetParent(parent, false);
            body.position = center;
            return body;
        }

        protected GameObject Piece(string name, Mesh mesh, Material material, Vector3 position, Quaternion rotation, Transform parent = null)
            => MazeMeshes.Spawn(name, mesh, material, parent != null ? parent : body, position, rotation, 1f);

        /// <summary>
        /// Drops hits that come within every seconds of the last hit from this part. An every of 0
        /// lets each call through.
        /// </summary>
        protected void HurtPlayer(Hazard hazard, float amount, Vector3 knock, float every = 0.7f)
        {
            if (Time.time - hurtAt < every) return;
            hurtAt = Time.time;
            owner.Harm(hazard, amount, knock);
            // Arrows get their own flesh sound, and every other hazard shares the gear one.
            MazeSound.Here(hazard == Hazard.Arrow ? "Arrow_Hit_Flesh" : "Gear_Hit_Flesh", 0.8f, 1f);
        }

        /// <summary>
        /// Each monster keeps its own cooldown, so two monsters in the same blade are both hit.
        /// </summary>
        protected void HurtMonster(Monster monster, float amount, Vector3 direction, float every = 0.8f)
        {
            if (struckAt.TryGetValue(monster, out var at) && Time.time - at < every) return;
            struckAt[monster] = Time.time;
            monster.TakeHit(amount, direction, null, -1);
        }

        /// <summary>
        /// Skips missing, dead and shadow monsters. The range is a full 3D distance.
        /// </summary>
        protected static IEnumerable<Monster> Near(Vector3 p, float range)
        {
            foreach (var m in Monster.All)
            {
                if (m == null || m.Dead || m.Shadow) continue;
                if ((m.transform.position - p).sqrMagnitude < range * range) yield return m;
            }
        }

        /// <summary>
        /// Rotates the point into the box's frame and compares each axis with the half-extents.
        /// </summary>
        protected static bool InBox(Vector3 p, Vector3 boxCenter, Vector3 half, Quaternion rotation)
        {
            var local = Quaternion.Inverse(rotation) * (p - boxCenter);
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
        }

        /// <summary>Pushes the player out of a box; true when the push could not move them far enough, i.e. they are pinned.</summary>
        protected static bool PushOut(ref Body player, Vector3 boxCenter, Vector3 half, Quaternion rotation)
        {
            // Works in the box's frame, using the player's capsule centre.
            var local = Quaternion.Inverse(rotation) * (player.Center - boxCenter);
            float r = player.radius;
            // No push when the capsule is wholly above or below the box, with a 5 cm allowance.
            if (Mathf.Abs(local.y) > half.y + player.height * 0.5f - 0.05f) return false;
            float overX = half.x + r - Mathf.Abs(local.x);
            float overZ = half.z + r - Mathf.Abs(local.z);
            if (overX <= 0f || overZ <= 0f) return false;
            // Pushes out along whichever horizontal box axis needs less travel, plus 2 cm. For a
            // slider slab with half (4, 4.5, 1.5) and the player centre at local x 0, z 1.0, overX
            // is 4.35 and overZ is 0.85, so the push is 0.87 m along +Z.
            var push = overX < overZ
                ? new Vector3(Mathf.Sign(local.x) * (overX + 0.02f), 0f, 0f)
                : new Vector3(0f, 0f, Mathf.Sign(local.z) * (overZ + 0.02f));
            var world = rotation * push;
            // The vertical part of the push is dropped.
            world.y = 0f;
            var moved = player.controller.Nudge(world);
            // feet is refreshed so later parts in this frame test the moved position.
            player.feet = player.controller.transform.position;
            // Pinned means the controller moved the player less than half the push.
            return moved.magnitude < world.magnitude * 0.5f;
        }

        /// <summary>
        /// Distance from p to the segment a to b. The 1e-06 floor keeps a zero-length segment from
        /// dividing by zero.
        /// </summary>
        protected static float Distance(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-06f));
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// One burst of count particles that destroys itself when done. Nothing is spawned in
        /// silent mode or before Build, and null is returned then.
        /// </summary>
        protected ParticleSystem Puff(Vector3 at, Color color, int count, float speed, float size, float life, Material material = null)
        {
            if (Quiet || body == null) return null;
            var go = new GameObject("Puff");
            go.transform.SetParent(body, false);
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first so the main module can be set up before the burst plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.3f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.startColor = color;
            main.gravityModifier = 0.15f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.stopAction = ParticleSystemStopAction.Destroy;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, new ParticleSystem.MinMaxCurve(count)) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.4f;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = material != null ? material : owner.smokeMaterial;
            ps.Play();
            return ps;
        }
    }

    // A curtain of vines across a corridor. Cut it down; in overgrown ground it grows back.
    private class Vines : Part
    {
        /// <summary>
        /// Seconds from tearing until the curtain stands again. The last Growing (30) of those
        /// seconds are the visible regrowth.
        /// </summary>
        private const float Regrow = 240f;
        private const float Growing = 30f;
        private GameObject curtain;
        private BoxCollider wall;
        private AudioSource growing;
        /// <summary>
        /// True only in overgrown or marsh zones. Elsewhere a torn curtain stays down.
        /// </summary>
        private bool grows;
        private Vector3 along;
        private Vector3 across;

        public override float Toughness => 140f;

        public override IEnumerable<int> Edges() { yield return L.EdgeKey(spec.x, spec.y, spec.side); }

        /// <summary>
        /// Moves the anchor half a cell outward onto the edge and drops it to the terrain there.
        /// </summary>
        public override void Place()
        {
            base.Place();
            var outward = MazeSpace.Outward(spec.side);
            center += outward * MazeLayout.CellSize * 0.5f;
            center.y = G != null ? G.Height(center.x, center.z) : 0f;
            across = outward;
            along = MazeSpace.Along(spec.side);
            var zone = L.ZoneAt(spec.x, spec.y);
            grows = zone == MazeLayout.Zone.Overgrown || zone == MazeLayout.Zone.Marsh;
            reach = 6f;
        }

        public override void Build(Transform root)
        {
            Root(root, "Vines");
            // Seeded from the id and the layout seed so every side builds the same leaves.
            var random = new System.Random(spec.id * 7919 + L.Seed);
            float R(float min, float max) => min + (float)random.NextDouble() * (max - min);

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var sway = new List<Vector4>();
            var triangles = new List<int>();
            float height = R(3.8f, 5.5f);
            // 520 leaf quads, each with four vertices and two triangles, spread over 8.4 m along
            // the edge, up to the curtain height and 0.35 m to either side.
            for (int leaf = 0; leaf < 520; leaf++)
            {
                float x = R(-4.2f, 4.2f);
                float y = R(0f, height);
                float z = R(-0.35f, 0.35f);
                var at = along * x + Vector3.up * y + across * z;
                float size = R(0.5f, 0.95f);
                var normal = (across * (random.NextDouble() < 0.5 ? 1f : -1f) + along * R(-0.4f, 0.4f) + Vector3.up * R(0f, 0.3f)).normalized;
                var up = Quaternion.AngleAxis(R(-50f, 50f), normal) * Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
                var side = Vector3.Cross(up, normal).normalized;
                int first = vertices.Count;
                vertices.AddRange(new[]
                {
                    at - side * size * 0.5f, at + side * size * 0.5f,
                    at + side * size * 0.5f + up * size, at - side * size * 0.5f + up * size
                });
                for (int k = 0; k < 4; k++) normals.Add(normal);
                // Each leaf maps one of the Ivy rectangles, stored as (xMin, yMin, xMax, yMax).
                var cluster = Ivy.Clusters[random.Next(Ivy.Clusters.Length)];
                uvs.AddRange(new[]
                {
                    new Vector2(cluster.x, cluster.y), new Vector2(cluster.z, cluster.y),
                    new Vector2(cluster.z, cluster.w), new Vector2(cluster.x, cluster.w)
                });
                // UV channel 1 carries, per vertex, the leaf normal's x and z, a stiffness from
                // 0.6 at the bottom to 0.1 at the top, and a random factor between 0.85 and 1.05.
                float stiff = Mathf.Lerp(0.6f, 0.1f, y / height);
                for (int k = 0; k < 4; k++) sway.Add(new Vector4(normal.x, normal.z, stiff, R(0.85f, 1.05f)));
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            var mesh = new Mesh { name = "Vines" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, sway);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            curtain = Piece("Curtain", mesh, owner.vineMaterial, center, Quaternion.identity);

            // Six stems run from the top to near the ground. Each is a 1 m box along Z, pointed
            // with LookRotation and stretched to the gap.
            for (int i = 0; i < 6; i++)
            {
                var top = center + along * R(-4f, 4f) + Vector3.up * height;
                var bottom = center + along * R(-4f, 4f) + Vector3.up * R(0f, 0.5f);
                Piece("Creeper", MazeMeshes.Box(new Vector3(-0.05f, -0.05f, 0f), new Vector3(0.05f, 0.05f, 1f)), MazeMeshes.Wood,
                    top, Quaternion.LookRotation(bottom - top), curtain.transform).transform.localScale = new Vector3(1f, 1f, Vector3.Distance(top, bottom));
            }

            // A separate 8 × 5 × 0.5 m collider centred 2.5 m up. Tick turns it off while the
            // curtain is not fully grown.
            var block = new GameObject("Block");
            block.transform.SetParent(body, false);
            block.transform.position = center + Vector3.up * 2.5f;
            block.transform.rotation = Quaternion.LookRotation(across);
            wall = block.AddComponent<BoxCollider>();
            wall.size = new Vector3(8f, 5f, 0.5f);
            if (grows) growing = MazeSound.Loop("Vine_Grow_Loop", body, 2f, 18f, 0.6f);
        }

        /// <summary>
        /// Returns 1 while the curtain stands. After tearing it stays 0 until the last 30 s of
        /// regrowth and then rises, so 225 s after a tear it is (225 - 210) / 30 = 0.5. Curtains
        /// that do not grow stay at 0.
        /// </summary>
        private float Grown(double now)
        {
            var s = S;
            if (s.state == 0) return 1f;
            if (!grows) return 0f;
            return Mathf.Clamp01(((float)(now - s.since) - (Regrow - Growing)) / Growing);
        }

        public override bool Shuts(double now) => Grown(now) >= 1f;

        public override void Tick(double now, float dt)
        {
            var s = S;
            // Rested with full toughness at 240 s, computed from the shared since.
            if (s.state == 1 && grows && now - s.since >= Regrow) owner.Rest(spec.id, Toughness);
            float grown = Grown(now);
            // A standing curtain shrinks with the work done, from full height at full toughness to
            // 0.55 at none. With 70 of 140 left it shows at 0.775.
            float shown = s.state == 0 ? Mathf.Lerp(0.55f, 1f, s.value / Toughness) : grown;
            if (curtain != null)
            {
                curtain.SetActive(shown > 0.02f);
                curtain.transform.localScale = new Vector3(1f, Mathf.Max(0.05f, shown), 1f);
            }
            if (wall != null) wall.enabled = grown >= 1f;
            if (growing != null)
            {
                // The growing loop plays only while regrowth is visibly under way.
                bool active = s.state == 1 && grown > 0f && grown < 1f;
                if (active && !growing.isPlaying) growing.Play();
                else if (!active && growing.isPlaying) growing.Stop();
            }
        }

        public override void Local(double now, ref Body player)
        {
            // A regrown curtain pushes the player out, and a player pinned against it takes 2
            // damage at most once a second.
            if (Grown(now) >= 1f && grows
                && PushOut(ref player, center + Vector3.up * 2.5f, new Vector3(4f, 2.5f, 0.25f), Quaternion.LookRotation(across)))
                HurtPlayer(Hazard.Trap, 2f, Vector3.zero, 1f);
        }

        public override float Struck(Vector3 eye, Vector3 forward, float reach, Tool.Kind tool, float damage)
        {
            if (S.state != 0) return 0f;
            var look = new Vector3(forward.x, 0f, forward.z).normalized;
            // The nearest point of the curtain line to the eye, clamped to its 8 m width. The blow
            // must reach that point within reach + 0.6 and face it within about 69.5° (a dot
            // product of 0.35).
            var nearest = center + along * Mathf.Clamp(Vector3.Dot(eye - center, along), -4f, 4f);
            if (new Vector2(nearest.x - eye.x, nearest.z - eye.z).magnitude > reach + 0.6f
                || Vector3.Dot((nearest - eye).normalized, look) < 0.35f) return 0f;
            float bite;
            // Cutting tools bite hardest. A hatchet blow of damage 30 does 60 work, so 140
            // toughness goes in three blows.
            switch (tool)
            {
                case Tool.Kind.Hatchet: bite = 2f; break;
                case Tool.Kind.Scythe: bite = 1.4f; break;
                case Tool.Kind.Spade: bite = 0.8f; break;
                case Tool.Kind.Sledgehammer: bite = 0.4f; break;
                default: bite = 0f; break;
            }
            return damage * bite;
        }

        public override void Hit(float amount)
        {
            var at = center + Vector3.up * 1.5f;
            MazeSound.At("Vine_Chop", at, 0.9f, 2f, 25f, 1f);
            Puff(at, new Color(0.25f, 0.4f, 0.15f), 14, 3f, 0.2f, 1.2f);
            // Cutting is heard by monsters within 22 m.
            owner.Noise(at, 22f);
        }

        public override void Changed(State was, State now)
        {
            // The effects play only on the first tear, and only once the part's objects exist.
            if (was.state == 0 && now.state == 1 && body != null)
            {
                MazeSound.At("Vine_Tear", center + Vector3.up * 2f, 1f, 3f, 35f, 1f);
                Puff(center + Vector3.up * 2f, new Color(0.22f, 0.36f, 0.14f), 40, 4f, 0.25f, 2f);
            }
        }
    }

    /// <summary>
    /// Three quarter-sized UV rectangles of the ivy texture: top left, top right and bottom left.
    /// </summary>
    private static class Ivy
    {
        public static readonly Vector4[] Clusters =
        {
            new Vector4(0f, 0.5f, 0.5f, 1f), new Vector4(0.5f, 0.5f, 1f, 1f), new Vector4(0f, 0f, 0.5f, 0.5f)
        };
    }

    // A wall with a weak panel that can be knocked through.
    private class Cracked : Part
    {
        /// <summary>
        /// Height of the breakable panel, where the lintel above it starts.
        /// </summary>
        private const float Panel = 4.2f;
        private GameObject panel;
        private Vector3 along;
        private Vector3 across;
        private float shake;

        public override float Toughness => 400f;

        public override IEnumerable<int> Edges() { yield return L.EdgeKey(spec.x, spec.y, spec.side); }

        /// <summary>
        /// Sits on the edge at y 0 rather than on the terrain.
        /// </summary>
        public override void Place()
        {
            base.Place();
            center += MazeSpace.Outward(spec.side) * MazeLayout.CellSize * 0.5f;
            center.y = 0f;
            across = MazeSpace.Outward(spec.side);
            along = MazeSpace.Along(spec.side);
            reach = 6f;
        }

        public override void Build(Transform root)
        {
            Root(root, "CrackedWall");
            var stone = owner.stoneMaterial;
            var facing = Quaternion.LookRotation(across);
            // The lintel reaches spec.q or 6.2 m, whichever is higher, and keeps its collider
            // after the panel falls.
            float top = Mathf.Max(spec.q, 6.2f);
            Piece("Lintel", MazeMeshes.Box(new Vector3(-4f, Panel, -2f), new Vector3(4f, top, 2f)), stone, center, facing).AddComponent<BoxCollider>();
            panel = Piece("Panel", MazeMeshes.Box(new Vector3(-4f, 0f, -1.8f), new Vector3(4f, Panel, 1.8f)), stone, center, facing);
            panel.AddComponent<BoxCollider>();

            var random = new System.Random(spec.id * 31 + L.Seed);
            var crack = MazeMeshes.Plain("Crack", new Color(0.05f, 0.05f, 0.05f), 0.1f, 0f, default);
            // Crack lines on both faces, at ±1.81, just outside the panel's 1.8 half-depth.
            foreach (float face in new[] { -1f, 1f })
            {
                var from = new Vector3((float)random.NextDouble() * 3f - 1.5f, 0.2f, face * 1.81f);
                // Up to seven segments, each climbing 0.4 to 1 m, stopping once the line nears the
                // panel top.
                for (int i = 0; i < 7; i++)
                {
                    var to = from + new Vector3((float)random.NextDouble() * 1.6f - 0.8f, 0.4f + (float)random.NextDouble() * 0.6f, 0f);
                    var line = Piece("Crack", MazeMeshes.Box(new Vector3(-0.04f, 0f, -0.01f), new Vector3(0.04f, 1f, 0.01f)), crack,
                        center + facing * from, facing * Quaternion.FromToRotation(Vector3.up, to - from), panel.transform);
                    line.transform.localScale = new Vector3(1f, (to - from).magnitude, 1f);
                    line.transform.position = center + facing * from;
                    from = to;
                    if (from.y > Panel - 0.3f) break;
                }
            }
            // Loose chips on both sides of the wall, 2.4 m out, drawn from the same seeded stream
            // after the cracks.
            for (int i = 0; i < 4; i++)
            {
                Piece("Chip", MazeMeshes.Box(new Vector3(-0.15f, 0f, -0.12f), new Vector3(0.15f, 0.18f, 0.12f)), stone,
                    center + along * ((float)random.NextDouble() * 7f - 3.5f) + across * (random.NextDouble() < 0.5 ? -2.4f : 2.4f),
                    Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f)).transform.localScale = Vector3.one * (0.6f + (float)random.NextDouble());
            }
        }

        /// <summary>
        /// Blocks the corridor exactly while the panel stands.
        /// </summary>
        public override bool Shuts(double now) => S.state == 0;

        public override void Tick(double now, float dt)
        {
            if (panel == null) return;
            bool standing = S.state == 0;
            if (panel.activeSelf != standing) panel.SetActive(standing);
            if (shake > 0f && standing)
            {
                // The shake decays from 1 to 0 in 0.25 s and jitters the panel by up to 3 cm. It
                // uses the local random, so it is not in step across clients.
                shake = Mathf.Max(0f, shake - dt * 4f);
                panel.transform.localPosition = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)) * shake * 0.03f;
            }
        }

        public override float Struck(Vector3 eye, Vector3 forward, float reach, Tool.Kind tool, float damage)
        {
            if (S.state != 0) return 0f;
            var nearest = center + along * Mathf.Clamp(Vector3.Dot(eye - center, along), -4f, 4f);
            // Taking off the 1.8 half-depth measures the gap to the panel's face rather than to
            // its middle plane.
            float gap = new Vector2(nearest.x - eye.x, nearest.z - eye.z).magnitude - 1.8f;
            var look = new Vector3(forward.x, 0f, forward.z).normalized;
            // Blows from an eye above 5.7 m are ignored.
            if (gap > reach + 0.4f || Vector3.Dot((nearest - eye).normalized, look) < 0.35f || eye.y > 5.7f) return 0f;
            float bite;
            switch (tool)
            {
                // A sledgehammer doubles the damage, so a damage of 50 breaks 400 toughness in
                // four blows.
                case Tool.Kind.Sledgehammer: bite = 2f; break;
                case Tool.Kind.Spade: bite = 0.5f; break;
                case Tool.Kind.Hatchet: bite = 0.3f; break;
                case Tool.Kind.Scythe: bite = 0.1f; break;
                default: bite = 0f; break;
            }
            return damage * bite;
        }

        public override void Hit(float amount)
        {
            shake = 1f;
            var at = center + Vector3.up * 1.5f;
            MazeSound.At("Rock_Crumble", at, 0.8f, 2f, 30f, 1f);
            Puff(at, new Color(0.6f, 0.58f, 0.54f), 18, 2.5f, 0.6f, 1.6f);
            // Each blow is heard by monsters within 30 m.
            owner.Noise(at, 30f);
        }

        public override void Changed(State was, State now)
        {
            if (was.state == 0 && now.state == 1 && body != null)
            {
                var at = center + Vector3.up * 1.5f;
                MazeSound.At("Floor_Collapse", at, 1f, 4f, 60f, 1f);
                MazeSound.At("Rock_Crumble", at, 1f, 4f, 50f, 1f);
                Puff(at, new Color(0.62f, 0.6f, 0.56f), 70, 4f, 1.4f, 3.5f);
                // Seeded by the id alone, so every side scatters the same ten stones.
                var random = new System.Random(spec.id);
                for (int i = 0; i < 10; i++)
                {
                    Piece("Rubble", MazeMeshes.Box(new Vector3(-0.4f, 0f, -0.3f), new Vector3(0.4f, 0.45f, 0.3f)), owner.stoneMaterial,
                        center + along * ((float)random.NextDouble() * 7f - 3.5f) + across * ((float)random.NextDouble() * 3f - 1.5f),
                        Quaternion.Euler((float)random.NextDouble() * 30f, (float)random.NextDouble() * 360f, (float)random.NextDouble() * 30f))
                        .transform.localScale = Vector3.one * (0.5f + (float)random.NextDouble() * 1.2f);
                }
                owner.Noise(at, 55f);
            }
        }
    }

    // A slab that slides across a corridor on a timer, or with the day's breaths.
    private class Slider : Part
    {
        /// <summary>
        /// The slab is 9 m tall and 3 m thick.
        /// </summary>
        private const float Height = 9f;
        private const float Thickness = 3f;
        /// <summary>
        /// Full sideways travel of the slab when open, multiplied by spec.b.
        /// </summary>
        private const float Travel = 8.4f;
        /// <summary>
        /// Seconds each opening or closing takes.
        /// </summary>
        private const float Moving = 6f;
        private GameObject slab;
        private Vector3 along;
        private Vector3 across;
        private Vector3 home;
        private AudioSource grind;
        private float last = -1f;

        public override IEnumerable<int> Edges() { yield return L.EdgeKey(spec.x, spec.y, spec.side); }

        public override void Place()
        {
            base.Place();
            center += MazeSpace.Outward(spec.side) * MazeLayout.CellSize * 0.5f;
            center.y = 0f;
            across = MazeSpace.Outward(spec.side);
            // Slide direction: world Z for side 0 and world X otherwise.
            along = spec.side == 0 ? Vector3.forward : Vector3.right;
            home = center;
            reach = 14f;
        }

        public override void Build(Transform root)
        {
            Root(root, "SlidingWall");
            slab = Piece("Slab", MazeMeshes.Box(new Vector3(-4f, 0f, -1.5f), new Vector3(4f, Height, 1.5f)), owner.stoneMaterial, center, Quaternion.LookRotation(across));
            slab.AddComponent<BoxCollider>();
            // Kinematic, so physics does not move the slab. Tick moves it by position.
            slab.AddComponent<Rigidbody>().isKinematic = true;
            grind = MazeSound.Loop("Stone_Grind_Loop", slab.transform, 3f, 45f, 0.9f);
        }

        /// <summary>
        /// Returns 1 for shut and 0 for open. A timed wall cycles every spec.q seconds from phase
        /// spec.p. With q = 60 it is shut for 24 s, opens over 6, stays open for 24 and closes over
        /// 6.
        /// </summary>
        private float Shut(double now)
        {
            if (spec.c == 1) return Breath(now);
            float u = (float)((now / spec.q + spec.p) % 1d);
            float move = Moving / spec.q;
            if (u < 0.5f - move) return 1f;
            if (u < 0.5f) return 1f - Mathf.SmoothStep(0f, 1f, (u - (0.5f - move)) / move);
            if (u < 1f - move) return 0f;
            return Mathf.SmoothStep(0f, 1f, (u - (1f - move)) / move);
        }

        // Breathing walls change over at a quarter, a half and three quarters of the day.
        private float Breath(double now)
        {
            var cycle = DayNightCycle.Instance;
            // Without a day cycle a breathing wall holds its starting state: shut for an id below
            // spec.a, open otherwise.
            if (cycle == null) return spec.id >= spec.a ? 0f : 1f;
            double length = cycle.DaySeconds + cycle.NightSeconds;
            // The day part is split into 12 hours, and the change-overs fall 3, 6 and 9 of those
            // hours into the cycle. With DaySeconds 600 they come at 150, 300 and 450 s.
            double hour = cycle.DaySeconds / 12d;
            // The double modulo keeps t in [0, length) even for negative times.
            double t = (now % length + length) % length;
            int passed = 0;
            float moving = 0f;
            foreach (double at in new[] { 3d * hour, 6d * hour, 9d * hour })
            {
                if (t >= at + Moving) passed++;
                else if (t >= at) moving = (float)((t - at) / Moving);
            }
            // Walls with an id below spec.a start shut and the rest start open. Each finished
            // change-over flips both groups.
            bool shut = (passed + (spec.id >= spec.a ? 1 : 0)) % 2 == 0;
            if (moving <= 0f) return shut ? 1f : 0f;
            float k = Mathf.SmoothStep(0f, 1f, moving);
            // During a change-over, 2 s into it moving is 1/3 and SmoothStep gives 0.26, so a wall
            // that was shut reads 0.74.
            return shut ? 1f - k : k;
        }

        public override bool Shuts(double now) => Shut(now) > 0.5f;

        public override void Tick(double now, float dt)
        {
            float shut = Shut(now);
            // The offset from home grows as the wall opens, reaching spec.b × 8.4 along the slide
            // direction when fully open.
            if (slab != null) slab.transform.position = home + along * spec.b * Travel * (1f - shut);
            bool moving = shut > 0.001f && shut < 0.999f;
            if (grind != null)
            {
                if (moving && !grind.isPlaying) grind.Play();
                else if (!moving && grind.isPlaying) grind.Stop();
            }
            // When the moving flag changes, a wall that stops plays a slam. A wall that starts
            // moving plays a distant rumble at the listener, but for the breathing group only
            // through its first slider. last starts at -1, so the first frame plays nothing.
            if (last >= 0f && moving != (last > 0.001f && last < 0.999f))
            {
                if (!moving) MazeSound.At("Stone_Slam", center + Vector3.up * 3f, 1f, 4f, 60f, 1f);
                else if (spec.c == 1 && spec.id < spec.a && IsFirstBreath()) MazeSound.Here("Rumble_Distant", 0.55f, 1f);
            }
            last = shut;
        }

        /// <summary>
        /// True for the first breathing slider in the layout's machine list, so the rumble plays
        /// once per change-over rather than once per wall.
        /// </summary>
        private bool IsFirstBreath()
        {
            foreach (var m in L.Machines)
                if (m.kind == MazeLayout.MachineKind.Slider && m.c == 1) return m.id == spec.id;
            return false;
        }

        public override void Asleep() { if (grind != null && grind.isPlaying) grind.Stop(); }

        public override void Local(double now, ref Body player)
        {
            if (slab == null) return;
            var middle = slab.transform.position + Vector3.up * Height * 0.5f;
            // A player pinned by the slab takes 25 crush damage at most every half second.
            if (PushOut(ref player, middle, new Vector3(4f, Height * 0.5f, Thickness * 0.5f), Quaternion.LookRotation(across)))
                HurtPlayer(Hazard.Crush, 25f, Vector3.zero, 0.5f);
        }
    }

    // A grate that a lever lifts, holds up a while, and drops.
    private class Portcullis : Part
    {
        /// <summary>
        /// The grate rises over 2 s, stays up spec.q seconds, drops in 0.45 s, and tops out at 4.6
        /// m.
        /// </summary>
        private const float Rise = 2f;
        private const float Drop = 0.45f;
        private const float Top = 4.6f;
        private GameObject grate;
        private BoxCollider block;
        private Vector3 across;
        private AudioSource winch;
        private float lastLift;

        public override IEnumerable<int> Edges() { yield return L.EdgeKey(spec.x, spec.y, spec.side); }

        public override void Place()
        {
            base.Place();
            center += MazeSpace.Outward(spec.side) * MazeLayout.CellSize * 0.5f;
            center.y = G != null ? G.Height(center.x, center.z) : 0f;
            across = MazeSpace.Outward(spec.side);
            reach = 6f;
        }

        public override void Build(Transform root)
        {
            Root(root, "Portcullis");
            var facing = Quaternion.LookRotation(across);
            grate = new GameObject("Grate");
            grate.transform.SetParent(body, false);
            grate.transform.SetPositionAndRotation(center, facing);
            for (float x = -3.8f; x <= 3.81f; x += 0.42f)
                Piece("Bar", MazeMeshes.Box(new Vector3(-0.05f, -0.4f, -0.05f), new Vector3(0.05f, 5f, 0.05f)), MazeMeshes.Rust,
                    center + facing * new Vector3(x, 0f, 0f), facing, grate.transform);
            for (float y = 0.5f; y < 5f; y += 1.1f)
                Piece("Rail", MazeMeshes.Box(new Vector3(-4f, -0.06f, -0.07f), new Vector3(4f, 0.06f, 0.07f)), MazeMeshes.Rust,
                    center + Vector3.up * y, facing, grate.transform);
            block = grate.AddComponent<BoxCollider>();
            block.center = new Vector3(0f, 2.3f, 0f);
            block.size = new Vector3(8f, 5.4f, 0.3f);
            grate.AddComponent<Rigidbody>().isKinematic = true;
            winch = MazeSound.Loop("Portcullis_Raise_Loop", body, 2f, 30f, 0.8f);
        }

        /// <summary>
        /// Height of the grate after a pull. With q = 5 it is 2.3 m at 1 s, 4.6 m from 2 to 7 s,
        /// about 2.56 m (4.6 × (1 − 0.2 / 0.45)) at 7.2 s, and back at 0 after 7.45 s.
        /// </summary>
        private float Lift(double now)
        {
            var s = S;
            if (s.state == 0) return 0f;
            float t = (float)(now - s.since);
            if (t < Rise) return Top * t / Rise;
            if (t < Rise + spec.q) return Top;
            if (t < Rise + spec.q + Drop) return Top * (1f - (t - Rise - spec.q) / Drop);
            return 0f;
        }

        /// <summary>
        /// A new pull is accepted only once the whole rise, hold and drop has passed.
        /// </summary>
        public override bool Ready(double now) => S.state == 0 || now - S.since > Rise + spec.q + Drop;

        /// <summary>
        /// Passable above 2.2 m, so the way is shut for the first 0.96 s of the rise and the last
        /// 0.21 s of the drop.
        /// </summary>
        public override bool Shuts(double now) => Lift(now) < 2.2f;

        public override void Tick(double now, float dt)
        {
            var s = S;
            // Rested half a second after the drop ends, computed from the shared since.
            if (s.state != 0 && now - s.since > Rise + spec.q + Drop + 0.5f) owner.Rest(spec.id, 0f);
            float lift = Lift(now);
            if (grate != null) grate.transform.position = center + Vector3.up * lift;
            if (winch != null)
            {
                bool raising = s.state != 0 && now - s.since < Rise;
                if (raising && !winch.isPlaying) winch.Play();
                else if (!raising && winch.isPlaying) winch.Stop();
            }
            // Slams once when the grate reaches the ground while still tripped. The Rest 0.5 s
            // later keeps the slam from repeating.
            if (lastLift > 0.5f && lift <= 0.01f && s.state != 0)
                MazeSound.At("Portcullis_Slam", center + Vector3.up, 1f, 4f, 50f, 1f);
            lastLift = lift;
        }

        public override void Local(double now, ref Body player)
        {
            // Only a low grate, at 2.4 m or less, can touch the player.
            if (Lift(now) > 2.4f || grate == null) return;
            var middle = grate.transform.position + Vector3.up * 2.3f;
            // While the grate falls it also hits anyone inside a thicker 0.5 m slab, not only a
            // player it pushes against. The 4 m knock goes to whichever side the feet are on.
            bool falling = S.state != 0 && now - S.since > Rise + spec.q;
            if (PushOut(ref player, middle, new Vector3(4f, 2.7f, 0.15f), Quaternion.LookRotation(across))
                || (falling && InBox(player.Center, middle, new Vector3(4f, 2.7f, 0.5f), Quaternion.LookRotation(across))))
                HurtPlayer(Hazard.Grate, 35f, across * (Vector3.Dot(player.feet - center, across) > 0f ? 4f : -4f), 0.7f);
        }

        public override void Changed(State was, State now)
        {
            if (now.state != 0 && was.state == 0)
                MazeSound.At("Chain_Rattle", center + Vector3.up * 4f, 0.8f, 2f, 30f, 1f);
        }
    }

    // A lever on a wall that sets off the machine it is wired to.
    private class Lever : Part
    {
        private GameObject handle;
        private Vector3 wall;

        public override void Place()
        {
            base.Place();
            wall = MazeSpace.Outward(spec.side);
            // Mounted on the wall 3.85 m from the cell centre and 1.3 m up.
            center += wall * 3.85f + Vector3.up * 1.3f;
            reach = 3f;
        }

        public override void Build(Transform root)
        {
            Root(root, "Lever");
            var facing = Quaternion.LookRotation(-wall);
            Piece("Plate", MazeMeshes.Box(new Vector3(-0.25f, -0.35f, -0.04f), new Vector3(0.25f, 0.35f, 0.08f)), MazeMeshes.Rust, center, facing);
            handle = new GameObject("Handle");
            handle.transform.SetParent(body, false);
            handle.transform.SetPositionAndRotation(center, facing);
            Piece("Arm", MazeMeshes.Box(new Vector3(-0.03f, 0f, -0.03f), new Vector3(0.03f, 0.55f, 0.03f)), MazeMeshes.Steel, center, facing, handle.transform);
            Piece("Knob", MazeMeshes.Box(new Vector3(-0.06f, 0.5f, -0.06f), new Vector3(0.06f, 0.62f, 0.06f)), MazeMeshes.Wood, center, facing, handle.transform);
        }

        /// <summary>
        /// spec.a is the index of the machine the lever is wired to, and the lever is ready
        /// whenever that machine is.
        /// </summary>
        public override bool Ready(double now) => owner.parts[spec.a].Ready(now);

        public override void Tick(double now, float dt)
        {
            if (handle == null) return;
            // The handle aims at 150° while the target is tripped and 30° otherwise, easing toward
            // it at 8 per second.
            float angle = owner.states[spec.a].state != 0 ? 150f : 30f;
            handle.transform.localRotation = Quaternion.Slerp(handle.transform.localRotation,
                Quaternion.LookRotation(-wall) * Quaternion.Euler(angle - 90f, 0f, 0f), dt * 8f);
        }

        public override void Local(double now, ref Body player)
        {
            // Pulled when within 2.2 m (4.84 squared) of the handle and Interact was pressed this
            // frame.
            if ((player.Center - center).sqrMagnitude < 4.84f && owner.InteractPressed && Ready(now))
            {
                MazeSound.At("Lever_Pull", center, 1f, 2f, 25f, 1f);
                owner.Trip(spec.id);
            }
        }

        public override void Changed(State was, State now)
        {
            // Only the authoritative side forwards the pull. The target is set to state 1 at the
            // lever's since and broadcast, and the lever rests at once so it can be pulled again.
            if (now.state != 0 && was.state == 0 && owner.Authority)
            {
                owner.Set(spec.a, 1, now.since, 0f);
                owner.Rest(spec.id, 0f);
            }
        }
    }

    // A ring of two curved walls in a cell that turns a quarter at a time.
    private class Drum : Part
    {
        private const float Radius = 3.6f;
        /// <summary>
        /// Seconds each quarter turn takes.
        /// </summary>
        private const float Turning = 4f;
        private const float Height = 7f;
        private Transform ring;
        private AudioSource grind;
        private float lastAngle;

        public override void Place()
        {
            base.Place();
            reach = 6f;
        }

        public override void Build(Transform root)
        {
            Root(root, "Drum");
            ring = new GameObject("Ring").transform;
            ring.SetParent(body, false);
            ring.position = center;
            // Two 100° walls face each other and leave 80° gaps between them.
            foreach (var (from, to) in new[] { (40f, 140f), (220f, 320f) })
            {
                Piece("Arc", MazeMeshes.Arc(from, to, Radius, 0.5f, Height), owner.stoneMaterial, center, Quaternion.identity, ring);
                // Colliders every 10°, from 45° to 135° and from 225° to 315°. Each is 0.66 m
                // wide, enough to cover the 0.63 m of arc between neighbours.
                for (float a = from + 5f; a < to; a += 10f)
                {
                    var piece = new GameObject("Wall");
                    piece.transform.SetParent(ring, false);
                    float rad = a * Mathf.Deg2Rad;
                    piece.transform.localPosition = new Vector3(Mathf.Cos(rad) * Radius, Height * 0.5f, Mathf.Sin(rad) * Radius);
                    piece.transform.localRotation = Quaternion.Euler(0f, 90f - a, 0f);
                    piece.AddComponent<BoxCollider>().size = new Vector3(0.66f, Height, 0.5f);
                }
            }
            ring.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            Piece("Gear", MazeMeshes.Gear(2.2f, 0.4f, 20), MazeMeshes.Rust, center + Vector3.up * 7.3f, Quaternion.Euler(90f, 0f, 0f), ring);
            grind = MazeSound.Loop("Gear_Grind_Loop", body, 3f, 40f, 0.9f);
        }

        /// <summary>
        /// The drum waits spec.q seconds, then turns 90° over 4 s. With q = 10 and p = 0, at 30 s
        /// turns is 2.14, giving 180°. At 40 s it is 12 s into the period and halfway through a
        /// turn, giving 225°.
        /// </summary>
        private float Angle(double now)
        {
            double period = spec.q + Turning;
            double turns = now / period + spec.p;
            int whole = (int)System.Math.Floor(turns);
            float t = (float)((turns - whole) * period);
            float k = t < spec.q ? 0f : Mathf.SmoothStep(0f, 1f, (t - spec.q) / Turning);
            return (whole % 4 + k) * 90f;
        }

        /// <summary>
        /// Counts from 0.2 s before each turn, so the paths close slightly early.
        /// </summary>
        private bool IsTurning(double now)
        {
            double period = spec.q + Turning;
            return (float)((now / period + spec.p) % 1d * period) >= spec.q - 0.2f;
        }

        public override bool ShutsSide(int side, double now)
        {
            if (IsTurning(now)) return true;
            // At 0° or 180° sides 0 and 2 are open and sides 1 and 3 are shut. At 90° or 270° it
            // is the reverse.
            int open = Mathf.RoundToInt(Angle(now) / 90f) % 2;
            return side % 2 != open;
        }

        public override void Tick(double now, float dt)
        {
            float angle = Angle(now);
            if (ring != null) ring.rotation = Quaternion.Euler(0f, -angle, 0f);
            // Moving means the angle changed by more than 0.01° since the last frame. When it
            // stops, the loop ends with a slam.
            bool moving = Mathf.Abs(Mathf.DeltaAngle(angle, lastAngle)) > 0.01f;
            if (grind != null)
            {
                if (moving && !grind.isPlaying) grind.Play();
                else if (!moving && grind.isPlaying)
                {
                    grind.Stop();
                    MazeSound.At("Stone_Slam", center + Vector3.up * 2f, 0.8f, 3f, 40f, 1f);
                }
            }
            lastAngle = angle;
        }

        public override void Asleep() { if (grind != null && grind.isPlaying) grind.Stop(); }

        public override void Local(double now, ref Body player)
        {
            if (ring == null) return;
            var off = player.feet - center;
            off.y = 0f;
            float dist = off.magnitude;
            // Only players within 0.9 m of the ring radius are checked.
            if (dist < Radius - 0.9f || dist > Radius + 0.9f) return;
            // The player's bearing in the ring's turning frame, from 0 to 360. The +720 keeps the
            // modulo positive.
            float angle = (Mathf.Atan2(off.z, off.x) * Mathf.Rad2Deg - Angle(now) + 720f) % 360f;
            // Inside either wall's span, with a 3° margin at each end.
            if (!((angle > 37f && angle < 143f) || (angle > 217f && angle < 323f))) return;
            // Target distance: 2.98 m inside the ring or 4.22 m outside it, about 0.62 m clear of
            // the wall.
            float to = dist < Radius ? 2.98f : 4.22f;
            if (Mathf.Abs(dist - Radius) >= 0.6f) return;
            var push = off.normalized * (to - dist);
            var moved = player.controller.Nudge(push);
            player.feet = player.controller.transform.position;
            // A player pinned against the turning wall takes 20 crush damage at most every half
            // second.
            if (moved.magnitude < push.magnitude * 0.5f) HurtPlayer(Hazard.Crush, 20f, Vector3.zero, 0.5f);
        }
    }

    // A spinning gear that runs back and forth in a slot in the wall, one or both sides.
    private class Gear : Part
    {
        private const float Radius = 1.6f;
        /// <summary>
        /// Half the slot travel, so the hub swings ±3 m along the wall.
        /// </summary>
        private const float Travel = 3f;
        private Transform wheel;
        private Transform second;
        private Vector3 wall;
        private AudioSource whirr;
        private float lastU;

        public override void Place()
        {
            base.Place();
            wall = MazeSpace.Outward(spec.side);
            reach = 6f;
        }

        private Vector3 Hub(double now, float side)
        {
            // A sinusoidal swing along the wall over spec.q seconds. Side +1 or −1 chooses the
            // wall at 4.35 m from the centre, with the hub 1.05 m up.
            float swing = Mathf.Sin((float)((now / spec.q + spec.p) % 1d) * Mathf.PI * 2f);
            var along = Vector3.Cross(Vector3.up, wall).normalized;
            return center + wall * side * 4.35f + along * swing * Travel + Vector3.up * 1.05f;
        }

        public override void Build(Transform root)
        {
            Root(root, "Gear");
            var facing = Quaternion.LookRotation(Vector3.Cross(Vector3.up, wall).normalized);
            wheel = Piece("Wheel", MazeMeshes.Gear(Radius, 0.22f, 16), MazeMeshes.Rust, Hub(0d, 1f), facing).transform;
            Piece("Slot", MazeMeshes.Box(new Vector3(-4.6f, -0.15f, -0.02f), new Vector3(4.6f, 0.15f, 0.02f)),
                MazeMeshes.Plain("Slot", new Color(0.03f, 0.03f, 0.03f), 0.1f, 0f, default),
                center + wall * 4f + Vector3.up * 1.05f, Quaternion.LookRotation(wall));
            // spec.b == 1 adds a second wheel on the opposite wall, which Tick runs half a period
            // behind.
            if (spec.b == 1) second = Piece("Wheel", MazeMeshes.Gear(Radius, 0.22f, 16), MazeMeshes.Rust, Hub(0d, -1f), facing).transform;
            whirr = MazeSound.Loop("Saw_Spin_Loop", wheel, 2f, 26f, 0.7f);
            var grind = MazeSound.Loop("Gear_Grind_Loop", wheel, 2f, 22f, 0.5f);
            if (whirr != null) whirr.Play();
            if (grind != null) grind.Play();
        }

        public override void Tick(double now, float dt)
        {
            // One full spin per second, with the second wheel turning the other way.
            float spin = (float)(now * 360d % 360d);
            if (wheel != null)
            {
                wheel.position = Hub(now, 1f);
                wheel.localRotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, wall)) * Quaternion.Euler(0f, 0f, spin);
                if (whirr != null && !whirr.isPlaying) whirr.Play();
            }
            if (second != null)
            {
                second.position = Hub(now + spec.q * 0.5, -1f);
                second.localRotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, wall)) * Quaternion.Euler(0f, 0f, -spin);
            }
            float u = (float)((now / spec.q + spec.p) % 1d);
            // Clicks when u enters [0, 0.25) at the start of the period and when it leaves at a
            // quarter, so twice each period.
            if (body != null && (u < 0.25f) != (lastU < 0.25f))
                MazeSound.At("Ratchet", center + wall * 4f, 0.5f, 2f, 20f, 1f);
            lastU = u;
        }

        /// <summary>
        /// Hits when the point lies within radius + 0.15 of the wheel's plane and within 1.6 +
        /// radius / 2 of the hub inside that plane. away throws back off the wall and along the
        /// slot, away from the hub.
        /// </summary>
        private bool Cuts(Vector3 p, float radius, double now, float side, out Vector3 away)
        {
            var hub = Hub(now, side);
            var along = Vector3.Cross(Vector3.up, wall).normalized;
            away = -wall * side * 3f + along * Mathf.Sign(Vector3.Dot(p - hub, along)) * 3f;
            if (Mathf.Abs(Vector3.Dot(p - hub, along)) > radius + 0.15f) return false;
            var inPlane = p - hub - along * Vector3.Dot(p - hub, along);
            return inPlane.magnitude < Radius + radius * 0.5f;
        }

        public override void Local(double now, ref Body player)
        {
            foreach (float side in spec.b == 1 ? new[] { 1f, -1f } : new[] { 1f })
            {
                // Samples the body at 0.3, 0.8 and 1.3 m, and stops after the first hit in a
                // frame.
                for (float h = 0.3f; h < 1.8f; h += 0.5f)
                {
                    if (Cuts(player.feet + Vector3.up * h, player.radius, side < 0f ? now + spec.q * 0.5 : now, side, out var away))
                    {
                        HurtPlayer(Hazard.Gear, 30f, away, 0.7f);
                        return;
                    }
                }
            }
        }

        public override void Monsters(double now)
        {
            // Each monster within 8 m is tested against each wheel at 0.8 m up.
            foreach (var m in Near(center, 8f))
                foreach (float side in spec.b == 1 ? new[] { 1f, -1f } : new[] { 1f })
                    if (Cuts(m.transform.position + Vector3.up * 0.8f, m.Info.radius, side < 0f ? now + spec.q * 0.5 : now, side, out var away))
                        HurtMonster(m, 40f, away, 0.8f);
        }
    }

    // A saw blade running along a slot in the floor.
    private class Saw : Part
    {
        private const float Radius = 1.1f;
        private const float Travel = 2.4f;
        private Transform blade;
        private Vector3 slot;
        private AudioSource whirr;

        public override void Place()
        {
            base.Place();
            // spec.a and spec.b shift the blade from the cell centre in hundredths of a metre.
            center += new Vector3(spec.a * 0.01f, 0f, spec.b * 0.01f);
            center.y = G != null ? G.Height(center.x, center.z) : 0f;
            // The slot runs along world X for spec.c 0 and along Z otherwise.
            slot = spec.c == 0 ? Vector3.right : Vector3.forward;
            reach = 4f;
        }

        /// <summary>
        /// The hub swings ±2.4 m along the slot over spec.q seconds, 0.15 m above the floor.
        /// </summary>
        private Vector3 Hub(double now)
            => center + slot * Mathf.Sin((float)((now / spec.q + spec.p) % 1d) * Mathf.PI * 2f) * Travel + Vector3.up * 0.15f;

        public override void Build(Transform root)
        {
            Root(root, "Saw");
            Piece("Slot", MazeMeshes.Box(new Vector3(-0.08f, -0.02f, -3.5f), new Vector3(0.08f, 0.03f, 3.5f)),
                MazeMeshes.Plain("Slot", new Color(0.03f, 0.03f, 0.03f), 0.1f, 0f, default), center, Quaternion.LookRotation(slot));
            blade = Piece("Blade", MazeMeshes.Saw(Radius), MazeMeshes.Steel, Hub(0d), Quaternion.LookRotation(Vector3.Cross(slot, Vector3.up))).transform;
            whirr = MazeSound.Loop("Saw_Spin_Loop", blade, 2f, 24f, 0.8f);
            if (whirr != null) whirr.Play();
        }

        public override void Tick(double now, float dt)
        {
            if (blade == null) return;
            blade.position = Hub(now);
            // Spins 900° a second, two and a half turns.
            blade.rotation = Quaternion.LookRotation(Vector3.Cross(slot, Vector3.up)) * Quaternion.Euler(0f, 0f, (float)(now * 900d % 360d));
            if (whirr != null && !whirr.isPlaying) whirr.Play();
        }

        /// <summary>
        /// Cuts when the feet are within radius + 0.1 of the blade plane sideways and a point 0.3 m
        /// above them lies within 1.3 m of the hub in that plane. away throws 4 m toward the side
        /// the feet are on.
        /// </summary>
        private bool Cuts(Vector3 feet, float radius, double now, out Vector3 away)
        {
            var hub = Hub(now);
            var side = Vector3.Cross(slot, Vector3.up);
            float off = Vector3.Dot(feet - hub, side);
            away = side * Mathf.Sign(off) * 4f;
            var inPlane = feet + Vector3.up * 0.3f - hub;
            inPlane -= side * off;
            return Mathf.Abs(off) < radius + 0.1f && inPlane.magnitude < Radius + 0.2f;
        }

        public override void Local(double now, ref Body player)
        {
            if (Cuts(player.feet, player.radius, now, out var away)) HurtPlayer(Hazard.Saw, 26f, away, 0.7f);
        }

        public override void Monsters(double now)
        {
            foreach (var m in Near(center, 6f))
                if (Cuts(m.transform.position, m.Info.radius, now, out var away)) HurtMonster(m, 35f, away, 0.8f);
        }
    }

    // A blade swinging across the corridor from a beam above.
    private class Pendulum : Part
    {
        /// <summary>
        /// Pivot 11 m up, an arm of 9.6 m, swinging ±58°.
        /// </summary>
        private const float Pivot = 11f;
        private const float Length = 9.6f;
        private const float Swing = 58f;
        private Transform arm;
        private AudioSource creak;
        private float lastAngle;

        public override void Place()
        {
            base.Place();
            reach = 6f;
        }

        private Quaternion Frame => Quaternion.LookRotation(Across, Vector3.up);

        /// <summary>
        /// angle = 58 × sin(2πu), where u is the phase within the spec.q-second period.
        /// </summary>
        private float Angle(double now) => Swing * Mathf.Sin((float)((now / spec.q + spec.p) % 1d) * Mathf.PI * 2f);

        public override void Build(Transform root)
        {
            Root(root, "Pendulum");
            var pivot = center + Vector3.up * Pivot;
            Piece("Beam", MazeMeshes.Box(new Vector3(-0.3f, -0.3f, -4.4f), new Vector3(0.3f, 0.3f, 4.4f)), owner.stoneMaterial,
                pivot + Vector3.up * 0.3f, Quaternion.LookRotation(Across));
            arm = new GameObject("Arm").transform;
            arm.SetParent(body, false);
            arm.position = pivot;
            Piece("Blade", MazeMeshes.Pendulum(Length), MazeMeshes.Steel, pivot, Frame, arm);
            creak = MazeSound.Loop("Chain_Creak_Loop", arm, 2f, 25f, 0.5f);
            if (creak != null) creak.Play();
        }

        public override void Tick(double now, float dt)
        {
            float angle = Angle(now);
            if (arm != null)
            {
                arm.rotation = Quaternion.AngleAxis(angle, Axis);
                if (creak != null && !creak.isPlaying) creak.Play();
            }
            // A swish on each change of sign, so twice per period.
            if (body != null && Mathf.Sign(angle) != Mathf.Sign(lastAngle))
                MazeSound.At("Blade_Swish", center + Vector3.up * 1.5f, 0.9f, 2f, 28f, 1f);
            lastAngle = angle;
        }

        /// <summary>
        /// Tests the point against the swing plane. It must be within 0.35 + radius of the plane
        /// sideways, between 8 and 10.1 m from the pivot (the blade near the arm's end), and within
        /// 9 + 6 × radius degrees of the blade. With radius 0.35 that last limit is 11.1°.
        /// </summary>
        private bool Cuts(Vector3 p, float radius, double now, out Vector3 away)
        {
            var pivot = center + Vector3.up * Pivot;
            var off = p - pivot;
            float sideways = Vector3.Dot(off, Axis);
            away = Vector3.zero;
            if (Mathf.Abs(sideways) > 0.35f + radius) return false;
            float across = Vector3.Dot(off, Vector3.Cross(Axis, Vector3.up));
            float down = -off.y;
            float dist = Mathf.Sqrt(across * across + down * down);
            if (dist < 8f || dist > 10.1f) return false;
            float at = Mathf.Atan2(across, down) * Mathf.Rad2Deg;
            float angle = Angle(now);
            float velocity = Mathf.Cos((float)((now / spec.q + spec.p) % 1d) * Mathf.PI * 2f);
            // The blade position is compared with the negated angle, so −sign(velocity) points the
            // way the blade is travelling, and the 6 m knock follows it.
            away = Vector3.Cross(Axis, Vector3.up) * -Mathf.Sign(velocity) * 6f;
            return Mathf.Abs(Mathf.DeltaAngle(at, -angle)) < 9f + radius * 6f;
        }

        public override void Local(double now, ref Body player)
        {
            // Samples the body at 0.4, 0.85, 1.3 and 1.75 m, and stops after the first hit.
            for (float h = 0.4f; h < 1.8f; h += 0.45f)
            {
                if (Cuts(player.feet + Vector3.up * h, player.radius, now, out var away))
                {
                    HurtPlayer(Hazard.Blade, 45f, away, 1f);
                    return;
                }
            }
        }

        public override void Monsters(double now)
        {
            // Monsters are tested at 60% of their height.
            foreach (var m in Near(center, 8f))
                if (Cuts(m.transform.position + Vector3.up * m.Info.height * 0.6f, m.Info.radius, now, out var away))
                    HurtMonster(m, 60f, away, 1f);
        }
    }

    // A machine set off by a pressure plate, by a player or by a monster.
    private abstract class Plated : Part
    {
        protected Vector3 plate;
        protected GameObject slab;
        /// <summary>
        /// Half-width of the square plate.
        /// </summary>
        protected float plateHalf = 0.9f;

        /// <summary>
        /// Seconds after a trip before the plate rearms. Subclasses lengthen it.
        /// </summary>
        protected virtual float Rearm => 5f;

        public override bool Ready(double now) => S.state == 0;

        protected void BuildPlate(Vector3 at)
        {
            plate = at;
            // Snapped to the terrain where there is one.
            plate.y = G != null ? G.Height(at.x, at.z) : at.y;
            slab = Piece("Plate", MazeMeshes.Box(new Vector3(-plateHalf, -0.2f, -plateHalf), new Vector3(plateHalf, 0.035f, plateHalf)),
                owner.stoneMaterial, plate, Quaternion.identity);
            // Reading .material makes a per-renderer copy, so the tint does not touch the shared
            // stone material.
            slab.GetComponent<MeshRenderer>().material.color = new Color(0.72f, 0.7f, 0.66f);
        }

        /// <summary>
        /// On the plate means inside the 1.8 m square and within 0.6 m of its height.
        /// </summary>
        protected bool OnPlate(Vector3 feet)
            => Mathf.Abs(feet.x - plate.x) < plateHalf && Mathf.Abs(feet.z - plate.z) < plateHalf && Mathf.Abs(feet.y - plate.y) < 0.6f;

        public override void Tick(double now, float dt)
        {
            var s = S;
            // Rearms with the value it held. Each side rests it on its own once now − since passes
            // Rearm.
            if (s.state != 0 && now - s.since > Rearm) owner.Rest(spec.id, s.value);
            // A tripped plate sinks 3.5 cm, bringing its top to the floor.
            if (slab != null) slab.transform.position = plate + Vector3.down * (s.state != 0 ? 0.035f : 0f);
        }

        public override void Local(double now, ref Body player)
        {
            // Only grounded players press it, so jumping over is safe.
            if (player.grounded && OnPlate(player.feet) && Ready(now)) owner.Trip(spec.id);
        }

        public override void Monsters(double now)
        {
            if (!Ready(now)) return;
            // The first monster found on the plate trips it.
            foreach (var m in Near(plate, plateHalf + 1f))
            {
                if (OnPlate(m.transform.position))
                {
                    owner.TripByMonster(spec.id);
                    return;
                }
            }
        }

        public override void Changed(State was, State now)
        {
            if (was.state == 0 && now.state != 0 && body != null) MazeSound.At("Plate_Click", plate, 1f, 2f, 22f, 1f);
        }
    }

    // Two volleys of arrows from slits in both walls.
    private class Arrows : Plated
    {
        /// <summary>
        /// Arrows fly at 26 m/s. The first volley leaves 0.35 s after the trip and the second at
        /// 0.95 s.
        /// </summary>
        private const float Speed = 26f;
        private const float First = 0.35f;
        private const float Second = 0.95f;
        private GameObject[] shafts;
        private AudioSource[] whooshed;
        private readonly List<(Vector3 from, Vector3 to, float delay, bool spent)> volley = new List<(Vector3 from, Vector3 to, float delay, bool spent)>();

        public override void Place()
        {
            base.Place();
            reach = 7f;
        }

        public override void Build(Transform root)
        {
            Root(root, "Arrows");
            // The plate sits at spec.p × 3 − 1.5 along the corridor from the centre, so p 0.5 puts
            // it at the centre.
            BuildPlate(center + Axis * (spec.p * 3f - 1.5f));
            var random = new System.Random(spec.id * 13 + L.Seed);
            var slitMaterial = MazeMeshes.Plain("Slit", new Color(0.02f, 0.02f, 0.02f), 0.1f, 0f, default);
            foreach (float side in new[] { -1f, 1f })
            {
                for (int i = 0; i < 5; i++)
                {
                    // Five slits per wall at −3, −1.5, 0, 1.5 and 3 m along, each shifted by up to
                    // 0.4 m.
                    float along = -3f + i * 1.5f + (float)random.NextDouble() * 0.4f;
                    // Heights cycle through 0.55, 1.05 and 1.45 m, shifted by one on the +1 wall
                    // so that opposite slits differ.
                    float height = new[] { 0.55f, 1.05f, 1.45f }[(i + (side > 0f ? 1 : 0)) % 3];
                    var at = center + Across * side * 3.98f + Axis * along + Vector3.up * height;
                    Piece("Slit", MazeMeshes.Box(new Vector3(-0.12f, -0.03f, -0.01f), new Vector3(0.12f, 0.03f, 0.01f)), slitMaterial, at, Quaternion.LookRotation(Across * side));
                    // Each arrow ends 7.95 m across, just short of the opposite wall at 3.98. Even
                    // slits fire in the first volley and odd slits in the second.
                    volley.Add((at, at - Across * side * 7.95f, i % 2 == 0 ? First : Second, false));
                }
            }
            shafts = new GameObject[volley.Count];
            whooshed = new AudioSource[volley.Count];
            for (int i = 0; i < volley.Count; i++)
            {
                shafts[i] = Piece("Arrow", MazeMeshes.Arrow(), MazeMeshes.Wood, volley[i].from, Quaternion.LookRotation(volley[i].to - volley[i].from));
                shafts[i].SetActive(false);
            }
        }

        public override void Tick(double now, float dt)
        {
            base.Tick(now, dt);
            var s = S;
            if (shafts == null) return;
            // Seconds since the trip, or −1 while armed, so nothing shows.
            float t = s.state != 0 ? (float)(now - s.since) : -1f;
            for (int i = 0; i < volley.Count; i++)
            {
                var (from, to, delay, _) = volley[i];
                // 7.95 m at 26 m/s is about 0.31 s of flight.
                float flight = Vector3.Distance(from, to) / Speed;
                float k = (t - delay) / flight;
                // An arrow stays visible, stuck in the far wall, for 3 s after landing unless it
                // hit someone on this side.
                bool shown = t >= delay && t < delay + flight + 3f;
                shafts[i].SetActive(shown && !volley[i].spent);
                if (shown) shafts[i].transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(k));
                // The tests against t − dt catch the frame in which a release or landing time
                // passed. The release sound comes only from the first two slits of the −1 wall,
                // one per volley.
                if (t >= delay && t - dt < delay && body != null)
                {
                    if (i == 0 || i == 1) MazeSound.At("Arrow_Release", from, 0.9f, 2f, 25f, 1f);
                    MazeSound.At("Arrow_Whoosh", Vector3.Lerp(from, to, 0.5f), 0.6f, 1f, 15f, 1f);
                }
                if (t >= delay + flight && t - dt < delay + flight && !volley[i].spent && body != null)
                    MazeSound.At("Arrow_Hit_Stone", to, 0.6f, 1f, 18f, 1f);
            }
        }

        public override void Changed(State was, State now)
        {
            base.Changed(was, now);
            // A fresh trip clears the spent marks left by the last volley.
            if (was.state == 0 && now.state != 0)
                for (int i = 0; i < volley.Count; i++) volley[i] = (volley[i].from, volley[i].to, volley[i].delay, false);
        }

        private Vector3? ArrowAt(int i, double now)
        {
            var s = S;
            // Only flying, unspent arrows can hit.
            if (s.state == 0 || volley[i].spent) return null;
            float t = (float)(now - s.since);
            var (from, to, delay, _) = volley[i];
            float flight = Vector3.Distance(from, to) / Speed;
            if (t < delay || t > delay + flight) return null;
            return Vector3.Lerp(from, to, (t - delay) / flight);
        }

        public override void Local(double now, ref Body player)
        {
            base.Local(now, ref player);
            for (int i = 0; i < volley.Count; i++)
            {
                var at = ArrowAt(i, now);
                // Tests the arrow against the body's axis from 0.3 to 1.6 m above the feet.
                if (at.HasValue && Distance(at.Value, player.feet + Vector3.up * 0.3f, player.feet + Vector3.up * 1.6f) < player.radius + 0.15f)
                {
                    // A spent arrow stops showing and hitting on this side only. Clearing hurtAt
                    // and passing an every of 0 lets several arrows land in the same moment.
                    volley[i] = (volley[i].from, volley[i].to, volley[i].delay, true);
                    hurtAt = -9f;
                    HurtPlayer(Hazard.Arrow, 16f, (volley[i].to - volley[i].from).normalized * 1.5f, 0f);
                }
            }
        }

        public override void Monsters(double now)
        {
            base.Monsters(now);
            for (int i = 0; i < volley.Count; i++)
            {
                var at = ArrowAt(i, now);
                if (!at.HasValue) continue;
                foreach (var m in Near(at.Value, 2.5f))
                {
                    if (Distance(at.Value, m.transform.position, m.transform.position + Vector3.up * m.Info.height) < m.Info.radius + 0.15f)
                    {
                        volley[i] = (volley[i].from, volley[i].to, volley[i].delay, true);
                        // An arrow hits only the first monster it reaches.
                        m.TakeHit(22f, volley[i].to - volley[i].from, null, -1);
                        break;
                    }
                }
            }
        }
    }

    // A false floor that shakes for a moment and then falls away.
    private class Collapse : Part
    {
        /// <summary>
        /// Seconds a tripped floor shakes before it drops. DeckGone waits for the same time.
        /// </summary>
        public const float Warning = 0.75f;
        private GameObject floor;
        private Vector3 half;
        /// <summary>
        /// Set once the drop has begun so the one-off effects are not repeated, and cleared again
        /// while the floor stands.
        /// </summary>
        private bool fallen;

        public override byte TrippedState => 1;

        public override bool Ready(double now) => S.state == 0;

        public override void Place()
        {
            base.Place();
            reach = 7f;
            if (spec.level == 0)
            {
                // A ground-level pit is shifted along Axis by spec.a + 1.5 and spans 3 × 8 m,
                // turned by side. An upper-storey floor fills the whole 8 × 8 m cell.
                center += Axis * (spec.a + 1.5f);
                center.y = 0f;
                half = spec.side == 0 ? new Vector3(1.5f, 0.15f, 4f) : new Vector3(4f, 0.15f, 1.5f);
                return;
            }
            half = new Vector3(4f, 0.2f, 4f);
        }

        public override void Build(Transform root)
        {
            Root(root, "FalseFloor");
            // The box hangs below center, so its top surface sits at center.y.
            floor = Piece("Floor", MazeMeshes.Box(-half - Vector3.up * half.y, half - Vector3.up * half.y), owner.stoneMaterial, center, Quaternion.identity);
            floor.AddComponent<BoxCollider>();
            if (spec.level == 0) floor.GetComponent<MeshRenderer>().material.color = new Color(0.62f, 0.6f, 0.57f);
        }

        public override void Tick(double now, float dt)
        {
            var s = S;
            if (floor == null) return;
            if (s.state == 0)
            {
                floor.SetActive(true);
                floor.transform.position = center;
                fallen = false;
                return;
            }
            float t = (float)(now - s.since);
            if (t < Warning)
            {
                // The shake uses the local random, so it differs between clients.
                floor.transform.position = center + new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)) * 0.03f;
                return;
            }
            if (!fallen)
            {
                // Done once per fall: the sound, the dust, and switching off the collider so the
                // player drops through.
                fallen = true;
                MazeSound.At("Floor_Collapse", center, 1f, 4f, 55f, 1f);
                Puff(center, new Color(0.6f, 0.58f, 0.54f), 50, 3f, 1.2f, 3f);
                var collider = floor.GetComponent<Collider>();
                if (collider != null) collider.enabled = false;
            }
            float falling = t - Warning;
            // The floor drops 10t² metres: 10 m after 1 s and 22.5 m at 1.5 s, when it is hidden.
            // Nothing in this class rests it, so a fallen floor stays down.
            floor.transform.position = center + Vector3.down * (10f * falling * falling);
            if (falling > 1.5f) floor.SetActive(false);
        }

        public override void Local(double now, ref Body player)
        {
            if (S.state != 0 || !player.grounded) return;
            var feet = player.feet;
            // Standing on the floor's footprint, within 0.8 m of its height, trips it.
            if (Mathf.Abs(feet.x - center.x) < half.x && Mathf.Abs(feet.z - center.z) < half.z && Mathf.Abs(feet.y - center.y) < 0.8f)
                owner.Trip(spec.id);
        }

        public override void Changed(State was, State now)
        {
            if (was.state == 0 && now.state != 0 && body != null) MazeSound.At("Crack_Warning", center, 1f, 3f, 30f, 1f);
        }
    }

    // A plate that lets a boulder out of the wall to roll down the corridor.
    private class Boulder : Plated
    {
        /// <summary>
        /// Ball radius, and Speed in m/s once the ball has left the wall.
        /// </summary>
        private const float Radius = 3.4f;
        private const float Speed = 7.5f;
        /// <summary>
        /// Rumble is the delay between the trip and the ball appearing. Emerge is the time the ball
        /// takes to cover the first leg.
        /// </summary>
        private const float Rumble = 1.2f;
        private const float Emerge = 1.2f;
        private float length;
        private GameObject ball;
        private AudioSource roll;
        private Vector3 dir;
        private bool shattered;
        private readonly List<Vector3> path = new List<Vector3>();

        /// <summary>
        /// A boulder plate rearms only after 90 s.
        /// </summary>
        protected override float Rearm => 90f;

        public override void Place()
        {
            base.Place();
            dir = MazeSpace.Outward(spec.side);
            var cell = new Vector2Int(spec.x, spec.y);
            var start = center;
            // spec.c 0 starts 5 m behind the cell, against the rolling direction. spec.c 1 starts
            // 5 m to one side, and any other value 5 m to the other side.
            if (spec.c == 0) start -= dir * 5f;
            else start += Vector3.Cross(Vector3.up, dir) * (spec.c == 1 ? -1f : 1f) * 5f;
            path.Add(start + Vector3.up * Radius);
            path.Add(center + Vector3.up * Radius);
            // Extends through up to 14 further cells while both checks say the way ahead is open.
            for (int i = 0; i < 14 && MazeSpace.Open(L, cell, spec.side, 0) && L.IsOpen(cell.x, cell.y, spec.side); i++)
            {
                cell += MazeSpace.Step(spec.side);
                path.Add(MazeSpace.Center(L, cell) + Vector3.up * Radius);
            }
            // Ends 0.6 m (4 − Radius) past the last point.
            path.Add(path[path.Count - 1] + dir * (4f - Radius));
            for (int i = 1; i < path.Count; i++) length += Vector3.Distance(path[i - 1], path[i]);
            // reach covers the whole path, and center moves to the path's midpoint at y 0 so the
            // sleep and distance checks span the full run.
            reach = length + 6f;
            center = Vector3.Lerp(path[0], path[path.Count - 1], 0.5f);
            center.y = 0f;
        }

        public override void Build(Transform root)
        {
            Root(root, "Boulder");
            // The plate lies spec.b cells ahead of the starting cell, along the roll.
            var cell = new Vector2Int(spec.x, spec.y) + MazeSpace.Step(spec.side) * spec.b;
            BuildPlate(MazeSpace.Center(L, cell));
            var hole = path[0] + dir * 0.9f;
            Piece("Hole", MazeMeshes.Box(new Vector3(-(Radius + 0.2f), -(Radius + 0.2f), -0.02f), new Vector3(Radius + 0.2f, Radius + 0.2f, 0.02f)),
                MazeMeshes.Plain("Hole", new Color(0.02f, 0.02f, 0.02f), 0.05f, 0f, default), hole, Quaternion.LookRotation((path[1] - path[0]).normalized));
            ball = Piece("Ball", MazeMeshes.Boulder(Radius), owner.stoneMaterial, path[0], Quaternion.identity);
            ball.SetActive(false);
            roll = MazeSound.Loop("Boulder_Roll_Loop", ball.transform, 4f, 70f, 1f);
        }

        private bool Where(double now, out Vector3 at, out float t)
        {
            at = path[0];
            var s = S;
            t = s.state != 0 ? (float)(now - s.since) - Rumble : -1f;
            if (t < 0f) return false;
            float first = Vector3.Distance(path[0], path[1]);
            // With a 5 m first leg, at t = 2 s after the rumble the ball is 5 + 0.8 × 7.5 = 11 m
            // down the path. Past the path's length it no longer exists.
            float travelled = t < Emerge ? first * t / Emerge : first + (t - Emerge) * Speed;
            if (travelled >= length) return false;
            for (int i = 1; i < path.Count; i++)
            {
                float leg = Vector3.Distance(path[i - 1], path[i]);
                if (travelled <= leg)
                {
                    at = Vector3.Lerp(path[i - 1], path[i], travelled / Mathf.Max(leg, 0.01f));
                    return true;
                }
                travelled -= leg;
            }
            return false;
        }

        public override void Tick(double now, float dt)
        {
            base.Tick(now, dt);
            bool rolling = Where(now, out var at, out var t);
            if (ball != null)
            {
                ball.SetActive(rolling);
                if (rolling)
                {
                    var step = at - ball.transform.position;
                    ball.transform.position = at;
                    if (step.sqrMagnitude > 1e-06f)
                        ball.transform.rotation = Quaternion.AngleAxis(step.magnitude / Radius * Mathf.Rad2Deg, Vector3.Cross(Vector3.up, step.normalized)) * ball.transform.rotation;
                }
                if (roll != null)
                {
                    if (rolling && !roll.isPlaying) roll.Play();
                    else if (!rolling && roll.isPlaying) roll.Stop();
                }
            }
            // Shatters once at the path's end. Changed resets the flag on the next trip.
            if (!rolling && t > 0f && !shattered && S.state != 0)
            {
                shattered = true;
                var end = path[path.Count - 1];
                MazeSound.At("Boulder_Impact", end, 1f, 6f, 90f, 1f);
                MazeSound.At("Rock_Crumble", end, 1f, 6f, 70f, 1f);
                Puff(end, new Color(0.55f, 0.53f, 0.5f), 80, 6f, 1.5f, 3.5f);
            }
        }

        public override void Changed(State was, State now)
        {
            base.Changed(was, now);
            if (was.state == 0 && now.state != 0)
            {
                shattered = false;
                if (body != null) MazeSound.At("Rumble_Distant", path[0], 1f, 6f, 80f, 1f);
            }
        }

        public override void Local(double now, ref Body player)
        {
            base.Local(now, ref player);
            if (!Where(now, out var at, out _)) return;
            var off = player.feet + Vector3.up * 1f - at;
            off.y = 0f;
            // Caught when the ball's centre is within Radius + player radius horizontally and the
            // feet are below its top. The 140 damage throws the player 8 m down the corridor.
            if (off.magnitude < Radius + player.radius && player.feet.y < at.y + Radius)
                HurtPlayer(Hazard.Boulder, 140f, dir * 8f, 1f);
        }

        public override void Monsters(double now)
        {
            base.Monsters(now);
            if (!Where(now, out var at, out _)) return;
            // Anything within 5.4 m of the ball takes 600, at most once every 2 s per monster.
            foreach (var m in Near(at, 5.4f)) HurtMonster(m, 600f, dir, 2f);
        }
    }

    // A plate that brings both walls of a corridor together.
    private class Squeeze : Plated
    {
        /// <summary>
        /// A 0.6 s warning, 2.2 s closing, 1.5 s closed and 3 s opening. Gap is how far each wall
        /// stops from the middle.
        /// </summary>
        private const float Warn = 0.6f;
        private const float In = 2.2f;
        private const float Hold = 1.5f;
        private const float Out = 3f;
        private const float Gap = 0.25f;
        private GameObject left;
        private GameObject right;
        private AudioSource grind;

        /// <summary>
        /// Rearms 4 s after the walls are back out, since the cycle takes 0.6 + 2.2 + 1.5 + 3 = 7.3
        /// s.
        /// </summary>
        protected override float Rearm => 11.3f;

        public override void Place()
        {
            base.Place();
            reach = 6f;
        }

        public override void Build(Transform root)
        {
            Root(root, "Squeeze");
            BuildPlate(center);
            var facing = Quaternion.LookRotation(Axis);
            left = Piece("Left", MazeMeshes.Box(new Vector3(-0.5f, 0f, -3.8f), new Vector3(0.5f, 4.2f, 3.8f)), owner.stoneMaterial, center, facing);
            right = Piece("Right", MazeMeshes.Box(new Vector3(-0.5f, 0f, -3.8f), new Vector3(0.5f, 4.2f, 3.8f)), owner.stoneMaterial, center, facing);
            foreach (var w in new[] { left, right })
            {
                w.AddComponent<BoxCollider>();
                w.AddComponent<Rigidbody>().isKinematic = true;
            }
            grind = MazeSound.Loop("Stone_Grind_Loop", body, 3f, 40f, 0.9f);
        }

        /// <summary>
        /// How far each wall has moved in, up to full = 3.75 m.
        /// </summary>
        private float Closing(double now)
        {
            var s = S;
            if (s.state == 0) return 0f;
            float t = (float)(now - s.since) - Warn;
            float full = 4f - Gap;
            if (t < 0f) return 0f;
            if (t < In) return full * Mathf.SmoothStep(0f, 1f, t / In);
            if (t < In + Hold) return full;
            if (t < In + Hold + Out) return full * (1f - (t - In - Hold) / Out);
            return 0f;
        }

        public override void Tick(double now, float dt)
        {
            base.Tick(now, dt);
            float shut = Closing(now);
            // The walls are 1 m thick and centred at 4.5 − shut, so their inner faces sit at 4 −
            // shut: 4 m when open and 0.25 m when fully closed.
            if (left != null) left.transform.position = center + Across * (4.5f - shut);
            if (right != null) right.transform.position = center - Across * (4.5f - shut);
            if (grind != null)
            {
                // 3.74 sits just under full travel, so the grind stops while the walls hold
                // closed.
                bool moving = shut > 0.01f && shut < 3.74f;
                if (moving && !grind.isPlaying) grind.Play();
                else if (!moving && grind.isPlaying) grind.Stop();
            }
        }

        public override void Local(double now, ref Body player)
        {
            base.Local(now, ref player);
            float shut = Closing(now);
            if (shut <= 0.01f) return;
            if (Mathf.Abs(Vector3.Dot(player.feet - center, Axis)) > 3.8f + player.radius) return;
            // room is the half-width left to the player, so with shut at 3 it is 1 m.
            float room = 4f - shut;
            float off = Vector3.Dot(player.feet - center, Across);
            // If not even the capsule fits, the player is crushed outright.
            if (room < player.radius + 0.05f)
            {
                HurtPlayer(Hazard.Crush, 200f, Vector3.zero, 1f);
                return;
            }
            if (Mathf.Abs(off) > room - player.radius)
            {
                // Moves the player back inside. At off 0.9 with room 1 and radius 0.35, the push
                // is 0.63 − 0.9 = −0.27 m.
                var push = Across * (Mathf.Sign(off) * (room - player.radius - 0.02f) - off);
                var moved = player.controller.Nudge(push);
                player.feet = player.controller.transform.position;
                if (moved.magnitude < push.magnitude * 0.5f) HurtPlayer(Hazard.Crush, 40f, Vector3.zero, 0.4f);
            }
        }

        public override void Monsters(double now)
        {
            base.Monsters(now);
            // Monsters die only once room is 0.6 m or less.
            if (4f - Closing(now) > 0.6f) return;
            foreach (var m in Near(center, 5f))
                if (Mathf.Abs(Vector3.Dot(m.transform.position - center, Axis)) < 3.8f) HurtMonster(m, 600f, Axis, 2f);
        }
    }

    // A slab that drops from above on a timer.
    private class Crusher : Part
    {
        /// <summary>
        /// Drops in 0.25 s, holds for 0.6 s and lifts over 1.6 s. Warn is how early the chain
        /// rattles.
        /// </summary>
        private const float Drop = 0.25f;
        private const float Hold = 0.6f;
        private const float Lift = 1.6f;
        private const float Warn = 0.6f;
        private GameObject slab;
        private Vector3 axis;
        private Vector3 top;
        private float lastDown = 1f;

        public override void Place()
        {
            base.Place();
            axis = MazeSpace.Outward(spec.side);
            center += axis * MazeLayout.CellSize * 0.5f;
            center.y = MazeLayout.LevelHeight(spec.level);
            // The slab rests 3.4 m above the floor and falls 3.3 m.
            top = center + Vector3.up * 3.4f;
            reach = 5f;
        }

        private float Down(double now)
        {
            // With q = 6 the slab waits 3.55 s, then drops. At 3.65 s Down is 0.4.
            float t = (float)((now / spec.q + spec.p) % 1d * spec.q);
            float wait = spec.q - Drop - Hold - Lift;
            if (t < wait) return 0f;
            t -= wait;
            if (t < Drop) return t / Drop;
            if (t < Drop + Hold) return 1f;
            return 1f - (t - Drop - Hold) / Lift;
        }

        public override void Build(Transform root)
        {
            Root(root, "Crusher");
            slab = Piece("Slab", MazeMeshes.Box(new Vector3(-1.55f, -1f, -1.9f), new Vector3(1.55f, 0f, 1.9f)), MazeMeshes.Rust, top, Quaternion.LookRotation(axis));
            slab.AddComponent<BoxCollider>();
            slab.AddComponent<Rigidbody>().isKinematic = true;
        }

        public override void Tick(double now, float dt)
        {
            float down = Down(now);
            if (slab != null) slab.transform.position = top + Vector3.down * down * 3.3f;
            float t = (float)((now / spec.q + spec.p) % 1d * spec.q);
            float wait = spec.q - Drop - Hold - Lift;
            // Rattles once, in the frame that crosses 0.6 s before the drop.
            if (body != null && t > wait - Warn && t - dt <= wait - Warn) MazeSound.At("Chain_Rattle", top, 0.8f, 2f, 22f, 1f);
            if (body != null && down >= 0.99f && lastDown < 0.99f) MazeSound.At("Crusher_Slam", center + Vector3.up, 1f, 3f, 45f, 1f);
            lastDown = down;
        }

        /// <summary>
        /// Under the slab means within 1.9 + radius along axis and 1.6 m across, with the feet from
        /// 0.5 m below to 1.5 m above the floor.
        /// </summary>
        private bool Under(Vector3 feet, float radius)
            => Mathf.Abs(Vector3.Dot(feet - center, axis)) < 1.9f + radius
               && Mathf.Abs(Vector3.Dot(feet - center, Vector3.Cross(Vector3.up, axis))) < 1.6f
               && feet.y > center.y - 0.5f && feet.y < center.y + 1.5f;

        public override void Local(double now, ref Body player)
        {
            // Deadly once the slab is more than 55% of the way down.
            if (Down(now) > 0.55f && Under(player.feet, player.radius)) HurtPlayer(Hazard.Crush, 200f, axis * 3f, 1f);
        }

        public override void Monsters(double now)
        {
            if (Down(now) < 0.55f) return;
            foreach (var m in Near(center, 4f))
                if (Under(m.transform.position, m.Info.radius)) HurtMonster(m, 600f, axis, 2f);
        }
    }

    // Grates in the floor that hiss and then blow steam or fire on a timer.
    private class Vent : Part
    {
        private const float Hiss = 0.8f;
        private const float On = 2.2f;
        private const float Column = 4f;
        private ParticleSystem[] plumes;
        private AudioSource sound;
        private bool lastOn;
        private readonly List<Vector3> jets = new List<Vector3>();

        public override void Place()
        {
            base.Place();
            // Three jets across the cell, at −2.6, 0 and 2.6 m.
            for (int i = -1; i <= 1; i++) jets.Add(center + Across * i * 2.6f);
            reach = 6f;
        }

        // 0 quiet, 1 hissing, 2 blowing.
        private int Phase(double now)
        {
            // Covers the last 3 s of each spec.q period. With q = 10 the vent is quiet from 0 to 7
            // s, hisses from 7 to 7.8 s and blows from 7.8 to 10 s.
            float t = (float)((now / spec.q + spec.p) % 1d * spec.q);
            float quiet = spec.q - Hiss - On;
            if (t < quiet) return 0;
            if (t < quiet + Hiss) return 1;
            return 2;
        }

        /// <summary>
        /// Any nonzero spec.b counts as fire, including 2, whose plume is tinted blue.
        /// </summary>
        private Hazard Kind => spec.b != 0 ? Hazard.Fire : Hazard.Steam;

        public override void Build(Transform root)
        {
            Root(root, "Vent");
            var grate = MazeMeshes.Plain("Grate", new Color(0.12f, 0.1f, 0.09f), 0.3f, 0.6f, default);
            foreach (var jet in jets)
            {
                var at = jet;
                at.y = G != null ? G.Height(at.x, at.z) : at.y;
                Piece("Grate", MazeMeshes.Box(new Vector3(-0.6f, -0.02f, -0.6f), new Vector3(0.6f, 0.03f, 0.6f)), grate, at, Quaternion.identity);
            }
            // In silent mode the grates are built without plumes or sound, and Tick skips the
            // missing ones.
            if (Quiet) return;

            plumes = new ParticleSystem[jets.Count];
            var tint = spec.b == 0 ? new Color(0.92f, 0.92f, 0.95f, 0.5f)
                : spec.b == 1 ? new Color(1f, 0.55f, 0.2f, 0.9f)
                : new Color(0.5f, 0.75f, 1f, 0.8f);
            for (int i = 0; i < jets.Count; i++)
            {
                var go = new GameObject("Plume");
                go.transform.SetParent(body, false);
                go.transform.position = jets[i];
                go.transform.rotation = Quaternion.LookRotation(Vector3.up);
                var ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.startLifetime = 0.8f;
                main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 6.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
                main.startColor = tint;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 8f;
                shape.radius = 0.35f;
                var emission = ps.emission;
                emission.rateOverTime = 0f;
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = spec.b == 0 ? owner.smokeMaterial : owner.flameMaterial;
                ps.Play();
                plumes[i] = ps;
            }
            sound = MazeSound.Loop(spec.b == 0 ? "Steam_Hiss_Loop" : "Fire_Jet_Loop", body, 2f, 25f, 0.9f);
        }

        public override void Tick(double now, float dt)
        {
            int phase = Phase(now);
            if (plumes != null)
            {
                foreach (var plume in plumes)
                {
                    var emission = plume.emission;
                    // Only the emission rate changes, and the systems keep playing.
                    emission.rateOverTime = phase == 2 ? 70f : phase == 1 ? 6f : 0f;
                }
            }
            if (sound != null)
            {
                bool on = phase >= 1;
                sound.volume = phase == 2 ? 1f : 0.35f;
                if (on && !sound.isPlaying) sound.Play();
                else if (!on && sound.isPlaying) sound.Stop();
            }
            if (phase == 2 && !lastOn && body != null)
                MazeSound.At(spec.b == 0 ? "Steam_Burst" : "Fire_Burst", center, 0.9f, 2f, 30f, 1f);
            lastOn = phase == 2;
        }

        public override void Asleep() { if (sound != null && sound.isPlaying) sound.Stop(); }

        private bool InJet(Vector3 feet, float radius)
        {
            foreach (var jet in jets)
                if (new Vector2(feet.x - jet.x, feet.z - jet.z).magnitude < 0.9f + radius && feet.y < jet.y + Column) return true;
            return false;
        }

        public override void Local(double now, ref Body player)
        {
            // 9 damage at most every 0.35 s, roughly 26 a second while in the blast.
            if (Phase(now) == 2 && InJet(player.feet, player.radius)) HurtPlayer(Kind, 9f, Vector3.zero, 0.35f);
        }

        public override void Monsters(double now)
        {
            if (Phase(now) != 2) return;
            foreach (var m in Near(center, 6f))
                if (InJet(m.transform.position, m.Info.radius)) HurtMonster(m, 12f, Vector3.up, 0.35f);
        }
    }

    // A tripwire hung with tins or bones that calls the monsters when it is touched.
    private class Chimes : Part
    {
        private Vector3 wire;

        public override bool Ready(double now) => S.state == 0;

        public override void Place()
        {
            base.Place();
            // The wire crosses the cell spec.p metres along Axis, 0.28 m up and 8 m wide.
            wire = center + Axis * spec.p;
            reach = 5f;
        }

        public override void Build(Transform root)
        {
            Root(root, "Tripwire");
            var left = wire + Across * 4f + Vector3.up * 0.28f;
            var right = wire - Across * 4f + Vector3.up * 0.28f;
            Piece("Wire", MazeMeshes.Box(new Vector3(-0.006f, -0.006f, 0f), new Vector3(0.006f, 0.006f, 1f)), MazeMeshes.Rope,
                left, Quaternion.LookRotation(right - left)).transform.localScale = new Vector3(1f, 1f, Vector3.Distance(left, right));
            // Bones in the ossuary zone, tins elsewhere.
            bool bones = L.ZoneAt(spec.x, spec.y) == MazeLayout.Zone.Ossuary;
            foreach (var end in new[] { left, right })
            {
                for (int i = 0; i < 4; i++)
                {
                    Piece(bones ? "Bone" : "Tin",
                        bones ? MazeMeshes.LongBone() : MazeMeshes.Box(new Vector3(-0.04f, 0f, -0.04f), new Vector3(0.04f, 0.12f, 0.04f)),
                        bones ? MazeMeshes.Bone : MazeMeshes.Rust,
                        end + Vector3.up * (0.4f + i * 0.25f) - Across * Mathf.Sign(Vector3.Dot(end - wire, Across)) * 0.1f,
                        Quaternion.Euler(0f, i * 40f, 90f));
                }
            }
        }

        public override void Tick(double now, float dt)
        {
            // Rearms 8 s after a trip.
            if (S.state != 0 && now - S.since > 8d) owner.Rest(spec.id, 0f);
        }

        public override void Local(double now, ref Body player)
        {
            // Touched when the feet come within 0.25 m of the wire's line and no higher than 0.58
            // m.
            if (Mathf.Abs(Vector3.Dot(player.feet - wire, Axis)) < 0.25f && player.feet.y < wire.y + 0.3f && Ready(now))
                owner.Trip(spec.id);
        }

        public override void Changed(State was, State now)
        {
            if (was.state == 0 && now.state != 0 && body != null)
            {
                MazeSound.At(L.ZoneAt(spec.x, spec.y) == MazeLayout.Zone.Ossuary ? "Bone_Chimes"
                    : MazeSound.Has("Tin_Cans_Rattle") ? "Tin_Cans_Rattle" : "Bone_Chimes", wire + Vector3.up, 1f, 6f, 90f, 1f);
                // Only the authoritative side makes monsters within 65 m hear it.
                if (owner.Authority) Monster.Hear(wire, 65f);
            }
        }
    }

    // Iron jaws hidden under leaves. Struggle to get free.
    private class BearTrap : Part
    {
        /// <summary>
        /// Seconds the player is held before three struggles are enough.
        /// </summary>
        private const float Hold = 3.5f;
        private Transform jawA;
        private Transform jawB;
        private int struggles;
        /// <summary>
        /// When the trap last caught the local player. −99 means it holds no one.
        /// </summary>
        private float caughtAt = -99f;

        public override bool Ready(double now) => S.state == 0;

        public override void Place()
        {
            base.Place();
            // Shifted in hundredths of a metre, as the saw and the mud are.
            center += new Vector3(spec.a * 0.01f, 0f, spec.b * 0.01f);
            center.y = G != null ? G.Height(center.x, center.z) : 0f;
            reach = 2f;
        }

        public override void Build(Transform root)
        {
            Root(root, "BearTrap");
            Piece("Base", MazeMeshes.Box(new Vector3(-0.2f, 0f, -0.2f), new Vector3(0.2f, 0.03f, 0.2f)), MazeMeshes.Rust, center, Quaternion.identity);
            jawA = Piece("Jaw", MazeMeshes.Arc(0f, 180f, 0.32f, 0.03f, 0.12f), MazeMeshes.Rust, center, Quaternion.identity).transform;
            jawB = Piece("Jaw", MazeMeshes.Arc(180f, 360f, 0.32f, 0.03f, 0.12f), MazeMeshes.Rust, center, Quaternion.identity).transform;
            // Leaf litter placed with the local random, so its layout differs between clients.
            if (owner.vineMaterial != null)
            {
                for (int i = 0; i < 3; i++)
                {
                    Piece("Leaves", MazeMeshes.Box(new Vector3(-0.3f, 0f, -0.3f), new Vector3(0.3f, 0.01f, 0.3f)),
                        MazeMeshes.Plain("Litter", new Color(0.32f, 0.26f, 0.15f), 0.1f, 0f, default),
                        center + new Vector3(Random.Range(-0.2f, 0.2f), 0.04f + i * 0.005f, Random.Range(-0.2f, 0.2f)),
                        Quaternion.Euler(0f, i * 50f, 0f));
                }
            }
        }

        public override void Tick(double now, float dt)
        {
            bool shut = S.state != 0;
            if (jawA != null)
            {
                // Closed jaws fold 80° toward each other.
                jawA.localRotation = Quaternion.Euler(shut ? -80f : 0f, 0f, 0f);
                jawB.localRotation = Quaternion.Euler(shut ? 80f : 0f, 0f, 0f);
            }
        }

        public override void Local(double now, ref Body player)
        {
            var controller = player.controller;
            // The player stays held while within 1 m of the trap, for up to 10.5 s, until freed.
            if (Time.time - caughtAt < 10.5f && struggles < 6 && (player.feet - center).sqrMagnitude < 1f)
            {
                controller.Held = true;
                if (owner.InteractPressed || (Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame))
                {
                    struggles++;
                    MazeSound.At("Metal_Creak", center, 0.7f, 1f, 12f, 1f);
                }
                // Freed after 3.5 s with three struggles, or at once with six. Three presses in
                // the first second free the player at 3.5 s.
                if ((Time.time - caughtAt > Hold && struggles >= 3) || struggles >= 6)
                {
                    controller.Held = false;
                    caughtAt = -99f;
                    MazeSound.At("Bear_Trap_Open", center, 0.9f, 1f, 15f, 1f);
                }
                return;
            }
            // Releases the hold if the player left the trap's reach or the 10.5 s ran out.
            if (controller.Held && caughtAt > -50f) controller.Held = false;
            var off = player.feet - center;
            off.y = 0f;
            // Catches a grounded player within 0.45 m. Nothing in this class rests it, so it snaps
            // only once.
            if (S.state == 0 && off.magnitude < 0.45f && player.grounded)
            {
                caughtAt = Time.time;
                struggles = 0;
                owner.Trip(spec.id);
                // An every of 0 lets the bite through regardless of the last hurt.
                HurtPlayer(Hazard.Trap, 20f, Vector3.zero, 0f);
                owner.Noise(center, 30f);
            }
        }

        public override void Monsters(double now)
        {
            if (S.state != 0) return;
            foreach (var m in Near(center, 1f))
            {
                // Only the first monster found is hurt, and it trips the trap.
                HurtMonster(m, 45f, Vector3.up, 2f);
                owner.TripByMonster(spec.id);
                return;
            }
        }

        public override void Changed(State was, State now)
        {
            if (was.state == 0 && now.state != 0 && body != null) MazeSound.At("Bear_Trap_Snap", center, 1f, 2f, 35f, 1f);
        }
    }

    // Puffballs that burst into a choking cloud when touched or struck, and grow back.
    private class Spores : Part
    {
        /// <summary>
        /// The cloud lasts 7 s, the puffballs grow back over 40 s, and the cloud reaches 3.5 m.
        /// </summary>
        private const float Cloud = 7f;
        private const float Regrow = 40f;
        private const float Radius = 3.5f;
        private GameObject clump;
        private ParticleSystem haze;
        private float coughAt;

        public override bool Ready(double now) => S.state == 0;

        public override void Place()
        {
            base.Place();
            center += new Vector3(spec.a * 0.01f, 0f, spec.b * 0.01f);
            center.y = G != null ? G.Height(center.x, center.z) : 0f;
            reach = 6f;
        }

        public override void Build(Transform root)
        {
            Root(root, "Puffballs");
            clump = Piece("Clump", MazeMeshes.Puffballs(), MazeMeshes.Puffball, center, Quaternion.Euler(0f, spec.id * 47f % 360f, 0f));
        }

        public override void Tick(double now, float dt)
        {
            var s = S;
            if (s.state != 0 && now - s.since > Regrow) owner.Rest(spec.id, 0f);
            // Grows from 0.1 to 1, so 20 s after bursting the clump is at 0.55.
            if (clump != null)
                clump.transform.localScale = Vector3.one * (s.state == 0 ? 1f : Mathf.Clamp01((float)(now - s.since) / Regrow) * 0.9f + 0.1f);
        }

        /// <summary>
        /// The cloud exists only during the first 7 s after a burst.
        /// </summary>
        private bool InCloud(double now, Vector3 p)
            => S.state != 0 && now - S.since < Cloud && (p - center).sqrMagnitude < Radius * Radius;

        public override void Local(double now, ref Body player)
        {
            // Coming within 2.2 m bursts it.
            if (S.state == 0 && (player.feet - center).sqrMagnitude < 4.84f) owner.Trip(spec.id);
            // Tested 1 m above the feet, dealing 3 damage at most every half second.
            if (InCloud(now, player.feet + Vector3.up))
            {
                HurtPlayer(Hazard.Spores, 3f, Vector3.zero, 0.5f);
                SporeVeil.Breathe(0.7f);
                // Coughs every 1.2 to 2.2 s, and each cough is heard by monsters within 25 m.
                if (Time.time > coughAt)
                {
                    coughAt = Time.time + Random.Range(1.2f, 2.2f);
                    MazeSound.Here(MazeSound.Has("Cough_M") && Random.value < 0.5f ? "Cough_M" : "Cough_F", 0.8f, 1f);
                    owner.Noise(player.feet, 25f);
                }
            }
        }

        public override float Struck(Vector3 eye, Vector3 forward, float reach, Tool.Kind tool, float damage)
        {
            // A blow that comes near bursts it, and it absorbs no work.
            if (S.state == 0 && (center - eye).magnitude < reach + 1.5f) owner.Trip(spec.id);
            return 0f;
        }

        public override void Changed(State was, State now)
        {
            if (was.state == 0 && now.state != 0 && body != null)
            {
                MazeSound.At("Spore_Puff", center, 1f, 2f, 25f, 1f);
                Puff(center + Vector3.up * 0.4f, new Color(0.62f, 0.66f, 0.32f, 0.55f), 90, 1.6f, 2.2f, 7f);
            }
        }
    }

    // A patch of mud that slows the player down.
    private class Mud : Part
    {
        private float radius;
        private float stepAt;

        public override void Place()
        {
            base.Place();
            center += new Vector3(spec.a * 0.01f, 0f, spec.b * 0.01f);
            center.y = G != null ? G.Height(center.x, center.z) : 0f;
            // spec.q is the patch radius.
            radius = spec.q;
            reach = radius + 1f;
        }

        public override void Build(Transform root)
        {
            Root(root, "Mud");
            Piece("Mud", MazeMeshes.Arc(0f, 360f, radius * 0.5f, radius, 0.02f),
                MazeMeshes.Plain("Mud", new Color(0.16f, 0.12f, 0.08f), 0.85f, 0f, default),
                center + Vector3.up * 0.01f, Quaternion.identity).GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        public override void Local(double now, ref Body player)
        {
            var controller = player.controller;
            var off = player.feet - center;
            off.y = 0f;
            // In the mud when inside the radius horizontally and no more than 1 m above it.
            bool inMud = off.magnitude < radius && player.feet.y < center.y + 1f;
            float target = inMud ? 0.42f : 1f;
            // Slows toward 0.42 at 1.5 a second, taking about 0.39 s from 1, and recovers toward 1
            // at 4 a second, taking about 0.15 s. Once back at 1 outside the patch it stops
            // writing.
            if (inMud || controller.Hindrance < 1f)
                controller.Hindrance = Mathf.MoveTowards(controller.Hindrance, target, Time.deltaTime * (inMud ? 1.5f : 4f));
            // Squelches every 0.45 s while the player moves faster than 0.4.
            if (inMud && controller.HorizontalSpeed > 0.4f && Time.time > stepAt)
            {
                stepAt = Time.time + 0.45f;
                MazeSound.At("Mud_Squelch", player.feet, 0.6f, 1f, 12f, 1f);
            }
        }
    }
}
