/*
 * Lays a fixed set of shards for each maze seed and handles picking them up by touch, carrying
 * them, dropping them where the player dies and banking them once the player is inside the gates.
 * Each frame, Update drives that loop, then moves remote carriers' small shards and fades the
 * screen flash. Three pieces of state work together: items holds the current seed's shards,
 * carried holds the (seed, index) pairs in the local player's hands, and known holds the last
 * state of every (seed, index) so that laying a seed again restores it. When offline, stash and
 * forge are settled here; when online, requests go to HubNetwork, and Welcome, ApplyItem and
 * ApplyStash write back the state it reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Pieces of dead selves, and the power they can be re-made into.
///
/// A shard lies where it was placed, or where its carrier fell, and a soul that picks one up
/// carries it where it goes. Brought home they are counted; six together forge a power that
/// one holder at a time can carry.</summary>
public class DejaVuField : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at this component, so a newer
    /// instance is never cleared by an older one.
    /// </summary>
    public static DejaVuField Instance { get; private set; }

    /// <summary>Eight per seed, and three to a part - the key wants a lap of the maze, not a
    /// hoard in one corner.</summary>
    public const int PerDay = 8;
    /// <summary>Shards a forge takes, carried or banked.</summary>
    public const int ForPower = 6;

    [SerializeField] private FirstPersonController player;
    [SerializeField] private HubNetwork network;
    [SerializeField] private Material material;
    [SerializeField] private Material moteMaterial;
    [SerializeField] private AudioClip hum;
    [SerializeField] private AudioClip take;
    [SerializeField] private AudioClip bank;
    [SerializeField] private VolumeProfile flash;

    private const float Hover = 1.35f;
    private const float TopHover = 1.6f;
    private const float JumpHover = 2.7f;
    private const float TouchRadius = 0.6f;
    /// <summary>
    /// Least horizontal (XZ) distance between any two picked spots; height is ignored.
    /// </summary>
    private const float Apart = 36f;

    private MazeBuilder builder;
    private NightDeath death;
    private AudioSource voice;
    private Volume volume;
    /// <summary>
    /// Last frame's death state, so that DropAll runs once on the alive-to-dead change and not
    /// every frame the player stays dead.
    /// </summary>
    private bool wasDead;
    private float flashStrength;
    private float flashAt = -10f;
    /// <summary>
    /// Earliest time an online bank request may be sent again; Update calls Bank every frame while
    /// shards are carried inside the gates.
    /// </summary>
    private float nextBank;
    /// <summary>
    /// Whether the local player held the power at the last SetPower; Welcome reads it before
    /// overwriting it, to ask for the power again.
    /// </summary>
    private bool powerMine;

    // ---------- world state ----------

    private enum Where { Lying, Carried, Banked }

    /// <summary>
    /// One shard of the current seed; index equals its position in items, and DropAll, Bank and
    /// Welcome rely on that to look it up as items[index].
    /// </summary>
    private class Item
    {
        public int index;
        public Where where;
        /// <summary>
        /// 0 means nobody. Offline, Me is -1, so a shard picked offline has holder -1.
        /// </summary>
        public int holder;
        public Vector3 at;
        public DejaVuShard shard;
        /// <summary>
        /// Small copy that orbits a remote holder; it exists only while someone other than Me
        /// carries the shard.
        /// </summary>
        public DejaVuShard mini;
    }

    /// <summary>
    /// A shard's last reported state: who holds it, whether it is banked, and where it lies if
    /// dropped.
    /// </summary>
    private readonly struct Known
    {
        public readonly int holder;
        public readonly bool banked;
        public readonly Vector3? at;
        public Known(int holder, bool banked, Vector3? at)
        {
            this.holder = holder; this.banked = banked; this.at = at;
        }
    }

    private readonly List<Item> items = new List<Item>();
    /// <summary>
    /// Entries can belong to an earlier seed than the one laid now, so code that touches items
    /// checks itemSeed == seed first.
    /// </summary>
    private readonly List<(int, int)> carried = new List<(int, int)>();
    /// <summary>
    /// Kept across Lay and cleared only by Welcome, so a seed laid again gets its shards' dropped,
    /// carried or banked states back.
    /// </summary>
    private readonly Dictionary<(int, int), Known> known = new Dictionary<(int, int), Known>();
    /// <summary>
    /// Starts at a value no real seed is expected to take, so the first Update that has a layout
    /// lays shards.
    /// </summary>
    private int seed = int.MinValue;

    private int Me => network != null && network.Online ? network.LocalId : -1;
    private bool Online => network != null && network.Online;

    public int Carried => carried.Count;
    public int Stash { get; private set; }
    public bool Forged { get; private set; }
    public int PowerHolder { get; private set; }
    /// <summary>
    /// Offline, Forge calls SetPower(-1), which equals Me (-1), so this is true for the local
    /// player; 0 never counts as a holder.
    /// </summary>
    public bool HasPower => PowerHolder != 0 && PowerHolder == Me;

    /// <summary>
    /// Counted by scanning items on each read.
    /// </summary>
    public int Lying
    {
        get
        {
            int count = 0;
            foreach (Item item in items) if (item.where == Where.Lying) count++;
            return count;
        }
    }

    /// <summary>How many are carried.</summary>
    public event Action<int> Picked;
    /// <summary>How many were just brought home.</summary>
    public event Action<int> Stored;

    private void Awake()
    {
        Instance = this;
        builder = GetComponent<MazeBuilder>();
        if (player == null) player = FindAnyObjectByType<FirstPersonController>();
        if (network == null) network = FindAnyObjectByType<HubNetwork>();
        death = player != null ? player.GetComponent<NightDeath>() : null;
        if (death == null) death = FindAnyObjectByType<NightDeath>();

        // Non-spatial source (spatialBlend 0) for the pick and bank sounds.
        voice = gameObject.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.spatialBlend = 0f;

        // The flash volume exists only when a profile is assigned; its weight stays 0 until Flash
        // is called.
        if (flash != null)
        {
            GameObject flashObject = new GameObject("DejaVuFlash");
            flashObject.transform.SetParent(transform, false);
            volume = flashObject.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 60f;
            volume.weight = 0f;
            volume.sharedProfile = flash;
        }
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        // Lays again whenever the builder's seed differs from the last one laid, which also covers
        // the first frame.
        if (builder != null && builder.Layout != null && builder.Seed != seed)
            Lay(builder.Seed);

        if (player == null) return;

        bool dead = death != null && death.Dead;
        if (dead && !wasDead) DropAll();
        wasDead = dead;

        if (!dead && player.enabled)
        {
            TouchShards();
            // Called every frame while the player carries shards inside the gates; online, Bank
            // throttles itself to one request a second.
            if (carried.Count > 0 && MazeGates.Instance != null
                && MazeGates.Instance.IsInside(player.transform.position)) Bank();
        }

        FollowCarriers();

        if (volume != null)
        {
            float since = Time.time - flashAt;
            float up = Mathf.Clamp01(since / 0.06f);
            // Rises linearly over 0.06 s, then decays as exp(-3.2 t). For strength 0.85: at 0.03 s
            // the weight is 0.425, at 0.06 s it is 0.85, and 0.5 s later it is about 0.85 × e^-1.6
            // ≈ 0.17.
            volume.weight = flashStrength * up * Mathf.Exp(-Mathf.Max(since - 0.06f, 0f) * 3.2f);
        }
    }

    /// <summary>The nearest pickable shard to a point, for the dreams. False when there is none.</summary>
    public bool Nearest(Vector3 from, out Vector3 at)
    {
        at = default;
        float best = float.MaxValue;
        foreach (Item item in items)
        {
            float d = (item.at - from).sqrMagnitude;
            // Only lying shards count; when none lie, best stays at MaxValue and the method
            // returns false with at left at default.
            if (item.where == Where.Lying && d < best) { best = d; at = item.at; }
        }
        return best < float.MaxValue;
    }

    /// <summary>Flashes the screen.</summary>
    public void Flash(float strength)
    {
        flashAt = Time.time;
        flashStrength = Mathf.Clamp01(strength);
    }

    // ---------- placing ----------

    private void Lay(int day)
    {
        // Destroys the visuals of the previous seed's shards. The known states they had stay in
        // known.
        foreach (Item item in items)
        {
            if (item.shard != null) Destroy(item.shard.gameObject);
            if (item.mini != null) Destroy(item.mini.gameObject);
        }
        items.Clear();
        seed = day;

        List<Vector3> spots = Spots(builder.Layout, MazeGround.Current, day);
        for (int index = 0; index < spots.Count; index++)
        {
            Item item = new Item { index = index, where = Where.Lying, at = spots[index] };
            items.Add(item);
            // A seed seen before takes its recorded state, so a dropped shard reappears at its
            // drop spot rather than its laid spot.
            if (known.TryGetValue((seed, index), out Known state)) Apply(item, state);
            else Show(item);
        }
    }

    /// <summary>Where each shard of one seed is - both sides walk the same order, so neither
    /// has to describe the layout to the other.</summary>
    private static List<Vector3> Spots(MazeLayout layout, MazeGround ground, int day)
    {
        // Every client seeds the same sequence from the day, so the spots match only if all random
        // calls below happen in the same order and number; adding, removing or reordering one
        // shifts every spot after it.
        System.Random random = new System.Random(day * 6271 + 29);
        List<(Vector3, int)> stair = new List<(Vector3, int)>();
        List<(Vector3, int)> drop = new List<(Vector3, int)>();
        List<(Vector3, int)> jump = new List<(Vector3, int)>();
        List<(Vector3, int)> perch = new List<(Vector3, int)>();
        List<(Vector3, int)> below = new List<(Vector3, int)>();

        // Some sit by hand, in nooks and on perches, instead of wherever the open maze happens
        // to carry them.
        foreach ((int x, int y) in layout.Nooks)
        {
            Vector3 nookAt = MazeSpace.Center(layout, new Vector2Int(x, y));
            float floor = ground != null ? ground.Floor(nookAt.x, nookAt.z) : 0f;
            perch.Add((nookAt + Vector3.up * (floor + Hover), layout.Part(x, y)));
        }

        foreach ((int x, int y, int level) in layout.Perches)
            perch.Add((MazeSpace.Center(layout, new Vector2Int(x, y))
                       + Vector3.up * (MazeLayout.LevelHeight(level) + Hover), layout.Part(x, y)));

        for (int level = 2; level < 5; level++)
            for (int x = 0; x < layout.Size; x++)
                for (int y = 0; y < layout.Size; y++)
                {
                    Vector2Int at = new Vector2Int(x, y);
                    // Decks on levels 3 and 4 are always kept. On level 2, a cell is kept with
                    // probability 0.3, and because of short-circuiting that roll is made only for
                    // level-2 cells that pass the earlier tests.
                    if (layout.Deck(level, x, y) && MazeSpace.OpenSides(layout, at, level) == 1
                        && !layout.StairAt(x, y, out _) && (level >= 3 || random.NextDouble() < 0.3))
                        below.Add((MazeSpace.Center(layout, at)
                                   + Vector3.up * (MazeLayout.LevelHeight(level) + Hover), layout.Part(x, y)));
                }

        List<(Vector3, int)> buried = new List<(Vector3, int)>();
        foreach ((int x, int y) in layout.Vaults)
        {
            Vector3 at = MazeSpace.Center(layout, new Vector2Int(x, y));
            buried.Add((at + Vector3.up * ((ground != null ? ground.Height(at.x, at.z) : 0f) + Hover),
                        layout.Part(x, y)));
        }

        List<(Vector3, int)> gabled = new List<(Vector3, int)>();
        foreach ((int x, int y, bool lateral) in layout.RoofEnds)
        {
            // Moves the spot half a cell toward the roof end, along x when lateral and along z
            // otherwise.
            Vector3 at = MazeSpace.Center(layout, new Vector2Int(x, y))
                         + (lateral ? Vector3.right : Vector3.forward) * MazeLayout.CellSize * 0.5f;
            gabled.Add((at + Vector3.up * 39.6f, layout.Part(x, y)));
        }

        List<(Vector3, int)> chasm = new List<(Vector3, int)>();
        List<(Vector3, int)> pulled = new List<(Vector3, int)>();
        if (ground != null)
            foreach (MazeGround.Pit pit in ground.Chasms)
            {
                Vector2 center = (pit.min + pit.max) * 0.5f;
                Vector2Int cell = MazeSpace.CellAt(layout, new Vector3(center.x, 0f, center.y));
                // The cell under the chasm centre is clamped into the grid before asking for its
                // part, since the centre can lie outside it.
                chasm.Add((new Vector3(center.x, 1.45f, center.y),
                           layout.Part(Mathf.Clamp(cell.x, 0, layout.Size - 1),
                                       Mathf.Clamp(cell.y, 0, layout.Size - 1))));
            }

        // Beside each boulder still resting in its cell.
        foreach (MazeLayout.Machine machine in layout.Machines)
            if (machine.kind == MazeLayout.MachineKind.Boulder && machine.c == 0)
            {
                // Steps 2.2 units back from the boulder's side toward the cell centre, then hovers
                // over the ground height there.
                Vector3 rest = MazeSpace.Center(layout, new Vector2Int(machine.x, machine.y))
                               - MazeSpace.Outward(machine.side) * 2.2f;
                pulled.Add((rest + Vector3.up
                            * ((ground != null ? ground.Height(rest.x, rest.z) : 0f) + Hover),
                            layout.Part(machine.x, machine.y)));
            }

        for (int x = 0; x < layout.Size; x++)
            for (int y = 0; y < layout.Size; y++)
            {
                Vector2Int at = new Vector2Int(x, y);
                if (!MazeSpace.InMaze(layout, at)) continue;

                Vector3 center = MazeSpace.Center(layout, at);
                int part = layout.Part(x, y);

                // Each climb wall adds a spot 6 units toward that wall, 6.8 up, jittered up to
                // ±1.5 along the wall; each one uses one random draw.
                if (layout.EastWall(x, y) == MazeLayout.Wall.Climb)
                    stair.Add((center + new Vector3(6f, 6.8f,
                                                    ((float)random.NextDouble() - 0.5f) * 3f), part));
                if (layout.NorthWall(x, y) == MazeLayout.Wall.Climb)
                    stair.Add((center + new Vector3(((float)random.NextDouble() - 0.5f) * 3f,
                                                    6.8f,
                                                    6f), part));

                // Jump spots come only from dead ends (one open side at level 0) at ring 4 or
                // beyond. The spot sits 2.2 units from the centre, away from the opening, and is
                // skipped if it falls within 1 unit of a pit.
                if (MazeSpace.Ring(layout, at) < 4) continue;
                if (MazeSpace.OpenSides(layout, at, 0) != 1) continue;

                int side = 0;
                while (!MazeSpace.Open(layout, at, side, 0)) side++;
                Vector3 edge = center - MazeSpace.Outward(side) * 2.2f;
                if (ground == null || !ground.InPit(edge.x, edge.z, 1f))
                    jump.Add((edge + Vector3.up * ((ground != null ? ground.Floor(edge.x, edge.z) : 0f) + JumpHover),
                              part));
            }

        if (ground != null)
            foreach (MazeGround.Pit pit in ground.Pits)
            {
                // Pits with a machine are skipped; unlike chasms, the cell here is not clamped
                // before Part is called.
                if (pit.machine >= 0) continue;
                Vector2 center = (pit.min + pit.max) * 0.5f;
                Vector2Int cell = MazeSpace.CellAt(layout, new Vector3(center.x, 0f, center.y));
                drop.Add((new Vector3(center.x,
                                      ground.Height(center.x, center.y) + Hover + 0.15f, center.y),
                          layout.Part(cell.x, cell.y)));
            }

        // Shuffle order is part of the shared random sequence.
        Shuffle(stair, random);
        Shuffle(drop, random);
        Shuffle(jump, random);
        Shuffle(perch, random);
        Shuffle(below, random);
        Shuffle(buried, random);
        Shuffle(gabled, random);
        Shuffle(chasm, random);
        Shuffle(pulled, random);

        // Jumps far from the hub come first.
        List<(Vector3, int)> far = jump.FindAll(e => FromHub(e.Item1) > 108f);
        // Stable split: spots beyond 108 on either axis keep their shuffled order and go before
        // the rest, which keep theirs.
        jump = far.Concat(jump.FindAll(e => !far.Contains(e))).ToList();

        List<(Vector3, int)> picked = new List<(Vector3, int)>();
        int[] perPart = new int[4];
        // Walks candidates in order, skipping any whose part already has three or that lies within
        // Apart of a picked spot. It stops at PerDay or after most picks. Parts are clamped to
        // 0..3, so any other value counts against part 0 or 3.
        void Take(List<(Vector3, int)> from, int most)
        {
            foreach ((Vector3, int) candidate in from)
            {
                if (picked.Count >= PerDay || most <= 0) break;
                if (perPart[Mathf.Clamp(candidate.Item2, 0, 3)] >= 3) continue;
                bool clear = true;
                foreach ((Vector3, int) already in picked)
                    if (Vector2.Distance(new Vector2(candidate.Item1.x, candidate.Item1.z),
                                         new Vector2(already.Item1.x, already.Item1.z)) < Apart)
                        clear = false;
                if (clear) { picked.Add(candidate); perPart[Mathf.Clamp(candidate.Item2, 0, 3)]++; most--; }
            }
        }
        // The few by hand first - 36 apart each, so a part's three can still come from them.
        Take(gabled, 1);
        Take(buried, 2);
        Take(stair, 1);
        Take(perch, 1);
        Take(below, 1);
        Take(chasm, 1);
        Take(pulled, 1);
        Take(drop, 1);
        Take(jump, PerDay);
        // A day that falls short of eight lifts the per-part limit and tries again.
        if (picked.Count < PerDay)
        {
            // Only the part counts reset; spots already picked still block their neighbours, and a
            // candidate that was already picked sits at distance 0 from itself, so it cannot be
            // taken twice.
            Array.Fill(perPart, 0);
            Take(jump, PerDay);
            Take(buried, PerDay);
            Take(stair, PerDay);
            Take(drop, PerDay);
        }

        List<Vector3> all = new List<Vector3>();
        // A spot's position in this list becomes its shard index, so the order decides which index
        // is which on every client.
        foreach ((Vector3, int) spot in picked) all.Add(spot.Item1);
        return all;
    }

    private static float FromHub(Vector3 p)
    {
        // Distance on the larger axis, not Euclidean: (120, y, -50) gives 120.
        return Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.z));
    }

    private static void Shuffle<T>(List<T> list, System.Random random)
    {
        // Fisher–Yates shuffle; each step makes one random draw, so a list of n items makes n-1
        // draws.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    private void Show(Item item)
    {
        if (item.mini != null) { Destroy(item.mini.gameObject); item.mini = null; }

        if (item.where == Where.Lying)
        {
            // A shard that is still playing its collect effect is left to it, and a fresh one is
            // made in its place.
            if (item.shard == null || item.shard.Collecting)
                item.shard = DejaVuShard.Create(transform, item.at,
                    new DejaVuShard.Look { size = 1.3f, light = true, hum = hum, motes = 9f },
                    material, moteMaterial, item.index * 0.17f);
            item.shard.transform.position = item.at;
            return;
        }

        // A shard that is still collecting is not destroyed; only the reference is dropped.
        if (item.shard != null && !item.shard.Collecting) Destroy(item.shard.gameObject);
        item.shard = null;
        // No mini for the local player's own shards; offline, holder -1 equals Me, so none is
        // made.
        if (item.where == Where.Carried && item.holder != Me)
            item.mini = DejaVuShard.Create(transform, item.at,
                new DejaVuShard.Look { size = 0.24f }, material, moteMaterial, item.index * 0.17f);
    }

    private void FollowCarriers()
    {
        foreach (Item item in items)
        {
            if (item.mini == null) continue;
            RemoteHero hero = null;
            bool known = network != null && network.TryGetHero(item.holder, out hero) && hero != null;
            // Hidden, not destroyed, while the holder's hero is unknown, so it comes back when the
            // hero shows up.
            item.mini.gameObject.SetActive(known);
            if (!known) continue;

            // A shard circles its holder at chest height.
            float phase = Time.time * 1.7f + item.index * 1.05f;
            // Orbits at radius 0.6 and height 1.45 ± 0.12; the index offsets the phase by 1.05 rad
            // so several shards spread out.
            item.mini.transform.position = hero.transform.position
                + new Vector3(Mathf.Cos(phase) * 0.6f, 1.45f + 0.12f * Mathf.Sin(phase * 1.3f),
                              Mathf.Sin(phase) * 0.6f);
        }
    }

    // ---------- carrying ----------

    private void TouchShards()
    {
        Vector3 low = player.transform.position + Vector3.up * 0.35f;
        Vector3 high = player.transform.position + Vector3.up * 1.45f;
        foreach (Item item in items)
        {
            if (item.where != Where.Lying || item.shard == null) continue;
            Vector3 at = item.shard.transform.position;
            Vector3 axis = high - low;
            // Closest point on the segment from 0.35 to 1.45 above the feet; a shard within 0.95
            // of it is picked, so the test is a capsule of that radius.
            Vector3 near = low + axis * Mathf.Clamp01(Vector3.Dot(at - low, axis) / axis.sqrMagnitude);
            if ((at - near).sqrMagnitude < 0.95f * 0.95f) Pick(item);
        }
    }

    private void Pick(Item item)
    {
        item.where = Where.Carried;
        item.holder = Me;
        // The shard goes to its collect effect and the item's reference is cleared, so Show will
        // not destroy it.
        item.shard.Collect(player.transform);
        item.shard = null;
        carried.Add((seed, item.index));
        if (take != null) voice.PlayOneShot(take, 0.9f);
        Flash(0.85f);

        if (Online) network.SendDejaTake(seed, item.index);
        Picked?.Invoke(carried.Count);
    }

    /// <summary>The body is gone, so whatever it was carrying cannot be: the shards fall where it
    /// did, so someone else can pick them up.</summary>
    private void DropAll()
    {
        // The power is released before the shards drop.
        if (HasPower) PutBack();

        if (carried.Count == 0) return;

        Vector3 at = player.transform.position;
        for (int n = 0; n < carried.Count; n++)
        {
            (int itemSeed, int index) = carried[n];
            float angle = n * Mathf.PI * 2f / carried.Count;
            // Shards spread evenly on a circle of radius 0.8; with four, they sit at 0°, 90°, 180°
            // and 270°, and a single shard drops at the feet.
            Vector3 spot = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                               * (carried.Count > 1 ? 0.8f : 0f);
            float ground = MazeGround.Current != null ? MazeGround.Current.Height(spot.x, spot.z) : 0f;
            // The spot rises to the ground if the body is below it, then hovers Hover above.
            spot.y = Mathf.Max(spot.y, ground) + Hover;

            // Only shards of the current seed get visuals now; older seeds keep their drop spot in
            // known until they are laid again.
            if (itemSeed == seed && index < items.Count)
            {
                Item item = items[index];
                item.where = Where.Lying;
                item.holder = 0;
                item.at = spot;
                Show(item);
            }
            known[(itemSeed, index)] = new Known(0, false, spot);
            if (Online) network.SendDejaDrop(itemSeed, index, spot);
        }
        carried.Clear();
        Picked?.Invoke(0);
    }

    private void Bank()
    {
        if (Online)
        {
            // Online, carried is not cleared here; it empties as ApplyItem reports each shard
            // banked.
            if (Time.time < nextBank) return;
            nextBank = Time.time + 1f;
            network.SendBank();
            return;
        }

        int count = carried.Count;
        // Marks each carried shard banked in known, and also in items when it belongs to the
        // current seed.
        foreach ((int itemSeed, int index) in carried)
        {
            known[(itemSeed, index)] = new Known(0, true, null);
            if (itemSeed == seed && index < items.Count) items[index].where = Where.Banked;
        }
        carried.Clear();
        Stash += count;
        Stored?.Invoke(count);
        Picked?.Invoke(0);
        if (bank != null) voice.PlayOneShot(bank, 0.9f);
    }

    public void Forge()
    {
        if (Online) { network.SendForge(false); return; }
        // Spends six only once; after that, Forged stays true and later calls take the power again
        // at no cost. Stash 7 becomes 1.
        if (!Forged && Stash >= ForPower) { Stash -= ForPower; Forged = true; }
        // Offline holder -1 matches Me, so HasPower becomes true.
        if (Forged && PowerHolder == 0) SetPower(-1);
    }

    public void PutBack()
    {
        if (Online) { network.SendRelease(); return; }
        SetPower(0);
    }

    private void SetPower(int holder)
    {
        PowerHolder = holder;
        // HasPower is read after PowerHolder changes, so this records whether the new holder is
        // the local player.
        powerMine = HasPower;
    }

    // ---------- the server's word ----------

    public void Welcome(IEnumerable<(int seed, int index, int holder, bool banked, Vector3? at)> states,
                        int stash, bool forged, int power)
    {
        // Known is replaced wholesale with the reported states; local carried entries are kept and
        // only added to.
        known.Clear();
        foreach ((int itemSeed, int index, int holder, bool banked, Vector3? at) in states)
        {
            known[(itemSeed, index)] = new Known(holder, banked, at);
            // Shards the network lists as held by Me and not banked are added to carried if
            // missing.
            if (holder == Me && !banked && !carried.Contains((itemSeed, index)))
                carried.Add((itemSeed, index));
        }

        foreach (Item item in items)
        {
            // Items are reset to lying first, so those absent from the report show as lying at
            // their laid spots.
            item.where = Where.Lying;
            item.holder = 0;
            if (known.TryGetValue((seed, item.index), out Known state)) Apply(item, state);
            else Show(item);
        }

        foreach ((int itemSeed, int index) in carried)
        {
            if (itemSeed == seed && index < items.Count)
            {
                items[index].where = Where.Carried;
                items[index].holder = Me;
                Show(items[index]);
            }
            // Every carried pair, whatever its seed, is announced again as taken.
            network.SendDejaTake(itemSeed, index);
        }

        Picked?.Invoke(carried.Count);

        // A power held while gone is asked for again when the server says nobody holds it.
        bool taking = powerMine;
        Stash = stash;
        Forged = forged;
        SetPower(power);
        if (taking && power == 0) network.SendForge(true);
    }

    public void ApplyItem(int itemSeed, int index, int holder, bool banked, Vector3? at)
    {
        Known state = new Known(holder, banked, at);
        known[(itemSeed, index)] = state;

        int held = carried.IndexOf((itemSeed, index));
        // Leaves carried when the shard is banked or someone else now holds it; Stored fires with
        // 1 for each banked shard.
        if (held >= 0 && (banked || holder != Me))
        {
            carried.RemoveAt(held);
            if (banked) { Stored?.Invoke(1); if (bank != null) voice.PlayOneShot(bank, 0.9f); }
            Picked?.Invoke(carried.Count);
        }

        // Only the current seed has items; other seeds keep their state in known.
        if (itemSeed == seed && index >= 0 && index < items.Count) Apply(items[index], state);
    }

    private void Apply(Item item, Known state)
    {
        // Banked takes precedence; otherwise holder 0 means lying, and any other holder means
        // carried.
        item.where = !state.banked ? (state.holder == 0 ? Where.Lying : Where.Carried) : Where.Banked;
        item.holder = state.holder;
        // The position is taken only for a shard lying on the ground, so carried or banked reports
        // leave the laid spot alone.
        if (state.at.HasValue && !state.banked && state.holder == 0) item.at = state.at.Value;

        if (item.where == Where.Carried && item.holder == Me && item.shard == null)
            return;   // already ours and still in our hands - the server echoing itself
        Show(item);
    }

    public void ApplyStash(int stash, bool forged, int power)
    {
        // Takes the reported values as they are, with no check against local counts.
        Stash = stash;
        Forged = forged;
        SetPower(power);
    }
}
