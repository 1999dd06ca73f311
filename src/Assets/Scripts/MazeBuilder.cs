using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Поднимает лабиринт дня: раскладка по сиду, стены, полы и всё, что на них стоит.
/// </summary>
public class MazeBuilder : MonoBehaviour
{
    /// <summary>The day the maze is held to: the one the server announced, or the one the database remembers.</summary>
    public static int? Pinned { get; set; }
    /// <summary>Nothing is raised while the world is still loading.</summary>
    public static bool Waiting { get; set; }
    public int Seed { get; private set; } = int.MinValue;
    public int Target { get; private set; } = int.MinValue;
    public MazeLayout Layout { get; private set; }
    public event Action<int> Started;

    [SerializeField] private Material stone;
    [SerializeField] private Material ivy;

    private const float Half = MazeLayout.CellSize / 2f;
    private const float Lane = MazeSpace.Lane;
    private const float Thick = Half - Lane;    // half a wall: the walls stand on the edges, between the lanes
    private const float Gap = 1.6f;             // half the width of a door, a tunnel, a niche or a stair
    private const float NicheTop = 2.6f;
    private const float Slab = 0.4f;
    private const float Bottom = 20f;           // how deep the ground goes, below the deepest chasm

    private Transform root;
    private MazeLayout layout;
    private int? pin;
    private int pinDay;
    private bool building;

    private void Awake()
    {
        if (stone == null) stone = MazeMeshes.Plain("MazeStone", new Color(0.34f, 0.33f, 0.31f));
    }

    private void Update()
    {
        if (Waiting || building) return;
        int day = DayNightCycle.Instance.MazeDay;
        // A pin holds for the day it came on; when the world's day moves on, the maze moves with it.
        if (Pinned != pin)
        {
            pin = Pinned;
            pinDay = day;
        }
        else if (pin != null && day != pinDay) Pinned = pin = null;
        int seed = Pinned ?? day;
        if (seed != Seed) Raise(seed);
    }

    private void Raise(int seed)
    {
        Target = seed;
        Started?.Invoke(seed);
        layout = new MazeLayout(seed);
        // The ground goes first: the creatures and the shards read it as soon as the layout is out.
        var ground = MazeGround.Current = new MazeGround(layout, seed);

        if (root != null) Destroy(root.gameObject);
        root = new GameObject("Maze_" + seed).transform;
        root.SetParent(transform, false);
        var braziers = new List<Light>();
        Walls();
        Decks();
        Stairs();
        Towers(braziers);
        Ground(ground);
        Trees(seed, ground);
        StartCoroutine(Machines(ground, braziers));

        Layout = layout;
        Seed = Target;
    }

    /// The machines go up over a few frames; the next day waits for them, so two builds never share the machines.
    private IEnumerator Machines(MazeGround ground, List<Light> braziers)
    {
        building = true;
        yield return GetComponent<MazeMachines>().Build(layout, ground, root, braziers, stone, ivy);
        building = false;
    }

    // ------------------------------------------------------------------ blocks

    /// One plain block, from min to max in the frame at origin turned by turn.
    private GameObject Block(string name, Vector3 origin, Quaternion turn, Vector3 min, Vector3 max,
        Material material, bool solid = true, Transform parent = null)
    {
        var o = MazeMeshes.Spawn(name, MazeMeshes.Box(-Vector3.one * 0.5f, Vector3.one * 0.5f), material,
            parent != null ? parent : root, origin + turn * ((min + max) * 0.5f), turn);
        o.transform.localScale = max - min;
        if (solid) o.AddComponent<BoxCollider>();
        return o;
    }

    /// A block on the edge of a cell: u along the edge, v across it (outward), y up.
    private GameObject Piece(string name, int x, int y, int side, float u0, float u1, float v0, float v1,
        float y0, float y1, bool solid = true)
    {
        Vector3 outward = MazeSpace.Outward(side);
        return Block(name, Center(x, y) + outward * Half, Quaternion.LookRotation(outward),
            new Vector3(u0, y0, v0), new Vector3(u1, y1, v1), stone, solid);
    }

    private Vector3 Center(int x, int y) => MazeSpace.Center(layout, new Vector2Int(x, y));

    // ------------------------------------------------------------------ walls

    private void Walls()
    {
        for (int x = 0; x < layout.Size; x++)
            for (int y = 0; y < layout.Size; y++)
                for (int side = 0; side < 4; side++)
                    // Each edge once, from its west or south cell; the rim from the inside.
                    if (side < 2 || !layout.Inside(x + MazeSpace.Step(side).x, y + MazeSpace.Step(side).y))
                        Wall(x, y, side);
        for (int x = 0; x <= layout.Size; x++)
            for (int y = 0; y <= layout.Size; y++)
                Post(x, y);
    }

    private void Wall(int x, int y, int side)
    {
        var kind = layout.WallSide(x, y, side);
        float height = layout.HeightSide(x, y, side);
        if (side == 0 ? layout.RoofEast(x, y) : side == 1 && layout.RoofNorth(x, y))
            Piece("Roof", x, y, side, -Half, Half, -Thick - 0.2f, Thick + 0.2f, height, height + 0.3f);
        if (kind == MazeLayout.Wall.Open) return;
        // A false wall is only seen; anything walks through it.
        if (kind == MazeLayout.Wall.Fake)
        {
            Piece("FakeWall", x, y, side, -Lane, Lane, -Thick, Thick, 0f, height, false);
            return;
        }

        // Through the middle go a door, where the way is open, and the tunnels of the decks.
        var holes = new List<(float from, float to)>();
        if (layout.IsOpen(x, y, side)) holes.Add((0f, MazeLayout.TunnelRoom));
        for (int level = 1; level < MazeLayout.Levels; level++)
        {
            float floor = MazeLayout.LevelHeight(level);
            if (layout.Passage(level, x, y, side) && height >= floor + MazeLayout.TunnelRoom)
                holes.Add((floor, floor + MazeLayout.TunnelRoom));
        }
        var next = new Vector2Int(x, y) + MazeSpace.Step(side);
        bool near = layout.Niche(x, y, side), far = layout.Niche(next.x, next.y, (side + 2) % 4);

        Piece("Wall", x, y, side, -Lane, -Gap, -Thick, Thick, 0f, height);
        Piece("Wall", x, y, side, Gap, Lane, -Thick, Thick, 0f, height);
        if (near == far) Middle(x, y, side, -Thick, Thick, height, holes, near);
        else
        {
            Middle(x, y, side, -Thick, 0f, height, holes, near);
            Middle(x, y, side, 0f, Thick, height, holes, far);
        }
    }

    /// The middle of a wall, solid between its holes; a niche is cut into the face below NicheTop.
    private void Middle(int x, int y, int side, float v0, float v1, float height,
        List<(float from, float to)> holes, bool niche)
    {
        float from = niche ? NicheTop : 0f;
        foreach (var (a, b) in holes)
        {
            if (a > from) Piece("Wall", x, y, side, -Gap, Gap, v0, v1, from, a);
            from = Mathf.Max(from, b);
        }
        if (height > from) Piece("Wall", x, y, side, -Gap, Gap, v0, v1, from, height);
    }

    /// The column on the south-west corner of a cell, as high as the highest wall it holds.
    private void Post(int x, int y)
    {
        float height = Mathf.Max(Mathf.Max(Face(x, y, 2), Face(x, y - 1, 2)), Mathf.Max(Face(x, y, 3), Face(x - 1, y, 3)));
        if (height > 0f)
            Block("Post", Center(x, y) - new Vector3(Half, 0f, Half), Quaternion.identity,
                new Vector3(-Thick, 0f, -Thick), new Vector3(Thick, height, Thick), stone);
    }

    /// How high the wall on an edge stands, asked from whichever of its cells is on the grid; 0 where it is open.
    private float Face(int x, int y, int side)
    {
        if (!layout.Inside(x, y))
        {
            x += MazeSpace.Step(side).x;
            y += MazeSpace.Step(side).y;
            side = (side + 2) % 4;
        }
        return layout.Inside(x, y) && layout.WallSide(x, y, side) != MazeLayout.Wall.Open
            ? layout.HeightSide(x, y, side) : 0f;
    }

    // ------------------------------------------------------------------ decks, stairs, towers

    private void Decks()
    {
        for (int level = 1; level < MazeLayout.Levels; level++)
        {
            float top = MazeLayout.LevelHeight(level);
            for (int x = 0; x < layout.Size; x++)
                for (int y = 0; y < layout.Size; y++)
                {
                    // A floor that gives way is the machines' to build.
                    if (layout.Deck(level, x, y)
                        && !(layout.CellMachine(x, y, level, out var machine) && machine.kind == MazeLayout.MachineKind.Collapse))
                        Block("Deck", Center(x, y), Quaternion.identity,
                            new Vector3(-Lane, top - Slab, -Lane), new Vector3(Lane, top, Lane), stone);
                    // The way to the next deck crosses a lower wall on a bridge; a higher one it goes through.
                    for (int side = 0; side < 2; side++)
                        if (layout.Passage(level, x, y, side) && layout.HeightSide(x, y, side) < top + MazeLayout.TunnelRoom)
                            Piece("Bridge", x, y, side, -Gap, Gap, -Thick, Thick, top - Slab, top);
                }
        }
    }

    private void Stairs()
    {
        foreach (var stair in layout.Stairs)
        {
            float from = MazeLayout.LevelHeight(stair.level), to = MazeLayout.LevelHeight(stair.level + 1);
            Vector3 ahead = MazeSpace.Outward(stair.exit);
            if (stair.kind == MazeLayout.StairKind.Ladder)
            {
                // Up the face of the wall, to the tunnel through it.
                var ladder = Block("Ladder", Center(stair.x, stair.y) + ahead * (Lane - 0.3f), Quaternion.LookRotation(-ahead),
                    new Vector3(-0.6f, from, -0.3f), new Vector3(0.6f, to, 0.3f), MazeMeshes.Wood);
                ladder.GetComponent<BoxCollider>().isTrigger = true;
                ladder.AddComponent<Ladder>().Set(to);
                continue;
            }
            // Blocks climb to the way out one after another; leaps stand apart, to be jumped.
            bool leaps = stair.kind == MazeLayout.StairKind.Leaps;
            int n = leaps ? 4 : 7;
            float run = 2f * Lane / n;
            for (int i = 0; i < n; i++)
                Block("Stair", Center(stair.x, stair.y), Quaternion.LookRotation(ahead),
                    new Vector3(-Gap, from, -Lane + i * run), new Vector3(Gap, from + (to - from) * (i + 1) / n,
                        -Lane + (i + (leaps ? 0.5f : 1f)) * run), stone);
        }
    }

    private void Towers(List<Light> braziers)
    {
        foreach (var tower in layout.Towers)
        {
            Vector3 center = Center(tower.x, tower.y);
            // A stair winds up the inside, a sixteenth of a turn a step, from the door to each floor's
            // way out, and on a roofed tower up to the roof.
            int turn = 4 * tower.door;
            for (int level = 1; level <= 5; level++)
            {
                int steps = tower.steps[level - 1];
                float from = MazeLayout.LevelHeight(level - 1);
                float to = level < 5 ? MazeLayout.LevelHeight(level) : MazeLayout.TallWall;
                for (int k = 1; k <= steps; k++)
                {
                    float top = from + (to - from) * k / steps;
                    Block("TowerStep", center, Quaternion.Euler(0f, -(turn + k) * 22.5f, 0f),
                        new Vector3(1.4f, top - 0.5f, -0.8f), new Vector3(3.8f, top, 0.8f), stone);
                }
                turn += steps;
            }
            // A brazier on each corner of its top, lit through the night by the machines.
            for (int i = 0; i < 4; i++)
            {
                Vector3 corner = center + new Vector3(i % 2 == 0 ? -Half : Half, MazeLayout.TallWall, i < 2 ? -Half : Half);
                Block("Brazier", corner, Quaternion.identity, new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0.6f, 0.5f),
                    MazeMeshes.Fire, false);
                var light = new GameObject("BrazierLight").AddComponent<Light>();
                light.transform.SetParent(root, false);
                light.transform.position = corner + Vector3.up * 1.5f;
                light.type = LightType.Point;
                light.color = new Color(1f, 0.55f, 0.2f);
                light.range = 30f;
                light.intensity = 0f;
                light.shadows = LightShadows.None;
                braziers.Add(light);
            }
        }
    }

    // ------------------------------------------------------------------ the ground

    /// Slabs under the whole grid, open where the pits and the chasms are; each hole has a floor, and
    /// the spiked ones and the chasms a trigger at the bottom that kills.
    private void Ground(MazeGround ground)
    {
        var holes = ground.Pits.Concat(ground.Chasms).ToList();
        float edge = layout.Size * Half;
        var xs = new List<float> { -edge, edge };
        foreach (var hole in holes)
        {
            xs.Add(hole.min.x);
            xs.Add(hole.max.x);
        }
        xs.Sort();
        for (int i = 0; i + 1 < xs.Count; i++)
        {
            float x0 = xs[i], x1 = xs[i + 1];
            if (x1 - x0 < 0.01f) continue;
            float z = -edge;
            foreach (var hole in holes.Where(h => h.min.x < x1 - 0.01f && h.max.x > x0 + 0.01f).OrderBy(h => h.min.y))
            {
                if (hole.min.y > z) Land(x0, z, x1, hole.min.y, 0f);
                z = Mathf.Max(z, hole.max.y);
            }
            if (edge > z) Land(x0, z, x1, edge, 0f);
        }

        foreach (var hole in holes)
        {
            Land(hole.min.x, hole.min.y, hole.max.x, hole.max.y, -hole.depth);
            bool chasm = hole.depth >= MazeGround.ChasmDepth;
            if (!hole.spikes && !chasm) continue;
            var spikes = Block("SpikePit", Vector3.zero, Quaternion.identity, new Vector3(hole.min.x, -hole.depth, hole.min.y),
                new Vector3(hole.max.x, -hole.depth + 1.2f, hole.max.y), MazeMeshes.Steel);
            spikes.GetComponent<BoxCollider>().isTrigger = true;
            var pit = spikes.AddComponent<SpikePit>();
            if (chasm) pit.Set("ПРОПАСТЬ", "Пропасть не отдаёт того, что в неё упало.");
        }
    }

    private void Land(float x0, float z0, float x1, float z1, float top) =>
        Block("Ground", Vector3.zero, Quaternion.identity, new Vector3(x0, -Bottom, z0), new Vector3(x1, top, z1), stone);

    // ------------------------------------------------------------------ trees

    /// Woods in the groves and the thickets, the same trees on every machine, each handed to Firewood.
    private void Trees(int seed, MazeGround ground)
    {
        var random = new System.Random(seed * 7919 + 3);
        float Range(float a, float b) => a + (float)random.NextDouble() * (b - a);
        var leaves = MazeMeshes.Plain("MazeLeaves", new Color(0.12f, 0.2f, 0.08f));
        foreach (var hall in layout.Halls)
        {
            int each = hall.kind == MazeLayout.HallKind.Thicket ? 3 : hall.kind == MazeLayout.HallKind.Grove ? 2 : 0;
            for (int x = hall.x; x < hall.x + hall.width; x++)
                for (int y = hall.y; y < hall.y + hall.height; y++)
                    for (int i = 0; i < each; i++)
                    {
                        Vector3 at = Center(x, y) + new Vector3(Range(-3.2f, 3.2f), 0f, Range(-3.2f, 3.2f));
                        float scale = Range(0.65f, 1.15f);
                        bool dead = random.NextDouble() < 0.2;
                        if (ground.InPit(at.x, at.z, 1f)) continue;

                        var body = new GameObject(dead ? "DeadTree" : "Tree");
                        body.transform.SetParent(root, false);
                        body.transform.position = at;
                        Block("Trunk", at, Quaternion.identity, new Vector3(-0.3f, 0f, -0.3f), new Vector3(0.3f, 6f, 0.3f),
                            MazeMeshes.Wood, false, body.transform);
                        if (!dead)
                            Block("Crown", at, Quaternion.identity, new Vector3(-1.8f, 4f, -1.8f), new Vector3(1.8f, 7.5f, 1.8f),
                                leaves, false, body.transform);
                        var trunk = body.AddComponent<CapsuleCollider>();
                        trunk.radius = 0.35f;
                        trunk.height = 6f;
                        trunk.center = Vector3.up * 3f;
                        body.transform.localScale = Vector3.one * scale;
                        Firewood.Add(seed, body, trunk, scale, dead);
                    }
        }
    }
}
