using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Terrain sampler over a MazeLayout: height, pits, chasms, decks, overlay mix and footstep
/// surface, all fixed by the layout and the seed.
/// </summary>
public sealed class MazeGround
{
    // The current run's ground, so the player can ask for the floor without a reference
    // threaded into every caster.
    public static MazeGround Current { get; set; }

    /// World Y of the floor under the player: a deck above them if one stands there, otherwise
    /// the ground; plain ground when no run is built.
    public static float FloorAt(Vector3 p)
    {
        // With no run built, everything reads as flat ground at 0.
        if (Current == null) return 0f;
        return Current.DeckUnder(p.x, p.z, p.y, out float top) ? top : Current.Floor(p.x, p.z);
    }

    /// Surface at the player's feet: a deck they stand on, or the walkable ground below.
    public static float WalkAt(Vector3 p)
    {
        if (Current == null) return 0f;
        // Unlike FloorAt, a pit here reads as Walk's arch over it, not as its bottom.
        return Current.DeckUnder(p.x, p.z, p.y, out float top) ? top : Current.Walk(p.x, p.z);
    }
    public const float PitDepth = 2f;         // a pit is a skinned trap: sheer sides, spikes below
    public const float ChasmDepth = 18f;      // a chasm swallows whole
    public const float PondDepth = 1.1f;      // a pool is a hole you wade through, nothing worse

    public readonly struct Pit
    {
        public readonly Vector2 min;
        public readonly Vector2 max;
        public readonly bool alongX;   // the run is east-west
        public readonly float depth;
        public readonly bool spikes;
        /// Machine this mouth belongs to.
        public readonly int machine;   // -1 for a plain pit or a chasm
        public Pit(Vector2 min, Vector2 max, bool alongX, float depth = PitDepth, bool spikes = true, int machine = -1)
        {
            this.min = min;
            this.max = max;
            this.alongX = alongX;
            this.depth = depth;
            this.spikes = spikes;
            this.machine = machine;
        }
        /// <summary>
        /// The test is strict, so a point exactly on the rim is outside; a positive margin grows
        /// the rectangle on every side.
        /// </summary>
        public bool Contains(float x, float z, float margin = 0f) =>
            x > min.x - margin && x < max.x + margin && z > min.y - margin && z < max.y + margin;
        /// Distance to the mouth, 0 inside it.
        public float Distance(float x, float z) => new Vector2(Mathf.Max(min.x - x, 0f, x - max.x), Mathf.Max(min.y - z, 0f, z - max.y)).magnitude;
    }

    private readonly struct HallArea
    {
        public readonly Vector2 min;
        public readonly Vector2 max;
        public readonly MazeLayout.HallKind kind;
        public HallArea(Vector2 min, Vector2 max, MazeLayout.HallKind kind)
        {
            this.min = min;
            this.max = max;
            this.kind = kind;
        }
    }

    private const float Lane = MazeSpace.Lane;   // half cell minus wall
    private const float TunnelHalf = 1.6f; // half width of a passage through a crumbled or fake wall
    private const float Run = 0.7f;        // how far past either lip of a pit the stride eases over
    private static readonly float HubEdge = 56f;

    private readonly MazeLayout layout;
    /// <summary>
    /// At most one pit per cell; a collapse machine's pit replaces a random one in the same cell.
    /// </summary>
    private readonly Dictionary<int, Pit> pits = new Dictionary<int, Pit>();   // keyed by cell index
    private readonly List<Pit> chasms = new List<Pit>();
    private readonly List<HallArea> halls = new List<HallArea>();
    private readonly bool[] posts;   // corner columns, laid out like a grid of points
    private readonly Vector2 roll;   // phase offsets that keep runs from looking alike
    private readonly Vector2 swell;
    private readonly Vector2 drift;
    private readonly Vector2 tufts;

    public IEnumerable<Pit> Pits => pits.Values;
    public IEnumerable<Pit> Chasms => chasms;

    public MazeGround(MazeLayout mazeLayout, int seed)
    {
        layout = mazeLayout;
        // The four phase draws must come before DigPits uses this generator, or every seed's pits
        // change.
        var random = new System.Random(seed * 3571 + 17);
        Vector2 V() => new Vector2((float)random.NextDouble() * 1000, (float)random.NextDouble() * 1000);
        roll = V(); swell = V();
        drift = V(); tufts = V();

        int n = layout.Size;
        // Post (x, y) is the north-east corner of cell (x, y), stored from -1, so there are n + 1
        // per row. It stands if any of the four wall segments meeting there is not open. For n = 3
        // that is 16 posts, and the corner of cell (-1, -1) is index 0.
        posts = new bool[(n + 1) * (n + 1)];
        for (int x = -1; x < n; x++)
            for (int y = -1; y < n; y++)
                posts[(x + 1) + ((y + 1) * (n + 1))] =
                    East(x, y) != MazeLayout.Wall.Open || East(x, y + 1) != MazeLayout.Wall.Open ||
                    North(x, y) != MazeLayout.Wall.Open || North(x + 1, y) != MazeLayout.Wall.Open;

        // Remember each hall's extent and kind.
        foreach (var hall in layout.Halls)
        {
            // A hall spans from its first cell centre minus Lane to its last cell centre plus
            // Lane.
            var a = layout.CellCenter(hall.x, hall.y);
            var b = layout.CellCenter(hall.x + hall.width - 1, hall.y + hall.height - 1);
            halls.Add(new HallArea(
                new Vector2(a.Item1 - Lane, a.Item2 - Lane), new Vector2(b.Item1 + Lane, b.Item2 + Lane),
                hall.kind));
        }

        DigPits(random);
        DigChasms();
    }

    /// Building deck under (x,z) at height y, together with its height. A deck is a floor
    /// you stand on like the ground; it counts only where its cell still stands.
    public bool DeckUnder(float x, float z, float y, out float top)
    {
        top = 0f;
        // Below 5.5 no deck is considered; off the grid there is none.
        if (y < 5.5f || !Cell(x, z, out int cx, out int cy, out float lx, out float lz))
            return false;
        // Levels go top down, so the highest deck no more than 1.5 above y wins.
        for (int level = 4; level >= 1; level--)
        {
            float height = MazeLayout.LevelHeight(level);
            if (y < height - 1.5f) continue;   // that deck is still above your head
            // Three bands: inside the cell's lane, the cell's own deck if it still stands; in an
            // east/west wall band near the centre line, the passage on that side (cx - 1 for the
            // west); in a north/south band, the passage on that side.
            if ((Mathf.Abs(lx) <= Lane && Mathf.Abs(lz) <= Lane)
                ? layout.Deck(level, cx, cy) && !MazeMachines.Gone(layout, level, cx, cy)
                : (Mathf.Abs(lx) > Lane && Mathf.Abs(lz) <= TunnelHalf
                    ? layout.PassageEast(level, lx > 0 ? cx : cx - 1, cy)
                    : Mathf.Abs(lz) > Lane && Mathf.Abs(lx) <= TunnelHalf && layout.PassageNorth(level, cx, lz > 0 ? cy : cy - 1)))
            {
                top = height;
                return true;
            }
        }
        return false;
    }

    // Walls off the grid: open beyond the far edges, tall along the near ones.
    private MazeLayout.Wall East(int x, int y) =>
        y < 0 || y >= layout.Size || x >= layout.Size ? MazeLayout.Wall.Open : x < 0 ? MazeLayout.Wall.Tall : layout.EastWall(x, y);
    private MazeLayout.Wall North(int x, int y) =>
        x < 0 || x >= layout.Size || y >= layout.Size ? MazeLayout.Wall.Open : y < 0 ? MazeLayout.Wall.Tall : layout.NorthWall(x, y);
    private bool Post(int x, int y, int sx, int sz)
    {
        // A positive sign uses this cell's corner column, a negative one the neighbour's; the +1
        // shifts for posts starting at -1.
        int px = sx > 0 ? x : x - 1, pz = sz > 0 ? y : y - 1;
        return posts[(px + 1) + ((pz + 1) * (layout.Size + 1))];
    }
    /// <summary>
    /// Crumbled and fake walls have no body.
    /// </summary>
    private static bool Body(MazeLayout.Wall wall) =>
        wall != MazeLayout.Wall.Open && wall != MazeLayout.Wall.Crumbled && wall != MazeLayout.Wall.Fake;

    private bool Cell(float x, float z, out int cx, out int cy, out float lx, out float lz)
    {
        // Rounds to the nearest cell; lx and lz are offsets from its centre and are set even when
        // it returns false.
        cx = Mathf.RoundToInt(x / MazeLayout.CellSize) + layout.Center;
        cy = Mathf.RoundToInt(z / MazeLayout.CellSize) + layout.Center;
        var c = layout.CellCenter(cx, cy);
        lx = x - c.Item1; lz = z - c.Item2;
        return cx >= 0 && cy >= 0 && cx < layout.Size && cy < layout.Size;
    }

    /// True where the standing point is shut in by wall or post, from the same edges the builder
    /// drew.
    public bool UnderWall(float x, float z)
    {
        // Anywhere off the grid counts as shut in.
        if (!Cell(x, z, out int cx, out int cy, out float lx, out float lz)) return true;
        // Corner squares beyond the lane on both axes are solid only where a post stands.
        if (Mathf.Abs(lx) > Lane && Mathf.Abs(lz) > Lane)
            return Post(cx, cy, lx > 0 ? 1 : -1, lz > 0 ? 1 : -1);
        // A crumbled wall lets a body through a centre passage only; stood off to one side of
        // the gap, the jutting stub still shuts you in.
        if (lx > Lane) return Body(East(cx, cy)) && (!layout.OpenEast(cx, cy) || Mathf.Abs(lz) >= TunnelHalf);
        // At the west edge of column 0, East(-1, y) is Tall, so the whole boundary is wall with no
        // passage check; the same holds for the south edge below.
        if (lx < -Lane) return Body(East(cx - 1, cy)) && (cx <= 0 || !layout.OpenEast(cx - 1, cy) || Mathf.Abs(lz) >= TunnelHalf);
        if (lz > Lane) return Body(North(cx, cy)) && (!layout.OpenNorth(cx, cy) || Mathf.Abs(lx) >= TunnelHalf);
        if (lz < -Lane) return Body(North(cx, cy - 1)) && (cy <= 0 || !layout.OpenNorth(cx, cy - 1) || Mathf.Abs(lx) >= TunnelHalf);
        return false;
    }

    public bool InHub(float x, float z)
    {
        float m = 54f;
        return Mathf.Abs(x) < m && Mathf.Abs(z) < m;
    }

    /// Distance to the nearest wall, post or pit; 0 in the hub or off the grid, -1 inside a pit.
    /// Computed once per sample and shared by height and colour.
    private float Clearance(float x, float z)
    {
        // Inside the hub square clearance is 0. Outside it, distance from the hub edge starts the
        // value, so ground rises away from the hub. For example, at x = 60, z = 0 it starts at 4.
        float dx = Mathf.Abs(x) - HubEdge, dz = Mathf.Abs(z) - HubEdge;
        if (dx < 0f && dz < 0f) return 0f;
        if (!Cell(x, z, out int cx, out int cy, out float lx, out float lz)) return 0f;
        float clear = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dz, 0f)).magnitude;
        // Here any wall that is not open counts, including crumbled and fake ones, unlike
        // UnderWall.
        if (East(cx, cy) != MazeLayout.Wall.Open) clear = Mathf.Min(clear, Lane - lx);
        if (East(cx - 1, cy) != MazeLayout.Wall.Open) clear = Mathf.Min(clear, Lane + lx);
        if (North(cx, cy) != MazeLayout.Wall.Open) clear = Mathf.Min(clear, Lane - lz);
        if (North(cx, cy - 1) != MazeLayout.Wall.Open) clear = Mathf.Min(clear, Lane + lz);
        for (int sx = -1; sx <= 1; sx += 2)
            for (int sz = -1; sz <= 1; sz += 2)
                if (Post(cx, cy, sx, sz))
                    clear = Mathf.Min(clear, new Vector2(Mathf.Max(Lane - sx * lx, 0f), Mathf.Max(Lane - sz * lz, 0f)).magnitude);
        // Only this cell's own pit is consulted; every chasm is scanned.
        if (pits.TryGetValue(cx + cy * layout.Size, out var pit))
        {
            if (pit.Contains(x, z)) return -1f;
            clear = Mathf.Min(clear, pit.Distance(x, z));
        }
        foreach (var chasm in chasms)
        {
            if (chasm.Contains(x, z)) return -1f;
            clear = Mathf.Min(clear, chasm.Distance(x, z));
        }
        // Points past a wall line come out negative and are clamped to 0.
        return Mathf.Max(clear, 0f);
    }

    // Perlin noise centred on zero, in [-1, 1].
    private static float Wave(Vector2 start, float x, float z, float frequency) =>
        (Mathf.PerlinNoise(start.x + x * frequency, start.y + z * frequency) - 0.5f) * 2f;

    /// Depth inside the nearest hall along either axis: 0 at its edge, 1 well clear of it.
    private float HallDepth(float x, float z)
    {
        float over = 0f;
        foreach (var hall in halls)
        {
            // Distance to the nearest edge is negative outside, where SmoothStep gives 0; it
            // reaches full depth one Lane inside. Halfway, at Lane / 2, gives 0.5.
            float along = Mathf.Min(Mathf.Min(x - hall.min.x, hall.max.x - x), Mathf.Min(z - hall.min.y, hall.max.y - z));
            over = Mathf.Max(over, Mathf.SmoothStep(0f, 1f, along / Lane));
        }
        return over;
    }

    public float Height(float x, float z) => Height(x, z, Clearance(x, z));

    private float Height(float x, float z, float clear)
    {
        // The hub, off-grid points and pit mouths are flat at 0; pit depth comes from Floor
        // instead.
        if (clear <= 0f) return 0f;

        // Ramps from 0 at 0.35 m clearance to 1 at 0.6 Lane, so the ground meets walls at height
        // 0.
        float rising = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, Lane * 0.6f, clear));

        // Ordinary ground rolls across the slab as little dips and small hills of slow Perlin.
        float rough = Wave(roll, x, z, 0.11f) + 0.35f * Wave(roll + new Vector2(37f, 11f), x, z, 0.29f);
        // The roll's amplitude swells with slow noise and grows in marsh.
        float amplitude = 0.3f + PondDepth * Mathf.PerlinNoise(swell.x + x * 0.018f, swell.y + z * 0.018f);
        Zones(x, z, out _, out _, out float marsh, out _);
        amplitude *= 1f + 0.5f * marsh;
        // Inside a hall the floor rises and falls over a wider range.
        float hallRoll = 1.7f * Wave(roll + new Vector2(71f, 23f), x, z, 0.06f) + 0.3f * rough;
        float dig = Pond(x, z);
        // Hall depth blends corridor roll into hall roll; a pond bed both flattens the hall roll
        // and sinks by PondDepth, all scaled by the wall ramp.
        return rising * (Mathf.Lerp(rough * amplitude, hallRoll * (1f - dig), HallDepth(x, z)) - PondDepth * dig);
    }

    /// Where a pool sits in its hall: 1 in the bed, easing to 0 at the skirt.
    private float Pond(float x, float z)
    {
        float d = 0f;
        foreach (var hall in halls)
        {
            if (hall.kind != MazeLayout.HallKind.Pond) continue;
            if (x < hall.min.x || x > hall.max.x || z < hall.min.y || z > hall.max.y) continue;
            Vector2 centre = (hall.min + hall.max) * 0.5f;
            // Half-axes are shrunk 1.5 m per side. An elliptical radius of 1 gives no pond and
            // 0.45 gives full bed, and the ±0.15 shoulder noise wobbles the shore.
            Vector2 half = (hall.max - hall.min) * 0.5f - new Vector2(1.5f, 1.5f);
            float shoulder = 0.15f * Wave(tufts + new Vector2(13f, 7f), x, z, 0.25f);
            float r = new Vector2((x - centre.x) / half.x, (z - centre.y) / half.y).magnitude + shoulder;
            d = Mathf.Max(d, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1f, 0.45f, r)));
        }
        return d;
    }

    /// How much each overlay owns at this point: bilinear interpolation of the four cells' zones,
    /// so a ruin shades down into its neighbour rather than ending at a cell wall.
    private void Zones(float x, float z, out float overgrown, out float ruined, out float marsh, out float barren)
    {
        overgrown = ruined = marsh = barren = 0f;
        // Integer grid coordinates fall on cell centres, so floor picks the lower-left of four
        // cells. The weights sum to 1: fx = 0.25, fz = 0 gives 0.75 and 0.25. Zones without a case
        // add nothing.
        float gx = x / MazeLayout.CellSize + layout.Center, gz = z / MazeLayout.CellSize + layout.Center;
        int ix = Mathf.FloorToInt(gx), iz = Mathf.FloorToInt(gz);
        float fx = gx - ix, fz = gz - iz;
        for (int i = 0; i < 2; i++)
            for (int j = 0; j < 2; j++)
            {
                float w = (i == 0 ? 1 - fx : fx) * (j == 0 ? 1 - fz : fz);
                switch (layout.ZoneAt(ix + i, iz + j))
                {
                    case MazeLayout.Zone.Overgrown: overgrown += w; break;
                    case MazeLayout.Zone.Ruined: ruined += w; break;
                    case MazeLayout.Zone.Marsh: marsh += w; break;
                    case MazeLayout.Zone.Barren: barren += w; break;
                }
            }
    }

    public float Floor(float x, float z)
    {
        foreach (var chasm in chasms)
            if (chasm.Contains(x, z)) return -chasm.depth;   // the ground simply is not there
        if (!Cell(x, z, out int cx, out int cy, out _, out _) ||
            !pits.TryGetValue(cx + cy * layout.Size, out var pit) || !pit.Contains(x, z))
            return Height(x, z);
        return -pit.depth;
    }

    /// What a step on this spot lands on: the ground, arching up from lip to lip across a pit.
    public float Walk(float x, float z)
    {
        if (Cell(x, z, out int cx, out int cy, out float lx, out float lz)
            && pits.TryGetValue(cx + cy * layout.Size, out var pit))
        {
            // The arch spans the pit plus Run on each side, with 4s(1 - s) peaking at 1 mid-pit.
            // The peak height is 0.5 + 0.25 × length, so a 2 m pit arches 1 m over a 3.4 m stride.
            // Across the pit there is no Run margin.
            float along = pit.alongX ? x : z, across = pit.alongX ? z : x;
            float lo = pit.alongX ? pit.min.x : pit.min.y, hi = pit.alongX ? pit.max.x : pit.max.y;
            float mLo = pit.alongX ? pit.min.y : pit.min.x, mHi = pit.alongX ? pit.max.y : pit.max.x;
            if (across > mLo && across < mHi && along > lo - Run && along < hi + Run)
            {
                float s = (along - lo + Run) / (hi - lo + Run * 2f);
                return Height(x, z) + (0.5f + 0.25f * (hi - lo)) * (4f * s * (1f - s));
            }
        }
        return Height(x, z);
    }

    /// What the terrain asks of a point: its height, the overlay mix and the lighting
    /// headroom, all from one clearance.
    public void Sample(float x, float z, out float height, out Color layers, out float shade)
    {
        float clear = Clearance(x, z);
        height = Height(x, z, clear);
        layers = Layers(x, z, height, clear);
        // Shade is 0.55 against a wall or inside a pit, rising to 1 at 2.5 m clearance.
        shade = Mathf.Lerp(0.55f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Max(clear, 0f) / 2.5f));
    }

    public Vector3 Normal(float x, float z)
    {
        const float e = 0.3f;
        // Central differences over 2e = 0.6, so the 0.6 in y gives the true slope normal of
        // Height; pits and chasms do not show in it.
        return new Vector3(Height(x - e, z) - Height(x + e, z), 0.6f, Height(x, z - e) - Height(x, z + e)).normalized;
    }

    /// True when a point stands over an open pit or chasm, optionally inset. Spawns and glow posts
    /// keep clear of them so nothing is placed to die on.
    public bool InPit(float x, float z, float margin = 0f)
    {
        foreach (var chasm in chasms)
            if (chasm.Contains(x, z, margin)) return true;
        if (!Cell(x, z, out int cx, out int cy, out _, out _)) return false;
        return pits.TryGetValue(cx + cy * layout.Size, out var pit) && pit.Contains(x, z, margin);
    }

    // ------------------------------------------------------------------ carving

    private void DigPits(System.Random random)
    {
        // The four gate cells never get a pit.
        var gated = new HashSet<int>();
        for (int g = 0; g < 4; g++)
        {
            var (gx, gy) = layout.GateCell((MazeLayout.Side)g);
            gated.Add(gx + gy * layout.Size);
        }
        for (int x = 0; x < layout.Size; x++)
            for (int y = 0; y < layout.Size; y++)
            {
                int index = x + y * layout.Size;
                if (layout.IsHub(x, y) || gated.Contains(index) || InHall(x, y) || layout.Built(x, y) || layout.Busy(x, y)) continue;
                // A pit goes only across a straight corridor: open along it, tall walls on both sides.
                bool alongX = East(x, y) == MazeLayout.Wall.Open && East(x - 1, y) == MazeLayout.Wall.Open &&
                              North(x, y) == MazeLayout.Wall.Tall && North(x, y - 1) == MazeLayout.Wall.Tall;
                bool alongZ = North(x, y) == MazeLayout.Wall.Open && North(x, y - 1) == MazeLayout.Wall.Open &&
                              East(x, y) == MazeLayout.Wall.Tall && East(x - 1, y) == MazeLayout.Wall.Tall;
                if (!alongX && !alongZ) continue;
                // With x outer and y inner, the west and south neighbours are already decided, so
                // no two random pits share an edge.
                if (pits.ContainsKey(index - 1) || pits.ContainsKey(index - layout.Size)) continue;  // no connected pit
                // Roughly one eligible cell in ten.
                if (random.NextDouble() > 0.10) continue;
                int width = random.NextDouble() < 0.5 ? 2 : 3;
                // Offset 1 puts the pit at c + 1..c + 1 + width; otherwise it sits at c - 1 -
                // width..c - 1. Either way a 2 m strip is left across the centre, for example
                // -4..-1 or 1..4 for width 3.
                float offset = random.NextDouble() < 0.5 ? 1 : -1 - width;
                var c = layout.CellCenter(x, y);
                pits[index] = alongX
                    ? new Pit(new Vector2(c.Item1 + offset, c.Item2 - Lane), new Vector2(c.Item1 + offset + width, c.Item2 + Lane), true)
                    : new Pit(new Vector2(c.Item1 - Lane, c.Item2 + offset), new Vector2(c.Item1 + Lane, c.Item2 + offset + width), false);
            }

        // Each ground-level collapse machine gets a three-metre pit across its cell.
        foreach (var m in layout.Machines)
        {
            if (m.kind == MazeLayout.MachineKind.Collapse && m.level == 0)
            {
                var c = layout.CellCenter(m.x, m.y);
                bool alongX = m.side == 0;
                // Collapse pits skip the eligibility and adjacency checks, are 3 m long, and are
                // 2.5 m deep with spikes when c is 1, 2.6 m without.
                float offset = m.a;   // cached at placement
                float depth = m.c == 1 ? 2.5f : 2.6f;
                pits[m.x + m.y * layout.Size] = alongX
                    ? new Pit(new Vector2(c.Item1 + offset, c.Item2 - Lane), new Vector2(c.Item1 + offset + 3, c.Item2 + Lane), true, depth, m.c == 1, m.id)
                    : new Pit(new Vector2(c.Item1 - Lane, c.Item2 + offset), new Vector2(c.Item1 + Lane, c.Item2 + offset + 3), false, depth, m.c == 1, m.id);
            }
        }
    }

    private void DigChasms()
    {
        foreach (var hall in layout.Halls)
        {
            if (hall.kind != MazeLayout.HallKind.Chasm) continue;
            // Both loops stop one short, so voids are only laid between cells of the same hall;
            // each is a 2 Lane square offset 6 m on both axes from the cell centre.
            for (int x = hall.x; x < hall.x + hall.width - 1; x++)
                for (int y = hall.y; y < hall.y + hall.height - 1; y++)
                {
                    var c = layout.CellCenter(x, y);
                    Vector2 corner = new Vector2(c.Item1 + 6f, c.Item2 + 6f);
                    // A void centred on the corner this cell shares with its neighbours.
                    chasms.Add(new Pit(corner - new Vector2(Lane, Lane), corner + new Vector2(Lane, Lane), true, depth: ChasmDepth, spikes: false));
                }
        }
    }

    private bool InHall(int x, int y) => layout.InHall(x, y);

    // ------------------------------------------------------------------ colouring

    /// Coverage of the four overlays as one colour (r, g, b, a); whatever is left over is bare concrete.
    public Color Layers(float x, float z, float height) => Layers(x, z, height, Clearance(x, z));

    private Color Layers(float x, float z, float height, float clear)
    {
        // Inside a pit the mix is fixed at 0.45 dirt and 0.55 mud.
        if (clear < 0f) return new Color(0.45f, 0.55f, 0f, 0f);
        float roughness = (Mathf.PerlinNoise(tufts.x + x * 0.21f, tufts.y + z * 0.21f) - 0.5f) * 3f;
        float meadow = 0f, grove = 0f, ossuary = 0f, crypt = 0f;
        foreach (var hall in halls)
        {
            // Reach is 0 anywhere inside a hall. There, only the ±1.5 roughness decides between
            // partial and full cover, which needs roughness at or below -0.6; cover fades out by
            // 0.55 Lane outside.
            if (x < hall.min.x - Lane || x > hall.max.x + Lane || z < hall.min.y - Lane || z > hall.max.y + Lane) continue;
            float reach = new Vector2(Mathf.Max(hall.min.x - x, 0f, x - hall.max.x), Mathf.Max(hall.min.y - z, 0f, z - hall.max.y)).magnitude;
            float o = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Lane * 0.55f, -0.6f, reach + roughness));
            switch (hall.kind)
            {
                case MazeLayout.HallKind.Meadow:
                case MazeLayout.HallKind.Pond: meadow = Mathf.Max(meadow, o); break;
                case MazeLayout.HallKind.Grove:
                case MazeLayout.HallKind.Thicket: grove = Mathf.Max(grove, o); break;
                case MazeLayout.HallKind.Gears: break;   // nothing creeps across the machine hall
                case MazeLayout.HallKind.Quarry:
                case MazeLayout.HallKind.Chasm: ossuary = Mathf.Max(ossuary, o); break;
                // Every hall kind not listed counts as crypt.
                default: crypt = Mathf.Max(crypt, o); break;
            }
        }
        float clearing = Mathf.Max(meadow, grove);

        // Bare ground close to walls, and a finer noise that breaks up the open floor.
        float bare = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, TunnelHalf, clear));
        float flatten = Mathf.PerlinNoise(drift.x + x * 0.23f, drift.y + z * 0.23f);
        // Slow noise thresholded so most of the floor stays clear.
        float grow = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 0.62f, Mathf.PerlinNoise(drift.x + 50f + x * 0.06f, drift.y + z * 0.06f)));
        // Finer clumps inside it.
        float clump = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.72f, Mathf.PerlinNoise(tufts.x + 90f + x * 0.12f, tufts.y + z * 0.12f)));
        Zones(x, z, out float over, out float ruin, out float marsh, out float barrenness);
        // Paved ground thins the first overlay.
        Vector3 paving = Paving(x, z);
        float paved = Mathf.Clamp01(paving.x + paving.y + paving.z);
        // Meadow or grove clearings remove dirt outright; paving cuts it by up to 70%.
        float dirt = Mathf.Clamp01(grow * 0.85f + bare * 0.35f + crypt * 0.45f + ossuary * 0.85f
            + (ruin * 0.3f + barrenness * 0.55f) * flatten) * (1f - clearing) * (1f - 0.7f * paved);
        // Low ground, and marsh, take the second overlay.
        float mud = Mathf.Max(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.1f + 0.25f * marsh, -0.4f + 0.2f * marsh, height)) * (0.55f + 0.45f * flatten), marsh * grow * 0.5f)
            * (1f - 0.7f * clearing);
        // Ground below -0.6 is all mud, whatever the clearings.
        mud = Mathf.Max(mud, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.2f, -0.6f, height)));
        float wood = (1f - grove) * (1f - 0.8f * barrenness) * (1f - ossuary);
        float grass = Mathf.Max(meadow * (1f - mud), Mathf.Max(bare * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.6f, flatten)) * 0.9f, clump * Mathf.Min(1f, 0.85f + over)) * wood);
        grass = Mathf.Max(grass, over * 0.6f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.55f, flatten)) * wood);
        // Leaf litter lies in groves and in overgrown patches.
        float leaves = Mathf.Max(grove, over * 0.35f * grow);
        float total = dirt + mud + grass + leaves;
        Color mix = new Color(dirt, mud, grass, leaves);
        // Channels are scaled to sum to 1 at most, leaving the rest as concrete: a total of 1.6
        // scales each by 0.625.
        return total <= 1f ? mix : mix * (1f / total);
    }

    /// Paving laid by each zone and hall kind, blended across the four nearest cells and
    /// thinned by slow noise.
    public Vector3 Paving(float x, float z)
    {
        float gx = x / MazeLayout.CellSize + layout.Center, gz = z / MazeLayout.CellSize + layout.Center;
        int ix = Mathf.FloorToInt(gx), iz = Mathf.FloorToInt(gz);
        float fx = gx - ix, fz = gz - iz;
        Vector3 source = Vector3.zero;
        for (int i = 0; i < 2; i++)
            for (int j = 0; j < 2; j++)
            {
                float w = (i == 0 ? 1 - fx : fx) * (j == 0 ? 1 - fz : fz);
                switch (layout.ZoneAt(ix + i, iz + j))
                {
                    case MazeLayout.Zone.Ruined: source += w * new Vector3(0.75f, 0.10f, 0f); break;
                    case MazeLayout.Zone.Overgrown: source += w * new Vector3(0.45f, 0f, 0f); break;
                    case MazeLayout.Zone.Ossuary: source += w * new Vector3(0.15f, 0.8f, 0f); break;
                    case MazeLayout.Zone.Machine: source += w * new Vector3(0f, 0.30f, 0.65f); break;
                    case MazeLayout.Zone.Concrete: source += w * new Vector3(0.10f, 0.05f, 0.05f); break;
                }
            }
        foreach (var hall in halls)
        {
            // A hall replaces the blended zone paving outright, and a later hall in the list
            // overrides an earlier one.
            if (x < hall.min.x || x > hall.max.x || z < hall.min.y || z > hall.max.y) continue;
            switch (hall.kind)
            {
                case MazeLayout.HallKind.Pillars:
                case MazeLayout.HallKind.Crypt: source = new Vector3(0f, 1f, 0f); break;
                case MazeLayout.HallKind.Gears: source = new Vector3(0f, 0.2f, 0.8f); break;
                case MazeLayout.HallKind.Ruins: source = new Vector3(0.8f, 0f, 0f); break;
            }
        }
        // Weather spans 0.2..1 and is full once the noise reaches about 0.77, since it is
        // multiplied by 1.3.
        float weather = Mathf.SmoothStep(0.2f, 1f,
            Mathf.PerlinNoise(drift.x + 200f + x * 0.05f, drift.y + 80f + z * 0.05f) * 1.3f);
        return source * weather;
    }

    /// The material a step on this point sounds like: whichever overlay, or the bare concrete
    /// left over, covers the most of it.
    public string Surface(float x, float z)
    {
        Color layer = Layers(x, z, Height(x, z));
        float floor = 1f - (layer.r + layer.g + layer.b + layer.a);
        // Concrete wins any tie, then grass, then leaves; mud needs to be strictly more than dirt.
        if (floor >= layer.r && floor >= layer.g && floor >= layer.b && floor >= layer.a) return "concrete";
        if (layer.b >= layer.r && layer.b >= layer.g && layer.b >= layer.a) return "grass";
        if (layer.a >= layer.r && layer.a >= layer.g) return "leaves";
        return layer.g > layer.r ? "mud" : "dirt";
    }
}
