/*
 * Rebuilds the creature population each time the maze builder produces a new seed. Update notices
 * the seed change and calls Populate, which destroys the previous root and reseeds the shared
 * random generator. It then draws cockroach swarms, scorpions, wall spiders and hanging spiders,
 * then floor packs, then deck packs, each creature placed under that one root. Every placement
 * draws from the same generator in a fixed order, so a given seed yields the same draws. Scenery
 * critters are skipped on the server, but their random draws are still made; monsters are spawned
 * on every machine.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

// Fills each day's maze with creatures: cockroach swarms, scorpions, wall and hanging
// spiders, and packs of monsters, on the floor and on the decks above it.
[RequireComponent(typeof(MazeBuilder))]
public partial class MazeFauna : MonoBehaviour
{
    /// <summary>
    /// When left unassigned, Awake finds a controller in the scene and takes the health component
    /// from it.
    /// </summary>
    [SerializeField] private FirstPersonController player;
    [SerializeField] private PlayerHealth health;

    [Header("Models, normalized to life size")]
    [SerializeField] private GameObject cockroach;
    [SerializeField] private GameObject scorpion;
    [SerializeField] private GameObject spider;
    [SerializeField] private GameObject crawler;
    [SerializeField] private GameObject skullhead;
    [SerializeField] private GameObject longneck;
    [SerializeField] private GameObject slasher;
    [SerializeField] private GameObject cyclops;

    [Header("Voices")]
    [SerializeField] private Monster.Voice voice;

    [Header("Materials")]
    [SerializeField] private Material web;
    [SerializeField] private Material standIn;

    /// <summary>
    /// Each count is density times open cells divided by a hundred, rounded: 2.7 swarms with 400
    /// open cells gives RoundToInt(2.7 * 4) = 11.
    /// </summary>
    [Header("How many a day, per hundred maze cells")]
    [SerializeField] private float swarmDensity = 2.7f;
    [SerializeField] private float scorpionDensity = 2.2f;
    [SerializeField] private float wallSpiderDensity = 2.7f;
    [SerializeField] private float hangingSpiderDensity = 2.2f;
    [SerializeField] private float packDensity = 4.5f;
    [SerializeField] private float deckPackDensity = 9f;

    private MazeBuilder builder;
    private Transform root;
    private Transform eye;
    private int nextId;
    /// <summary>
    /// Starts at int.MinValue so that the first maze built is normally seen as new by Update.
    /// </summary>
    private int seed = int.MinValue;
    /// <summary>
    /// Shared by every placement and jitter draw; adding or reordering a draw changes everything
    /// placed after it.
    /// </summary>
    private System.Random random;

    static readonly Critter.Habit CockroachHabit = new Critter.Habit
    {
        speed = 0.9f, burst = 0.8f, rest = 1.2f, climb = 2.5f, scatter = 3f, turn = 3f, radius = 0.06f };
    static readonly Critter.Habit ScorpionHabit = new Critter.Habit
    {
        speed = 0.35f, burst = 1.6f, rest = 3f, climb = 1.4f, scatter = 1.8f, turn = 1.2f, radius = 0.15f };
    static readonly Critter.Habit SpiderHabit = new Critter.Habit
    {
        speed = 0.7f, burst = 1.2f, rest = 2.5f, climb = 6f, scatter = 2.5f, turn = 2f, radius = 0.2f };

    // Packs, by kind: how many of a kind may be alive at once, and how many come together.
    static readonly int[] PackCaps = { 999, 999, 999, 3, 1 };
    /// <summary>
    /// Indexed by (int)kind, with x the fewest and y the most in one pack, both inclusive.
    /// </summary>
    static readonly Vector2Int[] PackSizes = { new Vector2Int(4, 7), new Vector2Int(3, 5),
                                               new Vector2Int(2, 3), new Vector2Int(1, 2), new Vector2Int(1, 1) };
    /// <summary>
    /// Adds one to the top bound so that a picker with an exclusive top, such as
    /// System.Random.Next, covers the whole range: (4, 7) becomes between(4, 8).
    /// </summary>
    public static int PackSize(Monster.Kind kind, Func<int, int, int> between)
        => between(PackSizes[(int)kind].x, PackSizes[(int)kind].y + 1);

    public FirstPersonController Player => player;
    public PlayerHealth Health => health;
    /// <summary>
    /// Null until Awake has found the builder, or while the builder has no layout.
    /// </summary>
    public MazeLayout Layout => builder != null ? builder.Layout : null;
    public int Seed => seed;


    void Awake()
    {
        builder = GetComponent<MazeBuilder>();
        if (player == null) player = FindAnyObjectByType<FirstPersonController>();
        if (health == null && player != null) health = player.GetComponent<PlayerHealth>();

        // The sync that keeps the monsters the same for every player.
        if (GetComponent<MonsterSync>() == null) gameObject.AddComponent<MonsterSync>();
    }

    // A new maze comes with a new seed; polling on the seed is how a regeneration is noticed.
    void Update()
    {
        // Nothing to do until a layout exists, and nothing to redo while its seed is unchanged.
        if (builder.Layout == null || builder.Seed == seed) return;
        // A client without a player waits; the seed is not recorded, so population happens on a
        // later frame once a player exists.
        if (player == null && !NetConfig.IsServer) return;
        seed = builder.Seed;

        // Resolved only once: the player's camera, else the player, else this object, so critters
        // always get some transform to watch.
        if (eye == null)
        {
            Camera cam = player != null ? player.GetComponentInChildren<Camera>() : null;
            eye = cam != null ? cam.transform : player != null ? player.transform : transform;
        }
        Populate(builder.Layout);
    }

    void Populate(MazeLayout layout)
    {
        // Destroying the old root takes every creature of the previous maze with it.
        if (root != null) Destroy(root.gameObject);
        root = new GameObject("Fauna_" + seed).transform;
        root.SetParent(transform, false);

        // Derived only from the seed, so every machine with the same seed draws the same sequence
        // here.
        random = new System.Random(seed * 4241 + 17);
        nextId = 0;

        // Open cells are the maze proper minus the hub and the nooks; all counts below scale with
        // how many there are.
        var open = new List<Vector2Int>();
        for (int x = 0; x < layout.Size; x++)
            for (int y = 0; y < layout.Size; y++)
                if (MazeSpace.InMaze(layout, new Vector2Int(x, y))
                    && !layout.Nooks.Contains((x, y))) open.Add(new Vector2Int(x, y));
        float hundreds = open.Count / 100f;

        // Cockroach swarms start in dead ends and in ruins.
        var owed = open.FindAll(c => MazeSpace.OpenSides(layout, c) == 1
            || HallAt(layout, c) == MazeLayout.HallKind.Ruins);
        // Chosen cells are not removed from the list, so two swarms can share a cell; the loop
        // also stops early if no dead end or ruin exists.
        int swarms = Mathf.RoundToInt(swarmDensity * hundreds);
        for (int i = 0; i < swarms && owed.Count > 0; i++)
        {
            Vector2Int cell = owed[random.Next(owed.Count)];
            // Three to six roaches gathered around one spot.
            Vector2 at = new Vector2(Range(-3f, 3f), Range(-3f, 3f));
            int count = random.Next(3, 7);
            for (int k = 0; k < count; k++)
                Crawl("Cockroach", cockroach, 0.14f, CockroachHabit, layout, cell, -1,
                    at + new Vector2(Range(-0.6f, 0.6f), Range(-0.6f, 0.6f)));
        }

        // Scorpions may land anywhere open, repeats included.
        int scorpions = Mathf.RoundToInt(scorpionDensity * hundreds);
        for (int i = 0; i < scorpions; i++)
            Crawl("Scorpion", scorpion, 0.32f, ScorpionHabit, layout, Pick(open), -1,
                new Vector2(Range(-3f, 3f), Range(-3f, 3f)));

        // A wall spider needs a face at least five high, so each side is tried in turn.
        int wallSpiders = Mathf.RoundToInt(wallSpiderDensity * hundreds);
        for (int i = 0; i < wallSpiders; i++)
        {
            Vector2Int cell = Pick(open);
            int side = random.Next(4);
            for (int tries = 0; tries < 4 && MazeSpace.FaceHeight(layout, cell, side) < 5f; tries++)
                side = (side + 1) % 4;
            // After the loop every side has been tried once; a cell with no high face gets no
            // spider, so fewer than the computed count can appear.
            if (MazeSpace.FaceHeight(layout, cell, side) < 5f) continue;
            Crawl("Spider", spider, 0.42f, SpiderHabit, layout, cell, side,
                new Vector2(Range(-3f, 3f), Range(0.3f, 2.5f)));
        }

        // And the ones that hang across a corridor, outside the halls and the buildings.
        var aloft = open.FindAll(c => Corridor(layout, c) >= 0
            && HallAt(layout, c) == null
            && !layout.Built(c.x, c.y));
        // Each chosen cell is removed, so a corridor cell holds at most one hanging spider and the
        // count is capped by how many such cells exist.
        int hanging = Mathf.RoundToInt(hangingSpiderDensity * hundreds);
        for (int i = 0; i < hanging && aloft.Count > 0; i++)
        {
            int j = random.Next(aloft.Count);
            Hang(layout, aloft[j]);
            aloft.RemoveAt(j);
        }

        // Monsters are placed after all scenery so that the scenery draws come first in the shared
        // sequence.
        PlaceMonsters(layout, open, Mathf.RoundToInt(packDensity * hundreds));
        PlaceOnDecks(layout);
    }

    float Range(float a, float b) => a + (float)random.NextDouble() * (b - a);
    T Pick<T>(List<T> list) => list[random.Next(list.Count)];

    /// <summary>
    /// Returns the kind of the first hall whose rectangle contains the cell, or null outside every
    /// hall.
    /// </summary>
    static MazeLayout.HallKind? HallAt(MazeLayout layout, Vector2Int c)
    {
        foreach (var h in layout.Halls)
            if (c.x >= h.x && c.x < h.x + h.width && c.y >= h.y && c.y < h.y + h.height)
                return h.kind;
        return null;
    }

    // The side across which a corridor runs between two tall walls, open at both ends;
    // -1 where there is none.
    static int Corridor(MazeLayout layout, Vector2Int c)
    {
        // Only sides 0 and 1 are tested, each with its opposite: side 0 checks east and west walls
        // with north and south open, so a 0 means a north–south corridor. A height over 20 matches
        // only a shut tall wall, never a climbing one.
        for (int side = 0; side < 2; side++)
        {
            int along = side + 1, across = side + 2;
            if (MazeSpace.FaceHeight(layout, c, side) > 20f
                && MazeSpace.FaceHeight(layout, c, across) > 20f
                && MazeSpace.Open(layout, c, along) && MazeSpace.Open(layout, c, (along + 2) % 4))
                return side;
        }
        return -1;
    }

    // A root with the model, or a stand-in shape, as its first child, scaled by a random
    // jitter. Scenery is not made on the server.
    Transform Creature(string name, GameObject model, float size,
        Func<Transform, float, GameObject> standInShape, bool scenery = false)
    {
        // Drawn before the server returns, so the server and clients consume the same number of
        // random values.
        float jitter = Range(0.85f, 1.15f);
        if (scenery && NetConfig.IsServer) return null;
        var root = new GameObject(name);
        root.transform.SetParent(this.root, false);
        GameObject shape;
        if (model != null)
        {
            shape = Instantiate(model, root.transform, false);
            shape.transform.localScale *= jitter;
        }
        else shape = standInShape(root.transform, size * jitter);
        // Renamed and moved to index 0 so that the body is the first child of the root.
        shape.name = "Body";
        shape.transform.SetSiblingIndex(0);
        return root.transform;
    }

    void Crawl(string name, GameObject model, float size, Critter.Habit habit,
        MazeLayout layout, Vector2Int cell, int face, Vector2 at)
    {
        Func<Transform, float, GameObject> shape = name == "Spider" ? SpiderShape : BugShape;
        var root = Creature(name, model, size, shape, scenery: true);
        // Drawn even when no root was made, keeping the draw count equal across server and
        // clients.
        float heading = Range(0f, 2 * Mathf.PI);
        if (root != null)
            root.gameObject.AddComponent<Critter>()
                .Init(layout, habit, eye, cell, face, at, heading);
    }

    void Hang(MazeLayout layout, Vector2Int cell)
    {
        // Cells come from the aloft list, so Corridor returns a real side here and Outward is
        // never indexed with -1.
        int side = Corridor(layout, cell);
        Vector3 center = MazeSpace.Center(layout, cell), outward = MazeSpace.Outward(side);
        Vector3 along = MazeSpace.Along(side) * Range(-3f, 3f);
        float height = Range(7f, 10f);
        // The thread runs from one tall wall face to the other, four yards each side of the
        // centre, at a random height of seven to ten with the far end tilted by up to 0.6.
        Vector3 from = center + along + outward * 4f + Vector3.up * height;
        Vector3 to = center + along - outward * 4f + Vector3.up * (height + Range(-0.6f, 0.6f));
        var root = Creature("HangingSpider", spider, 0.36f, SpiderShape, scenery: true);
        float anchorAt = Range(0.3f, 0.7f), hang = Range(1.5f, 2.2f);
        if (root != null)
            root.gameObject.AddComponent<HangingSpider>()
                .Init(from, to, anchorAt, hang, 0.36f, web, eye);
    }

    /// <summary>
    /// Scales the kind's ring to the maze width against a base of seven, never below one: ring 3
    /// with width 14 gives RoundToInt(6) = 6.
    /// </summary>
    static int RingOf(Monster.Kind kind, MazeLayout layout)
        => Mathf.Max(1, Mathf.RoundToInt(Monster.For(kind).ring * layout.Width / 7f));

    /// <summary>
    /// Deck levels one to four are scanned separately, each with its own pack count.
    /// </summary>
    void PlaceOnDecks(MazeLayout layout)
    {
        // Packs on the decks above the floor, their starting cells kept apart.
        for (int lv = 1; lv < 5; lv++)
        {
            var decks = new List<Vector2Int>();
            for (int x = 0; x < layout.Size; x++)
                for (int y = 0; y < layout.Size; y++)
                    if (layout.Deck(lv, x, y)) decks.Add(new Vector2Int(x, y));
            // With 45 deck cells and density 9, RoundToInt(4.05) gives 4 packs, fewer if the
            // spacing rule runs out of cells.
            int packs = Mathf.RoundToInt(decks.Count * deckPackDensity / 100f);
            var seeds = new List<Vector2Int>();
            // A Fisher–Yates shuffle from the shared generator, so the first far-enough cells are
            // a random but seed-fixed pick.
            for (int i = decks.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (decks[i], decks[j]) = (decks[j], decks[i]);
            }
            foreach (var cell in decks)
            {
                if (seeds.Count >= packs) break;
                // A cell closer than four steps in Manhattan distance to an earlier pack start is
                // skipped, keeping packs apart.
                if (seeds.Exists(p => Mathf.Abs(p.x - cell.x) + Mathf.Abs(p.y - cell.y) < 4)) continue;
                seeds.Add(cell);
                // Only the first three kinds appear on decks, in packs of two or three.
                var kind = (Monster.Kind)random.Next(3);
                // Monsters start at the deck height for this level, spread up to two yards around
                // the cell centre.
                Vector3 at = MazeSpace.Center(layout, cell) + Vector3.up * MazeLayout.LevelHeight(lv);
                var pack = new Monster.Pack();
                int n = random.Next(2, 4);
                for (int k = 0; k < n; k++)
                    Spawn(kind, at + new Vector3(Range(-2f, 2f), 0f, Range(-2f, 2f)),
                          false, pack);
            }
        }
    }

    public Monster Spawn(Monster.Kind kind, Vector3 at, bool horde,
        Monster.Pack pack = null, Prey quarry = null, int id = -1)
    {
        // Without an id, a horde takes one from the sync and the rest count up from zero.
        if (id < 0) id = horde ? MonsterSync.NextHordeId() : nextId++;
        GameObject model = kind switch
        {
            Monster.Kind.Crawler => crawler,
            Monster.Kind.Skullhead => skullhead,
            Monster.Kind.Longneck => longneck,
            Monster.Kind.Slasher => slasher,
            _ => cyclops,
        };
        var stats = Monster.For(kind);
        var root = Creature(kind.ToString(), model, stats.height,
            (parent, size) => MonsterShape(parent, size, stats.radius,
                kind == Monster.Kind.Crawler));

        // The height is replaced with the walkable height at that spot, so callers need only the
        // horizontal position right.
        at.y = MazeGround.WalkAt(at);
        root.SetPositionAndRotation(at, Quaternion.Euler(0f, Range(0f, 360f), 0f));

        var ai = root.gameObject.AddComponent<Monster>();
        // The id and the seed go to the monster, so monsters built from the same seed and order
        // get the same ids on every machine.
        ai.Init(kind, id, seed, builder.Layout, voice, horde, pack, quarry);
        return ai;
    }

    GameObject Shape(Transform parent, PrimitiveType type, Vector3 position, Vector3 scale,
        Vector3 euler = default)
    {
        var o = GameObject.CreatePrimitive(type);
        Destroy(o.GetComponent<Collider>());
        o.transform.SetParent(parent, false);
        o.transform.SetLocalPositionAndRotation(position, Quaternion.Euler(euler));
        o.transform.localScale = scale;
        var r = o.GetComponent<MeshRenderer>();
        r.sharedMaterial = standIn;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return o;
    }

    GameObject BugShape(Transform parent, float length)
    {
        var root = new GameObject("StandIn");
        root.transform.SetParent(parent, false);
        // A thorax and a head, so it faces somewhere.
        Shape(root.transform, PrimitiveType.Sphere,
            new Vector3(0f, length * 0.14f, 0f), new Vector3(0.55f, 0.25f, 1f) * length);
        Shape(root.transform, PrimitiveType.Sphere,
            new Vector3(0f, length * 0.16f, length * 0.48f), Vector3.one * length * 0.28f);
        return root.gameObject;
    }

    // A body and a head, with legs drawn as thin boxes, four to a side.
    GameObject SpiderShape(Transform parent, float span)
    {
        var root = new GameObject("StandIn");
        root.transform.SetParent(parent, false);
        Shape(root.transform, PrimitiveType.Sphere,
            new Vector3(0f, span * 0.16f, -span * 0.12f), new Vector3(0.3f, 0.24f, 0.36f) * span);
        Shape(root.transform, PrimitiveType.Sphere,
            new Vector3(0f, span * 0.14f, span * 0.1f), new Vector3(0.2f, 0.16f, 0.22f) * span);
        for (int i = 0; i < 8; i++)
        {
            float side = i < 4 ? -1f : 1f;
            // Legs are spread across each side at -55, -19, 17 and 53 degrees from square,
            // mirrored by the side sign.
            float swept = -55f + i % 4 * 36f;
            var euler = new Vector3(-12f, side * (90f + swept), 0f);
            var along = Quaternion.Euler(0f, side * (90f + swept), 0f) * Vector3.forward;
            Shape(root.transform, PrimitiveType.Cube,
                along * span * 0.25f + new Vector3(0f, span * 0.1f, span * 0.05f),
                new Vector3(0.02f, 0.02f, 0.5f) * span, euler);
        }
        return root.gameObject;
    }

    GameObject MonsterShape(Transform parent, float height, float radius, bool crawls)
    {
        var root = new GameObject("StandIn");
        root.transform.SetParent(parent, false);
        // The capsule is turned 90 degrees about x so that it lies along the direction of travel
        // rather than standing up.
        if (crawls)
        {
            Shape(root.transform, PrimitiveType.Capsule,
                new Vector3(0f, height * 0.45f, 0f), new Vector3(radius * 1.6f, height * 0.6f, radius * 1.6f), new Vector3(90f, 0f, 0f));
            // The head, ahead in the direction of travel.
            Shape(root.transform, PrimitiveType.Sphere,
                new Vector3(0f, height * 0.6f, height * 0.75f), Vector3.one * height * 0.45f);
        }
        else
        {
            Shape(root.transform, PrimitiveType.Capsule,
                new Vector3(0f, height * 0.42f, 0f), new Vector3(radius * 1.8f, height * 0.42f, radius * 1.4f));
            Shape(root.transform, PrimitiveType.Sphere,
                new Vector3(0f, height * 0.9f, height * 0.04f), Vector3.one * height * 0.2f);
        }
        return root.gameObject;
    }
}
