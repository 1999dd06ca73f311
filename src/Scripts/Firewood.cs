/*
 * Keeps track of the choppable trees in the current maze seed. It animates their fall, breaks them
 * into logs and lets the local player gather those logs by walking over them. Trees register
 * through the static Add as they spawn. Strike finds the aimed tree, shows the blow through Bite,
 * and either applies the stroke through Chopped or sends it to the server. When a tree's yaw is
 * set, Fell picks open ground and queues it in moving; Move swings it down and Split replaces it
 * with log objects. Trees and dropped piles each keep a bitmask of taken logs, which the authority
 * checks in Gathered and broadcasts. Received or restored state waits in pending until the builder
 * reaches the matching seed.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Firewood: trees that take several hatchet strokes to fell, fall along their lean into open
/// ground, and split into logs where they lie. Walking over a log picks it up, up to a carry
/// limit; on death the carried logs are dropped as a pile. The authority checks strokes and
/// pickups and shares tree and pile state with everyone; the state is also saved per seed.
/// </summary>
public class Firewood : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component; the
    /// static Add needs it to register trees, and without it spawns are ignored.
    /// </summary>
    public static Firewood Instance { get; private set; }

    /// <summary>The most to carry.</summary>
    public const int Carry = 10;
    /// <summary>Below this a heap id names a tree; at or above it, it names a dropped pile.</summary>
    public const int PileBase = 65536;
    /// <summary>The most one stroke takes; a client's stroke is capped by this.</summary>
    public const float MaxChop = 6f;

    /// <summary>
    /// Horizontal distance at which the player's feet reach a log; Touches compares it squared.
    /// </summary>
    private const float TouchRadius = 0.9f;
    /// <summary>
    /// Seconds a landed tree stays whole before Move calls Split on it.
    /// </summary>
    private const float LieSeconds = 1.3f;
    /// <summary>
    /// Passed with the tree's base to MazeMachines.Noise on every hatchet stroke.
    /// </summary>
    private const float ChopNoise = 24f;
    /// <summary>
    /// Drives the hinged-fall acceleration in Move.
    /// </summary>
    private const float Gravity = 9.81f;
    /// <summary>
    /// Base radius of the generated log mesh; each of its eight sides is scaled by 0.85 to 1.15 of
    /// it.
    /// </summary>
    private const float LogRadius = 0.085f;

    [SerializeField] private Material bark;
    [SerializeField] private Material cut;
    [SerializeField] private Material chipMaterial;
    [SerializeField] private Material leafMaterial;
    [SerializeField] private Material dustMaterial;
    /// <summary>
    /// Play picks one clip at random from each array; a missing or empty array plays nothing.
    /// </summary>
    [SerializeField] private AudioClip[] chops;
    [SerializeField] private AudioClip[] creaks;
    [SerializeField] private AudioClip[] falls;
    [SerializeField] private AudioClip[] picks;
    /// <summary>
    /// Player and network are looked up in the scene in Awake when left unassigned.
    /// </summary>
    [SerializeField] private FirstPersonController player;
    [SerializeField] private HubNetwork network;

    /// <summary>
    /// Wire and save form of one tree: id is its index in trees, taken is its log bitmask, left is
    /// the chopping still needed and yaw is NaN while it stands.
    /// </summary>
    public struct TreeState
    {
        public int id;
        public int taken;
        public float left;
        public float yaw;
    }
    /// <summary>
    /// Wire and save form of one dropped pile, whose id is at or above PileBase.
    /// </summary>
    public struct PileState
    {
        public int id;
        public int count;
        public int taken;
        public Vector3 at;
    }

    /// <summary>
    /// Runtime record of one registered tree; id equals its index in trees and is the key that
    /// strokes, pickups, messages and saves use.
    /// </summary>
    private class Tree
    {
        public int id;
        public GameObject body;
        public CapsuleCollider trunk;
        /// <summary>
        /// Rotation at registration; every shake and fall pose is applied on top of it.
        /// </summary>
        public Quaternion upright;
        /// <summary>
        /// Base position at registration, the pivot of the fall and the origin of reach checks.
        /// </summary>
        public Vector3 root;
        public float height;
        public float radius;
        /// <summary>
        /// Starting amount of chopping; left counts down from it, and left below it marks the tree
        /// as changed for Tell and Save.
        /// </summary>
        public float toughness;
        /// <summary>
        /// Number of logs the tree splits into, kept between 3 and 7 so the taken bits fit in one
        /// byte.
        /// </summary>
        public int logs;
        /// <summary>
        /// Dead wood gives less toughness, fewer logs and sheds no leaves.
        /// </summary>
        public bool dead;
        /// <summary>
        /// Chopping still needed; reaching zero is what lets Chopped set the fall yaw.
        /// </summary>
        public float left;
        /// <summary>One bit per log taken.</summary>
        public int taken;
        /// <summary>Yaw the tree falls towards; NaN while it stands.</summary>
        public float yaw = float.NaN;
        public bool Felled
        {
            // Felled depends on yaw alone: a client lowers left on its own strokes, but the tree
            // only counts as down once the authority's yaw arrives.
            get { return !float.IsNaN(yaw); }
        }
        // Fall angle in degrees; -1 while standing.
        public float angle = -1f;
        /// <summary>Seconds the tree has been down; -1 until it first reaches its rest.</summary>
        public float down = -1f;
        /// <summary>
        /// Shake amplitude, time and tilt axis of the last stroke, read by Move while the tree
        /// stands.
        /// </summary>
        public float shake;
        public float shakeAt;
        public Vector3 shakeAxis;
        /// <summary>
        /// Angular speed of the fall in degrees per second; it turns negative on a bounce.
        /// </summary>
        public float spin;
        /// <summary>
        /// Angle at which the fall stops, 86 on clear ground, otherwise 20 to 86 degrees.
        /// </summary>
        public float rest;
        /// <summary>
        /// Horizontal fall direction chosen by Fell from the lean and the free ground.
        /// </summary>
        public Vector3 way;
        /// <summary>
        /// Set when a bounce is slow enough to settle; after it Move only counts time on the
        /// ground.
        /// </summary>
        public bool landed;
        /// <summary>
        /// Log objects created by Split; null until then, and a non-null value also keeps Fell and
        /// Split from running twice.
        /// </summary>
        public GameObject[] pieces;
    }

    /// <summary>
    /// A heap of logs dropped on death; its pieces exist only where Shows holds.
    /// </summary>
    private class Pile
    {
        public int id;
        public int count;
        /// <summary>
        /// One bit per log taken, up to Carry bits, sent as a ushort.
        /// </summary>
        public int taken;
        public Vector3 at;
        public GameObject[] pieces;
    }

    /// <summary>For one seed: which trees are cut or felled, which logs are taken, and the piles.</summary>
    [System.Serializable]
    public class Saved
    {
        /// <summary>
        /// int.MinValue means nothing was saved, and Restore then does nothing.
        /// </summary>
        public int seed = int.MinValue;
        /// <summary>
        /// The four tree lists are parallel: entry i of trees, taken, left and yaw describe one
        /// tree, and Restore reads only as far as the shortest list.
        /// </summary>
        public List<int> trees = new List<int>();
        public List<int> taken = new List<int>();
        public List<float> left = new List<float>();
        public List<float> yaw = new List<float>();
        /// <summary>
        /// Same layout for piles across piles, pileCount, pileTaken and pileAt.
        /// </summary>
        public List<int> piles = new List<int>();
        public List<int> pileCount = new List<int>();
        public List<int> pileTaken = new List<int>();
        public List<Vector3> pileAt = new List<Vector3>();
    }

    /// <summary>
    /// Seed of the trees now registered; int.MinValue until the first Begin.
    /// </summary>
    private int seed = int.MinValue;
    /// <summary>
    /// Indexed by tree id, in registration order.
    /// </summary>
    private readonly List<Tree> trees = new List<Tree>();
    /// <summary>
    /// Trees that are shaking or falling; Update steps each through Move and drops it once Move
    /// returns false.
    /// </summary>
    private readonly List<Tree> moving = new List<Tree>();
    /// <summary>
    /// Trees already split into logs, scanned by Touch for pickups and cleared by Begin.
    /// </summary>
    private readonly List<Tree> lying = new List<Tree>();
    /// <summary>
    /// Dropped piles keyed by id.
    /// </summary>
    private readonly Dictionary<int, Pile> piles = new Dictionary<int, Pile>();
    /// <summary>
    /// Copies of picked-up logs flying to the player: the copy's transform, where it started and
    /// when.
    /// </summary>
    private readonly List<(Transform t, Vector3 from, float start)> flying = new List<(Transform, Vector3, float)>();

    /// <summary>
    /// Built only where Shows holds, so on a dedicated server this stays null, as do the particles
    /// and voice.
    /// </summary>
    private Mesh[] logMeshes;
    private ParticleSystem chips;
    private ParticleSystem leaves;
    private ParticleSystem dust;
    private AudioSource voice;
    private MazeBuilder builder;
    private NightDeath death;
    private HeadBob headBob;
    /// <summary>
    /// Death state of the previous frame, so the carried logs drop once, on the frame death begins.
    /// </summary>
    private bool wasDead;
    /// <summary>
    /// Connection state of the previous frame, used to notice joining.
    /// </summary>
    private bool wasOnline;
    /// <summary>
    /// Next id for a pile dropped here; Apply raises it past ids heard from the server.
    /// </summary>
    private int nextPile = PileBase;

    /// <summary>
    /// Seed of the last state request and the seed whose full Woods reply has arrived; Update keeps
    /// asking until heard matches seed.
    /// </summary>
    private int asked = int.MinValue;
    private int heard = int.MinValue;
    private float askedAt;
    /// <summary>
    /// State received or restored for a world not yet built, or for a seed not yet current;
    /// ApplyPending consumes it.
    /// </summary>
    private (int seed, List<TreeState> trees, List<PileState> piles) pending;
    /// <summary>
    /// Time of the last message; starting far back lets the first message through at once.
    /// </summary>
    private float saidAt = -100f;

    /// <summary>Raised with the carried total and the change, which may be negative.</summary>
    public event System.Action<int, int> Changed;
    public event System.Action<string> Said;
    /// <summary>
    /// Logs carried, kept within 0 to Carry and changed only through Set so that Changed fires.
    /// </summary>
    public int Carried { get; private set; }
    public int Seed
    {
        get { return seed; }
    }

    public Material Bark
    {
        get { return bark; }
    }
    public Material Cut
    {
        get { return cut; }
    }

    /// <summary>
    /// True only on a connected client; offline and on the server it is false.
    /// </summary>
    private bool Online
    {
        get { return network != null && network.Online && !network.IsServer; }
    }
    /// <summary>
    /// Offline play and the server both hold authority over strokes, pickups and drops.
    /// </summary>
    private bool Authority
    {
        get { return !Online; }
    }

    // A dedicated server draws and plays nothing; the rest of the state still runs there.
    private static bool Shows
    {
        get { return !NetConfig.IsServer; }
    }

    /// <summary>
    /// True once the builder has reached the seed tracked here; until then incoming state is held
    /// in pending.
    /// </summary>
    private bool Built
    {
        get { return builder != null && builder.Seed == seed && seed != int.MinValue; }
    }

    /// <summary>
    /// Each missing reference falls back to a scene search. A dedicated server returns before the
    /// meshes, audio and particles are made, so every visual path checks Shows first.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        builder = GetComponent<MazeBuilder>();
        if (builder == null)
        {
            builder = FindAnyObjectByType<MazeBuilder>();
        }
        if (player == null)
        {
            player = FindAnyObjectByType<FirstPersonController>();
        }
        if (network == null)
        {
            network = FindAnyObjectByType<HubNetwork>();
        }
        if (player != null)
        {
            death = player.GetComponent<NightDeath>();
            headBob = player.GetComponentInChildren<HeadBob>();
        }
        if (death == null)
        {
            death = FindAnyObjectByType<NightDeath>();
        }
        if (!Shows)
        {
            return;
        }
        // A few log shapes of different lengths, shared by every log.
        logMeshes = new[] { LogMesh(0.62f, 1), LogMesh(0.50f, 2), LogMesh(0.70f, 3) };
        // This source never plays itself; Play copies its distance, rolloff and mixer settings
        // onto each one-shot source.
        GameObject vg = new GameObject("FirewoodVoice");
        vg.transform.SetParent(transform, false);
        voice = vg.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.spatialBlend = 1f;
        voice.minDistance = 3f;
        voice.maxDistance = 60f;
        voice.rolloffMode = AudioRolloffMode.Logarithmic;
        voice.dopplerLevel = 0f;
        // The third argument is the gravity modifier: chips fall fast, leaves drift and dust rises
        // a little.
        chips = Particles("Chips", chipMaterial, 1.5f, 160);
        leaves = Particles("Leaves", leafMaterial, 0.12f, 300);
        dust = Particles("Dust", dustMaterial, -0.02f, 120);
    }

    private void OnDestroy()
    {
        // Only cleared if no other instance has taken its place.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>A colliding tree registers itself as it spawns; a new seed clears the old ones.</summary>
    public static void Add(int seed, GameObject body, CapsuleCollider trunk, float scale, bool dead)
    {
        // Trees spawned while no instance exists are not registered.
        Firewood firewood = Instance;
        if (firewood == null || body == null)
        {
            return;
        }
        // A tree from another seed means a new world, so Begin clears everything first and this
        // tree gets id 0.
        if (seed != firewood.seed)
        {
            firewood.Begin(seed);
        }
        // Height is at least 5 times scale above the base, raised to the highest renderer bound,
        // and never below 2.
        float top = body.transform.position.y + 5f * scale;
        foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>())
        {
            top = Mathf.Max(top, renderer.bounds.max.y);
        }
        // Without a trunk collider the radius falls back to 0.35.
        Tree tree = new Tree
        {
            id = firewood.trees.Count,
            body = body,
            trunk = trunk,
            upright = body.transform.rotation,
            root = body.transform.position,
            height = Mathf.Max(2f, top - body.transform.position.y),
            radius = trunk != null ? trunk.radius * scale : 0.35f,
            dead = dead
        };
        // The larger the tree, the tougher: four to eight strokes, dead wood a little softer.
        float girth = Mathf.InverseLerp(0.65f, 1.15f, scale);
        // Example: scale 0.9 gives girth 0.5, four to eight at half gives 6 strokes, or 4.2 for
        // dead wood; scales of 0.65 or less give 4, and 1.15 or more give 8.
        tree.toughness = Mathf.Round(Mathf.Lerp(4f, 8f, girth)) * (dead ? 0.7f : 1f);
        tree.left = tree.toughness;
        // Dead wood gives fewer logs.
        tree.logs = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(4f, 7f, girth) * (dead ? 0.75f : 1f)), 3, 7);
        // id was read from Count before the add, so it matches the tree's index.
        firewood.trees.Add(tree);
    }

    /// <summary>
    /// Destroys the logs of split trees and of piles, empties every list and restarts pile ids.
    /// Standing tree bodies and flying copies are not destroyed here, and pending is left for
    /// ApplyPending to check against the new seed.
    /// </summary>
    private void Begin(int newSeed)
    {
        foreach (Tree tree in lying)
        {
            Clear(tree.pieces);
        }
        foreach (Pile pile in piles.Values)
        {
            Clear(pile.pieces);
        }
        trees.Clear();
        moving.Clear();
        lying.Clear();
        piles.Clear();
        nextPile = PileBase;
        seed = newSeed;
    }

    /// <summary>
    /// Null entries are skipped, since a log may already be gone.
    /// </summary>
    private static void Clear(GameObject[] pieces)
    {
        if (pieces == null)
        {
            return;
        }
        foreach (GameObject piece in pieces)
        {
            if (piece != null)
            {
                Destroy(piece);
            }
        }
    }

    /// <summary>
    /// The seed switch runs before pending state is applied, so held state meets the new trees; a
    /// dedicated server returns before the animation, death-drop and pickup steps.
    /// </summary>
    private void Update()
    {
        // The builder names the seed before its trees spawn; the old trees go with the old seed.
        if (builder != null && builder.Seed != int.MinValue && builder.Seed == builder.Target && builder.Seed != seed)
        {
            // Switches only once the builder's seed has reached its target, so a seed still on its
            // way does not clear the woods.
            Begin(builder.Seed);
        }
        // Held state goes in as soon as the builder's seed matches.
        if (pending.trees != null && Built)
        {
            ApplyPending();
        }

        // A client asks for the state of the woods, again every five seconds until it is answered.
        bool online = Online;
        // Joining forgets earlier requests and replies, so the woods are asked for again.
        if (online && !wasOnline)
        {
            asked = heard = int.MinValue;
        }
        wasOnline = online;
        // Example: a request for the current seed sent 6 seconds ago with no Woods reply is sent
        // again. Unscaled time keeps the retry going while the game is paused.
        if (online && Built && heard != seed && (asked != seed || Time.unscaledTime - askedAt > 5f))
        {
            asked = seed;
            askedAt = Time.unscaledTime;
            SendWant();
        }

        if (!Shows)
        {
            return;
        }

        float dt = Time.deltaTime;
        // Walked backwards so RemoveAt does not skip the next tree.
        for (int index = moving.Count - 1; index >= 0; index--)
        {
            if (!Move(moving[index], dt))
            {
                moving.RemoveAt(index);
            }
        }
        Fly();

        if (player == null)
        {
            return;
        }
        bool dead = death != null && death.Dead;
        // Only on the frame death begins, and only with authority; an online client does not drop
        // here.
        if (dead && !wasDead && Authority && Carried > 0)
        {
            // On death the carried logs fall as a pile where the player was.
            Drop(player.transform.position, Carried);
            Set(0);
        }
        wasDead = dead;

        // Logs are picked up by walking over them.
        if (!dead && player.enabled)
        {
            Touch();
        }
    }

    /// <summary>
    /// Returns false when the tree needs no more frames, which removes it from moving. Three
    /// phases: a shake while standing (angle below zero), the fall until landed, then LieSeconds on
    /// the ground before Split.
    /// </summary>
    private bool Move(Tree tree, float dt)
    {
        if (tree.body == null)
        {
            return false;
        }
        if (tree.angle < 0f)
        {
            // A stroke landed: the tree shakes where it stands and settles.
            float since = Time.time - tree.shakeAt;
            // After 1.2 seconds the shake has died out, so the exact upright rotation is restored.
            if (since >= 1.2f)
            {
                tree.body.transform.rotation = tree.upright;
                return false;
            }
            // Example: shake 1 at 0.1 seconds gives 1 × exp(-0.5) × sin(2.6) × 1.6, about 0.5
            // degrees.
            float wobble = tree.shake * Mathf.Exp(-since * 5f) * Mathf.Sin(since * 26f) * 1.6f;
            tree.body.transform.rotation = Quaternion.AngleAxis(wobble, tree.shakeAxis) * tree.upright;
            return true;
        }
        if (!tree.landed)
        {
            // A hinged fall, stepped finely, bouncing off its resting angle until it settles.
            float c = Mathf.Max(tree.height * 0.75f, 1f);
            // Four substeps per frame, so at 60 frames a second each step is about 4 ms.
            int steps = 4;
            for (int step = 0; step < steps; step++)
            {
                float ds = dt / steps;
                // Angular acceleration is 1.5 g / c × sin(angle), turned into degrees. Example:
                // height 8 gives c 6, and at 30 degrees that is 1.23 rad/s², about 70 degrees/s².
                tree.spin += 1.5f * Gravity / c * Mathf.Sin(tree.angle * Mathf.Deg2Rad) * Mathf.Rad2Deg * ds;
                tree.angle += tree.spin * ds;
                // At the rest angle the tree is clamped, the crash plays once (down is still -1
                // the first time), and then it settles or bounces.
                if (tree.angle >= tree.rest)
                {
                    tree.angle = tree.rest;
                    if (tree.down < 0f)
                    {
                        Crash(tree);
                        tree.down = 0f;
                    }
                    // Example: striking the ground at 200 degrees/s bounces it back at 44; the
                    // next touch is likely under 25 and settles.
                    if (Mathf.Abs(tree.spin) < 25f)
                    {
                        tree.spin = 0f;
                        tree.landed = true;
                        break;
                    }
                    // Reversed at 22 percent of the speed, so each bounce is much smaller.
                    tree.spin = -tree.spin * 0.22f;
                }
            }
            Pose(tree);
            return true;
        }
        // Time on the ground counts from the landing.
        tree.down += dt;
        if (tree.down >= LieSeconds)
        {
            Split(tree);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The axis is up × way, so a positive angle tips the top toward way; with way forward the axis
    /// is right, and 90 degrees lays the top along forward.
    /// </summary>
    private void Pose(Tree tree)
    {
        Vector3 axis = Vector3.Cross(Vector3.up, tree.way);
        tree.body.transform.rotation = Quaternion.AngleAxis(tree.angle, axis) * tree.upright;
    }

    /// <summary>One stroke at the aimed tree; with the hatchet, power sets how much it takes.</summary>
    public bool Strike(Vector3 eye, Vector3 forward, float reach, Tool.Kind tool, float power)
    {
        // Returns true only when a hatchet stroke hits an aimed tree. The scythe is ignored
        // without a message; any other tool shows a throttled message.
        Tree tree = Aimed(eye, forward, reach);
        if (tree == null)
        {
            return false;
        }
        switch (tool)
        {
            case Tool.Kind.Hatchet:
                // Every stroke takes at least 0.2 and at most MaxChop.
                float amount = Mathf.Clamp(power, 0.2f, MaxChop);
                // Yaw points from the eye to the base, so a felled tree falls away from whoever
                // cut it.
                Vector3 toward = Flat(tree.root - eye);
                float yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                // The blow is shown on the striker's side at once, before any answer from the
                // authority.
                Bite(tree, eye, amount);
                MazeMachines machines = MazeMachines.Current;
                machines?.Noise(tree.root + Vector3.up, ChopNoise);
                if (Online)
                {
                    // A client lowers its own left at once, and the authority's TreeIs later
                    // overwrites it; the fall still waits for the authority's yaw.
                    tree.left -= amount;
                    SendChop(tree, amount, yaw);
                }
                else
                {
                    // With authority the stroke is applied directly, with the eye as where it came
                    // from.
                    Chopped(seed, tree.id, amount, yaw, eye);
                }
                return true;
            case Tool.Kind.Scythe:
                break;
            default:
                Say("деревья рубят только топором");
                break;
        }
        return false;
    }

    /// <summary>
    /// Picks the standing tree with the lowest score, the angle off aim plus 8 per unit of
    /// distance. A tree counts only within reach + 0.3 of its trunk surface, inside its aim cone,
    /// and with the eye between 1.2 below its base and its top.
    /// </summary>
    private Tree Aimed(Vector3 eye, Vector3 forward, float reach)
    {
        Tree best = null;
        float bestScore = float.MaxValue;
        Vector3 aim = Flat(forward);
        // Looking almost straight up or down leaves no horizontal aim, so no tree is hit.
        if (aim.sqrMagnitude < 0.01f)
        {
            return null;
        }
        foreach (Tree tree in trees)
        {
            if (tree.Felled || tree.body == null)
            {
                continue;
            }
            if (eye.y < tree.root.y - 1.2f || eye.y > tree.root.y + tree.height)
            {
                continue;
            }
            Vector3 toward = Flat(tree.root - eye);
            float distance = toward.magnitude - tree.radius;
            if (distance > reach + 0.3f)
            {
                continue;
            }
            // Example: a trunk of radius 0.4 at distance 1 widens the 30 degree cone by atan(0.4),
            // to about 51.8 degrees.
            float cone = 30f + Mathf.Atan2(tree.radius, Mathf.Max(distance, 0.1f)) * Mathf.Rad2Deg;
            float miss = Vector3.Angle(aim, toward);
            if (miss > cone)
            {
                continue;
            }
            // One unit of distance weighs as much as 8 degrees off aim.
            float score = miss + distance * 8f;
            if (score < bestScore)
            {
                best = tree;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>Only the feel of the blow: chips where it lands, a settling shake while the tree stands.</summary>
    private void Bite(Tree tree, Vector3 from, float power)
    {
        // Nothing is shown on a dedicated server or for a tree with no body.
        if (!Shows || tree.body == null)
        {
            return;
        }
        // The side faces the striker; a striker standing over the base gets forward instead.
        Vector3 side = Flat(from - tree.root);
        if (side.sqrMagnitude < 0.01f)
        {
            side = Vector3.forward;
        }
        side.Normalize();
        // The hit lands on the trunk surface toward the striker, 0.5 to 1.4 above the base; an eye
        // 1.7 above the base gives 1.2.
        Vector3 at = tree.root + side * tree.radius
            + Vector3.up * Mathf.Clamp(from.y - tree.root.y - 0.5f, 0.5f, 1.4f);
        // Volume rises from 0.75 at power 0.5 or less to 1 at power 1.5 or more.
        Play(chops, at, Mathf.Lerp(0.75f, 1f, Mathf.Clamp01(power - 0.5f)), Random.Range(0.92f, 1.06f));
        chips.transform.SetPositionAndRotation(at, Quaternion.LookRotation(side + Vector3.up * 0.35f));
        // Chip count is 12 + 8 × power, so power 1 gives 20.
        chips.Emit(new ParticleSystem.EmitParams { applyShapeToPosition = true }, Mathf.RoundToInt(12f + 8f * power));
        if (!tree.dead)
        {
            leaves.transform.SetPositionAndRotation(tree.root + Vector3.up * tree.height * 0.75f, Quaternion.identity);
            leaves.Emit(new ParticleSystem.EmitParams { applyShapeToPosition = true }, 5);
        }
        // Power 1 gives 0.85, and the 1.6 cap is reached at power 4.
        tree.shake = Mathf.Clamp(0.6f + 0.25f * power, 0.6f, 1.6f);
        tree.shakeAt = Time.time;
        // Tipped away from the blow.
        tree.shakeAxis = Vector3.Cross(Vector3.up, -side);
        // Only a standing tree is queued here; Move's shake branch handles it and returns it to
        // upright.
        if (tree.angle < 0f && !moving.Contains(tree))
        {
            moving.Add(tree);
        }
    }

    /// <summary>A stroke as the authority applies it; the result is broadcast to everyone.</summary>
    public void Chopped(int seed, int id, float amount, float yaw, Vector3 from)
    {
        // Rejects a wrong seed, an id out of range, a non-finite yaw, and any amount that is not
        // above zero; the negated comparison also rejects NaN.
        if (seed != this.seed || id < 0 || id >= trees.Count || !(amount > 0f) || !float.IsFinite(yaw))
        {
            return;
        }
        Tree tree = trees[id];
        // A stroke on a tree already down, or from too far away, does not count; any single
        // stroke is capped.
        if (tree.Felled || Flat(from - tree.root).magnitude > tree.radius + 7f)
        {
            return;
        }
        // Example: left 6 and an amount of 10 takes min(10, 6) = 6, leaving 0; left never goes
        // negative.
        tree.left = Mathf.Max(0f, tree.left - Mathf.Min(amount, MaxChop));
        if (tree.left <= 0f)
        {
            // Only the stroke that empties left sets the yaw, so the fall direction comes from
            // that striker's side.
            tree.yaw = yaw;
        }
        // A dedicated server keeps the felled state but does not animate it.
        if (Shows && tree.Felled)
        {
            Fell(tree, false);
        }
        // Sends the new state to everyone only when running as server.
        Broadcast(tree);
    }

    private void Fell(Tree tree, bool instant)
    {
        // Returns if the tree is already falling or already split.
        if (tree.angle >= 0f || tree.pieces != null)
        {
            return;
        }
        // Out of the way of its own rays.
        if (tree.trunk != null)
        {
            tree.trunk.enabled = false;
        }
        // Falls back to the lean if no direction gives any room.
        Vector3 way = Quaternion.Euler(0f, tree.yaw, 0f) * Vector3.forward;
        float room = -1f;
        // The lean itself, then fanning out to both sides in 15 degree steps up to 90.
        for (int attempt = 0; attempt <= 12; attempt++)
        {
            // Fan angles run 0, -15, +15, -30, +30 up to +90 at attempt 12.
            float fan = ((attempt + 1) / 2) * 15f * (attempt % 2 == 0 ? 1f : -1f);
            Vector3 candidate = Quaternion.Euler(0f, tree.yaw + fan, 0f) * Vector3.forward;
            float clear = Clearance(tree, candidate);
            // The first direction with 92 percent of the height clear wins at once.
            if (clear >= tree.height * 0.92f)
            {
                way = candidate;
                room = clear;
                break;
            }
            // Otherwise the roomiest so far is kept. It must beat the last by 0.5 to replace it,
            // so near ties go to angles closer to the lean; room starts at -1, so the lean itself
            // is always kept first.
            if (clear > room + 0.5f)
            {
                room = clear;
                way = candidate;
            }
        }
        // Example for the rest angle below: height 10 with room 5 gives asin(0.5) = 30 degrees,
        // and room 1 gives 5.7, raised to 20.
        tree.way = way;
        // Without clear ground the crown comes to rest against what it meets.
        tree.rest = room >= tree.height * 0.92f
            ? 86f : Mathf.Clamp(Mathf.Asin(Mathf.Clamp01(room / tree.height)) * Mathf.Rad2Deg, 20f, 86f);
        // Instant means a late reading: the tree goes straight to logs with no fall, sound or
        // dust.
        if (instant)
        {
            Split(tree);
        }
        else
        {
            // A small starting angle and spin make the sine term nonzero, so the fall begins.
            tree.angle = 1.5f;
            tree.spin = 4f;
            tree.down = -1f;
            tree.landed = false;
            Play(creaks, tree.root + Vector3.up * 1.5f, 1f, Random.Range(0.9f, 1.05f));
            if (!moving.Contains(tree))
            {
                moving.Add(tree);
            }
        }
    }

    /// <summary>How far along `way` the first solid obstacle stands, up to the tree's height.</summary>
    private float Clearance(Tree tree, Vector3 way)
    {
        // Casts 1.6 above the base. It ignores the tree's own trunk, any rigidbody, character
        // controllers, every capsule collider (trunks included), monsters and remote heroes, and
        // stops 0.3 short of what it meets.
        float room = tree.height;
        foreach (RaycastHit hit in Physics.RaycastAll(
            tree.root + Vector3.up * 1.6f, way, room, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            Collider collider = hit.collider;
            if (collider == tree.trunk || collider.attachedRigidbody != null || collider is CharacterController || collider is CapsuleCollider)
            {
                continue;
            }
            if (collider.GetComponentInParent<Monster>() != null || collider.GetComponentInParent<RemoteHero>() != null)
            {
                continue;
            }
            // RaycastAll returns hits in no set order, so the nearest is taken by a running
            // minimum.
            room = Mathf.Min(room, Mathf.Max(0f, hit.distance - 0.3f));
        }
        return room;
    }

    /// <summary>The landing: a crash sound, dust along the trunk, leaves, and a kick of the head nearby.</summary>
    private void Crash(Tree tree)
    {
        // Horizontal reach of the trunk at rest; height 10 at 86 degrees reaches about 9.98.
        float span = tree.height * Mathf.Sin(tree.rest * Mathf.Deg2Rad);
        Vector3 at = tree.root + tree.way * span * 0.7f + Vector3.up * 0.5f;
        Play(falls, at, 1f, Random.Range(0.92f, 1.04f));
        dust.transform.SetPositionAndRotation(tree.root + tree.way * span * 0.5f, Quaternion.LookRotation(tree.way));
        dust.Emit(new ParticleSystem.EmitParams { applyShapeToPosition = true }, 26);
        if (!tree.dead)
        {
            leaves.transform.SetPositionAndRotation(at + Vector3.up, Quaternion.identity);
            leaves.Emit(new ParticleSystem.EmitParams { applyShapeToPosition = true }, 60);
        }
        // The head kick falls from 0.35 at the impact to 0.05 at 18 units; there is none beyond.
        if (headBob != null && player != null)
        {
            float distance = Vector3.Distance(player.transform.position, at);
            if (distance < 18f)
            {
                headBob.Kick(Mathf.Lerp(0.35f, 0.05f, distance / 18f));
            }
        }
    }

    /// <summary>Breaks a down tree into its logs where it lies; logs already taken stay hidden.</summary>
    private void Split(Tree tree)
    {
        // Returns if already split, since Move and an instant Fell can both lead here.
        if (tree.pieces != null)
        {
            return;
        }
        // Logs cover 90 percent of the reach, and at least 1.2.
        float span = Mathf.Max(1.2f, tree.height * Mathf.Sin(tree.rest * Mathf.Deg2Rad) * 0.9f);
        if (tree.body != null)
        {
            // Dust and sound only after a real fall; an instant split leaves the angle at -1 and
            // landed false.
            if (tree.landed || tree.angle >= 0f)
            {
                dust.transform.SetPositionAndRotation(tree.root + tree.way * span * 0.5f, Quaternion.LookRotation(tree.way));
                dust.Emit(new ParticleSystem.EmitParams { applyShapeToPosition = true }, 18);
                Play(picks, tree.root + tree.way * span * 0.5f, 0.8f, 0.8f);
            }
            tree.body.SetActive(false);
        }
        // Seeded from the seed and the tree id, so every peer lays identical logs for the same
        // tree.
        System.Random random = new System.Random(seed * 7919 + tree.id);
        Vector3 across = Vector3.Cross(Vector3.up, tree.way);
        tree.pieces = new GameObject[tree.logs];
        for (int index = 0; index < tree.logs; index++)
        {
            // Example: 5 logs over span 6 sit at 1.14, 2.22, 3.3, 4.38 and 5.46 along the fall.
            float along = Mathf.Lerp(0.6f, span, (index + 0.5f) / tree.logs);
            // Each log is pushed up to 0.45 to either side of the fall line.
            Vector3 foot = tree.root + tree.way * along + across * (float)(random.NextDouble() - 0.5) * 0.9f;
            // Turned up to 35 degrees either way from the fall direction.
            float yaw = Mathf.Atan2(tree.way.x, tree.way.z) * Mathf.Rad2Deg + (float)(random.NextDouble() - 0.5) * 70f;
            tree.pieces[index] = Log(foot, yaw, random.Next(), "Log");
            // Bit index equals log index; logs taken before the split are created hidden.
            if ((tree.taken & (1 << index)) != 0)
            {
                tree.pieces[index].SetActive(false);
            }
        }
        if (!lying.Contains(tree))
        {
            lying.Add(tree);
        }
    }

    /// <summary>One log lying on the ground at a spot. Not a network object: every client lays the
    /// same logs from the same seed.</summary>
    private GameObject Log(Vector3 at, float yaw, int variant, string name)
    {
        // Resting height comes from Ground; the lift of 0.0765 is 0.9 × LogRadius.
        float ground = Ground(at);
        GameObject body = new GameObject(name);
        body.transform.SetParent(transform, false);
        // variant picks one of the three shared meshes.
        Mesh mesh = logMeshes[Mathf.Abs(variant) % logMeshes.Length];
        // Lifted so it rests on the ground, rolled about its length by the variant.
        body.transform.SetPositionAndRotation(
            new Vector3(at.x, ground + 0.0765f, at.z), Quaternion.Euler(0f, yaw, (variant & 7) * 45f));
        MeshFilter filter = body.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        MeshRenderer renderer = body.AddComponent<MeshRenderer>();
        // Material order follows the submeshes: bark for the wall, cut for the ends.
        renderer.sharedMaterials = new[] { bark, cut };
        return body;
    }

    /// <summary>
    /// Casts from 2.5 above down 6 units, ignoring triggers. A hit on a monster or character
    /// controller falls back to MazeGround's height rather than casting again, and with no
    /// MazeGround to the point's own height.
    /// </summary>
    private static float Ground(Vector3 at)
    {
        if (Physics.Raycast(at + Vector3.up * 2.5f, Vector3.down, out RaycastHit hit, 6f,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) && hit.collider.GetComponentInParent<Monster>() == null
            && !(hit.collider is CharacterController))
        {
            return hit.point.y;
        }
        // Otherwise the height of the ground itself.
        return MazeGround.Current != null ? MazeGround.Current.Height(at.x, at.z) : at.y;
    }

    /// <summary>
    /// Trees farther than their height + 2 and piles beyond 4 are skipped before any log is
    /// checked. A refused Take, which happens when carrying the most, ends the whole scan for this
    /// frame.
    /// </summary>
    private void Touch()
    {
        Vector3 feet = player.transform.position;
        foreach (Tree tree in lying)
        {
            if (Flat(tree.root - feet).magnitude > tree.height + 2f)
            {
                continue;
            }
            // Lying trees always have pieces, since Split fills them before adding the tree to
            // lying.
            for (int index = 0; index < tree.pieces.Length; index++)
            {
                if ((tree.taken & (1 << index)) == 0 && Touches(tree.pieces[index], feet))
                {
                    if (!Take(tree.id, index, tree.pieces[index]))
                    {
                        return;
                    }
                }
            }
        }
        foreach (Pile pile in piles.Values)
        {
            if (pile.pieces == null || Flat(pile.at - feet).magnitude > 4f)
            {
                continue;
            }
            for (int index = 0; index < pile.pieces.Length; index++)
            {
                if ((pile.taken & (1 << index)) == 0 && Touches(pile.pieces[index], feet))
                {
                    if (!Take(pile.id, index, pile.pieces[index]))
                    {
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Hidden or destroyed logs never touch. Otherwise within 1.6 vertically and TouchRadius
    /// horizontally.
    /// </summary>
    private static bool Touches(GameObject log, Vector3 feet)
    {
        if (log == null || !log.activeSelf)
        {
            return false;
        }
        Vector3 delta = log.transform.position - feet;
        return Mathf.Abs(delta.y) < 1.6f && Flat(delta).sqrMagnitude < TouchRadius * TouchRadius;
    }

    /// <summary>This client's pickup of one log; online the authority is told through Gather.</summary>
    private bool Take(int heap, int log, GameObject piece)
    {
        // Returns false only when already carrying the most, which stops Touch.
        if (Carried >= Carry)
        {
            Say("больше не унести: неси дрова в очаг");
            return false;
        }
        // The log is marked and counted here at once; online, the authority is told only
        // afterwards.
        Mark(heap, log, true);
        Set(Carried + 1);
        Play(picks, piece.transform.position, 0.9f, Random.Range(0.95f, 1.1f));
        // The flying copy is made while the original is still visible, then the original is
        // hidden.
        GameObject flown = Instantiate(piece, transform);
        flown.SetActive(true);
        flying.Add((flown.transform, flown.transform.position, Time.time));
        // Hidden where it lay.
        piece.SetActive(false);
        if (Online)
        {
            SendGather(heap, log);
        }
        return true;
    }

    /// <summary>
    /// Each copy flies for 0.25 seconds, eased by progress squared, arcing up to 0.35 at mid-flight
    /// and shrinking to 40 percent, then is destroyed; with no player it heads to the origin.
    /// </summary>
    private void Fly()
    {
        Vector3 to = player != null ? player.transform.position + Vector3.up * 1.1f : Vector3.zero;
        for (int index = flying.Count - 1; index >= 0; index--)
        {
            (Transform t, Vector3 from, float start) = flying[index];
            float progress = (Time.time - start) / 0.25f;
            if (t == null || progress >= 1f)
            {
                if (t != null)
                {
                    Destroy(t.gameObject);
                }
                flying.RemoveAt(index);
                continue;
            }
            t.position = Vector3.Lerp(from, to, progress * progress) + Vector3.up * Mathf.Sin(progress * Mathf.PI) * 0.35f;
            t.localScale = Vector3.one * (1f - progress * 0.6f);
        }
    }

    /// <summary>
    /// Sets or clears one bit in a tree's or pile's taken mask and shows or hides the matching log;
    /// an unknown heap is ignored.
    /// </summary>
    private void Mark(int heap, int log, bool takenFlag)
    {
        if (heap < PileBase)
        {
            if (heap < 0 || heap >= trees.Count)
            {
                return;
            }
            Tree tree = trees[heap];
            tree.taken = takenFlag ? tree.taken | (1 << log) : tree.taken & ~(1 << log);
            if (tree.pieces != null && log < tree.pieces.Length && tree.pieces[log] != null)
            {
                tree.pieces[log].SetActive(!takenFlag);
            }
        }
        else if (piles.TryGetValue(heap, out Pile pile))
        {
            pile.taken = takenFlag ? pile.taken | (1 << log) : pile.taken & ~(1 << log);
            if (pile.pieces != null && log < pile.pieces.Length && pile.pieces[log] != null)
            {
                pile.pieces[log].SetActive(!takenFlag);
            }
        }
    }

    /// <summary>A client asking to take a log, checked by the authority: the log must exist, be
    /// untaken and lie near the one asking.</summary>
    public bool Gathered(int seed, int heap, int log, Vector3 from)
    {
        // Returns true and broadcasts only when the pickup is accepted.
        if (seed != this.seed || log < 0)
        {
            return false;
        }
        if (heap < PileBase)
        {
            if (heap < 0 || heap >= trees.Count)
            {
                return false;
            }
            Tree tree = trees[heap];
            // Example reach: a tree of height 8 accepts pickups from up to max(8, 10) + 6 = 16
            // units from its base.
            if (!tree.Felled || log >= tree.logs || (tree.taken & (1 << log)) != 0 ||
                Flat(from - tree.root).magnitude > Mathf.Max(tree.height, 10f) + 6f)
            {
                return false;
            }
            // Set here as well, because Mark is only called where logs are shown; setting the bit
            // twice changes nothing.
            tree.taken |= 1 << log;
            if (Shows)
            {
                Mark(heap, log, true);
            }
            Broadcast(tree);
            return true;
        }
        // Piles accept pickups from up to 6 units from where they lie.
        if (!piles.TryGetValue(heap, out Pile pile) || log >= pile.count || (pile.taken & (1 << log)) != 0 ||
            Flat(from - pile.at).magnitude > 6f)
        {
            return false;
        }
        pile.taken |= 1 << log;
        if (Shows)
        {
            Mark(heap, log, true);
        }
        Broadcast(pile);
        return true;
    }

    /// <summary>Lays a pile of logs at a spot, such as where a carrier died.</summary>
    public void Drop(Vector3 at, int count)
    {
        // Negative counts become 0 and large ones Carry; nothing is dropped for 0 or a non-finite
        // spot.
        count = Mathf.Clamp(count, 0, Carry);
        if (count == 0 || !Wire.Finite(at))
        {
            return;
        }
        // Ids come from nextPile, starting at PileBase, so they never clash with tree ids.
        Pile pile = new Pile { id = nextPile++, count = count, at = at };
        piles[pile.id] = pile;
        Lay(pile);
        Broadcast(pile);
    }

    /// <summary>
    /// Does nothing on a dedicated server or for a pile already laid. Seeded from the pile id and
    /// the seed, so every peer lays the same pile.
    /// </summary>
    private void Lay(Pile pile)
    {
        if (!Shows || pile.pieces != null)
        {
            return;
        }
        System.Random random = new System.Random(pile.id * 31 + seed);
        pile.pieces = new GameObject[pile.count];
        for (int index = 0; index < pile.count; index++)
        {
            // A spiral rather than a blob, so every log can be walked onto.
            float around = index * 2.4f;
            // Logs turn 2.4 radians each and move outward with the square root of the index; index
            // 4 sits at 9.6 radians, 0.59 from the centre.
            float reach = 0.15f + 0.22f * Mathf.Sqrt(index);
            Vector3 foot = pile.at + new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around)) * reach;
            pile.pieces[index] = Log(foot, (float)random.NextDouble() * 360f, random.Next(), "DroppedLog");
            if ((pile.taken & (1 << index)) != 0)
            {
                pile.pieces[index].SetActive(false);
            }
        }
    }

    /// <summary>Logs this client burned at the hearth.</summary>
    public void Spend(int count)
    {
        // Carried never goes below zero.
        Set(Mathf.Max(0, Carried - count));
    }

    /// <summary>
    /// Clamps to 0..Carry and raises Changed only on a real change; the change is signed, so
    /// dropping 7 logs reports 0 and -7.
    /// </summary>
    private void Set(int count)
    {
        count = Mathf.Clamp(count, 0, Carry);
        if (count == Carried)
        {
            return;
        }
        int change = count - Carried;
        Carried = count;
        Changed?.Invoke(Carried, change);
    }

    /// <summary>
    /// Drops any message within 2.5 seconds of the last one.
    /// </summary>
    private void Say(string text)
    {
        if (Time.time - saidAt < 2.5f)
        {
            return;
        }
        saidAt = Time.time;
        Said?.Invoke(text);
    }

    // --- Multiplayer -------------------------------------------------------

    private void SendWant()
    {
        // Asks the server for the woods of this seed.
        using (FastBufferWriter w = Wire.Begin(Wire.Msg.WantWood, 8))
        {
            w.WriteValueSafe(in seed);
            network.Send(w);
        }
    }

    /// <summary>
    /// The id goes out as a ushort; the amount is sent as struck, and the authority caps it again
    /// in Chopped.
    /// </summary>
    private void SendChop(Tree tree, float amount, float yaw)
    {
        using (FastBufferWriter w = Wire.Begin(Wire.Msg.Chop, 24))
        {
            w.WriteValueSafe(in seed);
            ushort id = (ushort)tree.id;
            w.WriteValueSafe(in id);
            w.WriteValueSafe(in amount);
            w.WriteValueSafe(in yaw);
            network.Send(w);
        }
    }

    /// <summary>
    /// The log index goes out as a byte.
    /// </summary>
    private void SendGather(int heap, int log)
    {
        using (FastBufferWriter w = Wire.Begin(Wire.Msg.Gather, 16))
        {
            w.WriteValueSafe(in seed);
            w.WriteValueSafe(in heap);
            byte index = (byte)log;
            w.WriteValueSafe(in index);
            network.Send(w);
        }
    }

    /// <summary>
    /// Layout: id as ushort, left, yaw, taken as byte; ReadTree must read in the same order.
    /// </summary>
    private static void WriteTree(FastBufferWriter w, Tree tree)
    {
        ushort id = (ushort)tree.id;
        w.WriteValueSafe(in id);
        w.WriteValueSafe(in tree.left);
        w.WriteValueSafe(in tree.yaw);
        byte taken = (byte)tree.taken;
        w.WriteValueSafe(in taken);
    }

    /// <summary>
    /// Layout: id, position, count as byte, taken as ushort, matching ReadPile.
    /// </summary>
    private static void WritePile(FastBufferWriter w, Pile pile)
    {
        w.WriteValueSafe(in pile.id);
        w.WriteValueSafe(in pile.at);
        byte count = (byte)pile.count;
        w.WriteValueSafe(in count);
        ushort taken = (ushort)pile.taken;
        w.WriteValueSafe(in taken);
    }

    /// <summary>
    /// Reads the WriteTree layout in its order.
    /// </summary>
    private static TreeState ReadTree(FastBufferReader r)
    {
        ushort id;
        r.ReadValueSafe(out id);
        float left;
        r.ReadValueSafe(out left);
        float yaw;
        r.ReadValueSafe(out yaw);
        byte taken;
        r.ReadValueSafe(out taken);
        return new TreeState { id = id, left = left, yaw = yaw, taken = taken };
    }

    /// <summary>
    /// Reads the WritePile layout in its order.
    /// </summary>
    private static PileState ReadPile(FastBufferReader r)
    {
        int id;
        r.ReadValueSafe(out id);
        Vector3 at;
        r.ReadValueSafe(out at);
        byte count;
        r.ReadValueSafe(out count);
        ushort taken;
        r.ReadValueSafe(out taken);
        return new PileState { id = id, at = at, count = count, taken = taken };
    }

    /// <summary>
    /// Only the server sends; the seed leads so a client can hold state for a world it has not
    /// built yet.
    /// </summary>
    private void Broadcast(Tree tree)
    {
        if (network == null || !network.IsServer)
        {
            return;
        }
        using (FastBufferWriter w = Wire.Begin(Wire.Msg.TreeIs, 24))
        {
            w.WriteValueSafe(in seed);
            WriteTree(w, tree);
            network.SendToAll(w);
        }
    }

    /// <summary>
    /// Same as the tree broadcast, for one pile.
    /// </summary>
    private void Broadcast(Pile pile)
    {
        if (network == null || !network.IsServer)
        {
            return;
        }
        using (FastBufferWriter w = Wire.Begin(Wire.Msg.PileIs, 32))
        {
            w.WriteValueSafe(in seed);
            WritePile(w, pile);
            network.SendToAll(w);
        }
    }

    /// <summary>Sends the asking client every tree that has changed and every pile.</summary>
    public void Tell(int number, int seed)
    {
        // number names the client to answer; a request for another seed gets no reply.
        if (network == null || seed != this.seed)
        {
            return;
        }
        // Only trees that differ from their untouched state.
        List<Tree> woods = trees.FindAll(t => t.Felled || t.left < t.toughness || t.taken != 0);
        // The buffer estimate allows 12 bytes per tree and 24 per pile against the 11 and 19 that
        // WriteTree and WritePile write.
        using (FastBufferWriter w = Wire.Begin(Wire.Msg.Woods, 16 + woods.Count * 12 + piles.Count * 24))
        {
            w.WriteValueSafe(in this.seed);
            ushort count = (ushort)woods.Count;
            w.WriteValueSafe(in count);
            foreach (Tree tree in woods)
            {
                WriteTree(w, tree);
            }
            count = (ushort)piles.Count;
            w.WriteValueSafe(in count);
            foreach (Pile pile in piles.Values)
            {
                WritePile(w, pile);
            }
            network.SendTo(number, w);
        }
    }

    /// <summary>Messages from the server: the carried count, one tree, one pile, or the whole
    /// woods. What arrives before the matching world is built is held until it is.</summary>
    public void OnServer(Wire.Msg type, FastBufferReader reader)
    {
        // Wood carries only the carried count as a byte; every other message starts with its seed.
        if (type == Wire.Msg.Wood)
        {
            Set(Wire.ReadByte(reader));
            return;
        }
        int wire = Wire.ReadInt(reader);
        List<TreeState> trees = new List<TreeState>();
        List<PileState> piles = new List<PileState>();
        if (type == Wire.Msg.TreeIs)
        {
            trees.Add(ReadTree(reader));
        }
        else if (type == Wire.Msg.PileIs)
        {
            piles.Add(ReadPile(reader));
        }
        else if (type == Wire.Msg.Woods)
        {
            // Marks the full reply as heard, which ends the repeated requests in Update.
            heard = wire;
            ushort count;
            reader.ReadValueSafe(out count);
            for (int index = 0; index < count; index++)
            {
                trees.Add(ReadTree(reader));
            }
            reader.ReadValueSafe(out count);
            for (int index = 0; index < count; index++)
            {
                piles.Add(ReadPile(reader));
            }
        }
        // State for another seed or an unbuilt world is appended to pending; pending for a
        // different seed is replaced.
        if (wire != seed || !Built)
        {
            if (pending.seed != wire || pending.trees == null)
            {
                pending = (wire, new List<TreeState>(), new List<PileState>());
            }
            pending.trees.AddRange(trees);
            pending.piles.AddRange(piles);
            return;
        }
        // Only the full reply is a late reading; single updates show blows and falls.
        bool late = type == Wire.Msg.Woods;
        foreach (TreeState state in trees)
        {
            Apply(state, late);
        }
        foreach (PileState state in piles)
        {
            Apply(state);
        }
    }

    /// <summary>
    /// Pending is cleared before applying, and held state for a seed other than the current one is
    /// thrown away.
    /// </summary>
    private void ApplyPending()
    {
        (int seed, List<TreeState> trees, List<PileState> piles) list = pending;
        pending = (0, null, null);
        if (list.seed != seed)
        {
            return;
        }
        foreach (TreeState state in list.trees)
        {
            Apply(state, true);
        }
        foreach (PileState state in list.piles)
        {
            Apply(state);
        }
    }

    /// <param name="late">A first reading of a world already changed: felled trees lie down at once
    /// and no blow is shown.</param>
    private void Apply(TreeState state, bool late = false)
    {
        // Unknown ids are ignored.
        if (state.id < 0 || state.id >= trees.Count)
        {
            return;
        }
        Tree tree = trees[state.id];
        // Less left than known means someone else struck it: show the blow.
        if (!late && state.left < tree.left - 0.01f && !tree.Felled)
        {
            // Example: known left 6 and received 5 means another player struck, so a blow is shown
            // from Chopper's guess.
            Bite(tree, Chopper(tree), 1f);
        }
        tree.left = state.left;
        // A yaw is taken only while the tree still stands; a later message cannot stand a felled
        // tree back up.
        if (!tree.Felled && !float.IsNaN(state.yaw))
        {
            tree.yaw = state.yaw;
            if (Shows)
            {
                Fell(tree, late);
            }
        }
        int old = tree.taken;
        tree.taken = state.taken;
        if (tree.pieces != null && Shows)
        {
            for (int index = 0; index < tree.pieces.Length; index++)
            {
                // XOR of the old and new masks picks just the logs that changed; a tree not yet
                // split gets its hidden logs from Split later.
                if (((old ^ state.taken) & (1 << index)) != 0 && tree.pieces[index] != null)
                {
                    tree.pieces[index].SetActive((state.taken & (1 << index)) == 0);
                }
            }
        }
    }

    /// <summary>Where a blow came from: the nearest remote hero within reach, or a spot beside the tree.</summary>
    private Vector3 Chopper(Tree tree)
    {
        // Starts 1.5 north of the base at head height, and takes any remote hero within 8
        // horizontal units, the nearest winning.
        Vector3 nearest = tree.root + Vector3.forward * 1.5f + Vector3.up * 1.6f;
        float distance = 8f;
        if (network != null)
        {
            foreach (RemoteHero hero in network.Heroes.Values)
            {
                if (hero == null)
                {
                    continue;
                }
                float across = Flat(hero.transform.position - tree.root).magnitude;
                if (across < distance)
                {
                    distance = across;
                    nearest = hero.transform.position + Vector3.up * 1.6f;
                }
            }
        }
        return nearest;
    }

    /// <summary>An unknown pile is laid; a known one only updates which logs are taken.</summary>
    private void Apply(PileState state)
    {
        // A new pile has its count clamped, raises nextPile past its id so local drops do not
        // reuse it, and is laid.
        if (!piles.TryGetValue(state.id, out Pile pile))
        {
            pile = new Pile { id = state.id, count = Mathf.Clamp(state.count, 0, Carry), at = state.at, taken = state.taken };
            piles[pile.id] = pile;
            nextPile = Mathf.Max(nextPile, pile.id + 1);
            Lay(pile);
            return;
        }
        int old = pile.taken;
        pile.taken = state.taken;
        if (pile.pieces != null)
        {
            for (int index = 0; index < pile.pieces.Length; index++)
            {
                if (((old ^ state.taken) & (1 << index)) != 0 && pile.pieces[index] != null)
                {
                    pile.pieces[index].SetActive((state.taken & (1 << index)) == 0);
                }
            }
        }
    }

    // --- Save --------------------------------------------------------------

    public Saved Save()
    {
        // Held state for an unbuilt world is saved as it stands.
        if (pending.trees != null)
        {
            return SavedPending();
        }
        Saved saved = new Saved { seed = seed };
        foreach (Tree tree in trees)
        {
            // Untouched trees are left out; a tree cut but still standing saves a NaN yaw.
            if (!tree.Felled && tree.left >= tree.toughness && tree.taken == 0)
            {
                continue;
            }
            saved.trees.Add(tree.id);
            saved.left.Add(tree.left);
            saved.yaw.Add(tree.yaw);
            saved.taken.Add(tree.taken);
        }
        foreach (Pile pile in piles.Values)
        {
            saved.piles.Add(pile.id);
            saved.pileAt.Add(pile.at);
            saved.pileCount.Add(pile.count);
            saved.pileTaken.Add(pile.taken);
        }
        return saved;
    }

    private Saved SavedPending()
    {
        Saved saved = new Saved { seed = pending.seed };
        foreach (TreeState state in pending.trees)
        {
            saved.trees.Add(state.id);
            saved.left.Add(state.left);
            saved.yaw.Add(state.yaw);
            saved.taken.Add(state.taken);
        }
        foreach (PileState state in pending.piles)
        {
            saved.piles.Add(state.id);
            saved.pileAt.Add(state.at);
            saved.pileCount.Add(state.count);
            saved.pileTaken.Add(state.taken);
        }
        return saved;
    }

    /// <summary>Holds the saved state until the world of its seed is built, then applies it.</summary>
    public void Restore(Saved saved)
    {
        // Any pending state is replaced. If the world is already built it is applied at once,
        // otherwise Update applies it once the builder reaches the seed, both as late readings.
        if (saved == null || saved.seed == int.MinValue)
        {
            return;
        }
        List<TreeState> trees = new List<TreeState>();
        // Stops at the shortest of the four parallel lists.
        for (int index = 0; index < saved.trees.Count && index < saved.left.Count && index < saved.yaw.Count && index < saved.taken.Count; index++)
        {
            trees.Add(new TreeState { id = saved.trees[index], left = saved.left[index], yaw = saved.yaw[index], taken = saved.taken[index] });
        }
        List<PileState> piles = new List<PileState>();
        for (int index = 0; index < saved.piles.Count && index < saved.pileAt.Count && index < saved.pileCount.Count && index < saved.pileTaken.Count; index++)
        {
            piles.Add(new PileState { id = saved.piles[index], at = saved.pileAt[index], count = saved.pileCount[index], taken = saved.pileTaken[index] });
        }
        pending = (saved.seed, trees, piles);
        if (Built)
        {
            ApplyPending();
        }
    }

    // --- Art ---------------------------------------------------------------

    private ParticleSystem Particles(string name, Material material, float gravity, int most)
    {
        // Emission is off, so only Emit calls make particles. World simulation space keeps emitted
        // particles in place when the holder moves to the next spot. The name picks the chip, leaf
        // or dust settings.
        GameObject holder = new GameObject(name, typeof(ParticleSystem));
        holder.transform.SetParent(transform, false);
        ParticleSystem system = holder.GetComponent<ParticleSystem>();
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = system.main;
        main.playOnAwake = false;
        main.loop = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = gravity;
        main.maxParticles = most;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        ParticleSystem.EmissionModule emission = system.emission;
        emission.enabled = false;
        ParticleSystem.ShapeModule shape = system.shape;
        ParticleSystem.ColorOverLifetimeModule fade = system.colorOverLifetime;
        fade.enabled = true;
        Gradient colours = new Gradient();
        ParticleSystem.RotationOverLifetimeModule spin = system.rotationOverLifetime;
        spin.enabled = true;
        if (name == "Chips")
        {
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.06f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.86f, 0.72f, 0.52f), new Color(0.55f, 0.40f, 0.26f));
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 40f;
            shape.radius = 0.05f;
            spin.z = new ParticleSystem.MinMaxCurve(-12f, 12f);
            colours.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        }
        else if (name == "Leaves")
        {
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.42f, 0.5f, 0.22f), new Color(0.62f, 0.55f, 0.26f));
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.6f;
            spin.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
            ParticleSystem.NoiseModule turbulence = system.noise;
            turbulence.enabled = true;
            turbulence.strength = 0.6f;
            turbulence.frequency = 0.5f;
            colours.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
        }
        else
        {
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startColor = new Color(0.55f, 0.5f, 0.42f, 0.35f);
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(1.2f, 0.2f, 5f);
            spin.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
            ParticleSystem.SizeOverLifetimeModule grow = system.sizeOverLifetime;
            grow.enabled = true;
            grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));
            // Dust fades in over its first 15 percent and out by its end, while growing from 0.6
            // to 1.8 times its size.
            colours.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
        }
        fade.color = colours;
        ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return system;
    }

    /// <summary>
    /// Each sound gets its own short-lived source at the spot, so sounds can overlap in different
    /// places. A clip of 2 seconds at pitch 0.8 is destroyed after 2.7 seconds.
    /// </summary>
    private void Play(AudioClip[] clips, Vector3 at, float volume, float pitch)
    {
        if (voice == null || clips == null || clips.Length == 0)
        {
            return;
        }
        AudioClip clip = clips[Random.Range(0, clips.Length)];
        if (clip == null)
        {
            return;
        }
        GameObject holder = new GameObject("FirewoodSound");
        holder.transform.SetParent(transform, false);
        holder.transform.position = at;
        AudioSource source = holder.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.minDistance = voice.minDistance;
        source.maxDistance = voice.maxDistance;
        source.rolloffMode = voice.rolloffMode;
        source.dopplerLevel = 0f;
        source.outputAudioMixerGroup = voice.outputAudioMixerGroup;
        source.pitch = pitch;
        source.PlayOneShot(clip, volume);
        Destroy(holder, clip.length / Mathf.Max(0.5f, pitch) + 0.2f);
    }

    /// <summary>An eight-sided log of the given length, its radius varied a little per side from
    /// the seed so no two shapes match. The side wall is submesh 0, the cut ends submesh 1.</summary>
    public static Mesh LogMesh(float length, int seed)
    {
        // Mesh from a length and a seed: 9 side columns where the last repeats the first radius so
        // U runs 0 to 1, V repeating 1.5 times per unit length; 36 vertices and 32 triangles in
        // all.
        System.Random random = new System.Random(seed);
        List<Vector3> vertices = new List<Vector3>();
        List<Vector3> normals = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<int> sides = new List<int>();
        List<int> caps = new List<int>();
        const int sections = 8;
        float[] reach = new float[sections];
        for (int index = 0; index < sections; index++)
        {
            reach[index] = LogRadius * (0.85f + 0.3f * (float)random.NextDouble());
        }
        float half = length * 0.5f;
        // The side wall.
        for (int index = 0; index <= sections; index++)
        {
            float angle = index * Mathf.PI * 2f / sections;
            float r = reach[index % sections];
            Vector3 run = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            vertices.Add(new Vector3(run.x * r, run.y * r, -half));
            vertices.Add(new Vector3(run.x * r, run.y * r, half));
            normals.Add(run);
            normals.Add(run);
            uvs.Add(new Vector2(index / (float)sections, 0f));
            uvs.Add(new Vector2(index / (float)sections, length * 1.5f));
        }
        for (int index = 0; index < sections; index++)
        {
            int lower = index * 2;
            int upper = lower + 1;
            int lowerNext = lower + 2;
            int upperNext = lower + 3;
            // Two triangles per side strip, between this column and the next.
            sides.AddRange(new[] { lower, lowerNext, upper, upper, lowerNext, upperNext });
        }
        // Both ends, each a fan around its centre.
        foreach (float end in new[] { -half, half })
        {
            int origin = vertices.Count;
            Vector3 facing = new Vector3(0f, 0f, Mathf.Sign(end));
            vertices.Add(new Vector3(0f, 0f, end));
            normals.Add(facing);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int index = 0; index < sections; index++)
            {
                float angle = index * Mathf.PI * 2f / sections;
                float reaches = reach[index];
                vertices.Add(new Vector3(Mathf.Cos(angle) * reaches, Mathf.Sin(angle) * reaches, end));
                normals.Add(facing);
                // Cap UVs scale by radius over 1.15 × LogRadius, so the widest possible side
                // reaches the texture's edge.
                uvs.Add(new Vector2(0.5f + Mathf.Cos(angle) * 0.5f * reaches / LogRadius / 1.15f,
                    0.5f + Mathf.Sin(angle) * 0.5f * reaches / LogRadius / 1.15f));
            }
            for (int index = 0; index < sections; index++)
            {
                int index0 = origin + 1 + index;
                int index1 = origin + 1 + (index + 1) % sections;
                if (end > 0)
                {
                    caps.AddRange(new[] { origin, index0, index1 });
                }
                else
                {
                    // Reverse winding, so each end faces outwards.
                    caps.AddRange(new[] { origin, index1, index0 });
                }
            }
        }

        Mesh mesh = new Mesh { name = "Log" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.subMeshCount = 2;
        mesh.SetTriangles(sides, 0);
        mesh.SetTriangles(caps, 1);
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        return mesh;
    }

    /// <summary>
    /// Drops the height, so distances and angles are measured on the ground plane.
    /// </summary>
    private static Vector3 Flat(Vector3 v)
    {
        return new Vector3(v.x, 0f, v.z);
    }
}
