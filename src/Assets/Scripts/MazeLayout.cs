/*
 * Generates a square grid labyrinth from a seed and then answers queries about it: which edges
 * between cells are open, what each wall is made of and how high it is, which raised decks, links
 * and stairs exist on upper levels, and where towers, roof runs, halls, enclaves, nooks, vaults
 * and machines sit. The constructor sizes every grid from the ring width and runs fifteen build
 * passes in a fixed order. Each pass gets its own Random derived from the seed and its pass
 * number. Passes share mutable per-cell arrays (open flags, wall kinds and heights for each cell's
 * east and north edge, root ownership, zone, enclave id, hall flags, per-level decks and links),
 * and later passes read what earlier ones wrote, so their order matters. Each edge is stored once,
 * on its west or south cell, and side indices 0 to 3 mean east, north, west, south throughout.
 */
using System;
using System.Collections.Generic;
using static System.Math;

/// <summary>
/// The shape of the labyrinth: four roots grow out of the gates of one hub,
/// join, loop, and are dressed with halls, enclaves, raised ways, towers,
/// roofs, secrets and machines. Every seed is a new shape.
/// This class only says where the walls go.
/// </summary>
public sealed class MazeLayout
{
    /// <summary>
    /// World units per grid cell; CellCenter multiplies a cell's offset from Center by it, so the
    /// cell two columns east of Center sits at x = 24.
    /// </summary>
    public const float CellSize = 12f;
    /// <summary>
    /// Side of the square hub in cells; HubCells / 2 = 4 serves as the hub's half-width, so with
    /// Center 18 the hub covers columns and rows 14 to 22.
    /// </summary>
    public const int HubCells = 9;
    /// <summary>
    /// Height HeightSide reports for any Wall.High edge; AddNooks closes nooks with walls of this
    /// kind.
    /// </summary>
    public const float HighWall = 2.15f;
    /// <summary>
    /// Height of tower walls and roof edges and the most common roll for a Tall wall; fake and
    /// cracked secret walls are capped at it.
    /// </summary>
    public const float TallWall = 38f;
    /// <summary>
    /// Clearance a raised walkway needs under the top of a wall: Crossable lets a level pass a wall
    /// only if its top is at least this far above that level's floor, or at least 0.6 below it. At
    /// level 1 (floor 7) a wall blocks when its height lies strictly between 6.4 and 11.8.
    /// </summary>
    public const float TunnelRoom = 4.8f;
    /// <summary>
    /// Number of Zone values; every per-zone odds table below holds one entry per zone, in enum
    /// order.
    /// </summary>
    public const int Zones = 7;

    /// <summary>
    /// Count of enclave ids handed out; AddEnclaves takes one back when it rolls an attempt back,
    /// and AddWays visits ids 0 to Enclaves - 1.
    /// </summary>
    public int Enclaves { get; private set; }

    /// <summary>
    /// Size = HubCells + 2 * Width, so the default ring of 14 gives a 37-cell square with Center
    /// 18; Seed feeds every per-pass Random.
    /// </summary>
    public readonly int Size, Center, Width, Seed;

    /// <summary>
    /// openEast[x, y] is true when the edge between (x, y) and (x + 1, y) can be walked, and
    /// openNorth likewise for (x, y + 1); west and south edges are read from the neighbour's flag,
    /// so each edge has one entry, and IsOpen and OpenEast report the grid's outer edges as closed.
    /// </summary>
    private readonly bool[,] openEast, openNorth;

    /// <summary>
    /// Which of the four roots each cell belongs to, -1 in the hub.
    /// </summary>
    private readonly int[,] part;

    public bool IsHub(int x, int y)
    {
        // A cell is in the hub when both its column and its row lie within HubCells / 2 = 4 of
        // Center, so with Center 18 (22, 14) is hub and (23, 18) is not.
        return Abs(x - Center) <= HubCells / 2 && Abs(y - Center) <= HubCells / 2;
    }
    /// <summary>
    /// Wall kind per edge, laid out like the open flags; StyleWalls fills it, and later passes only
    /// overwrite single edges (towers, nooks, secrets, unsealing).
    /// </summary>
    private readonly Wall[,] wallEast, wallNorth;

    /// <summary>
    /// Only Tall and Fake walls take their height from the height arrays; HeightSide gives every
    /// other kind a fixed height, from 0 for Open up to 5.2 for Climb.
    /// </summary>
    public enum Wall
    {
        Open,
        Tall,
        Crumbled,
        Low,
        Climb,
        High,
        /// <summary>
        /// Set only by AddSecrets, on an edge whose open flag stays set; Crossable treats it as a
        /// block on every raised level.
        /// </summary>
        Fake,
    }

    /// <summary>
    /// Numbered North 0, East 1, South 2, West 3, unlike the side indices used elsewhere; the value
    /// also serves as a root index, so root 0 grows from the north gate, and Joined compares group
    /// entries by it.
    /// </summary>
    public enum Side { North, East, South, West }

    /// <summary>
    /// Enum order is the index into every per-zone table, HallKinds and WallOdds included.
    /// </summary>
    public enum Zone { Concrete, Overgrown, Ruined, Marsh, Barren, Machine, Ossuary }

    /// <summary>
    /// Heights for east and north edges; RaiseWalls fills them only for Tall walls, and HeightSide
    /// reads them only for Tall and Fake ones.
    /// </summary>
    private readonly float[,] heightEast, heightNorth;
    /// <summary>
    /// Edges AddRoofs has claimed for a tower's roof run; SetRoof also raises each one to TallWall.
    /// </summary>
    private readonly bool[,] roofEast, roofNorth;
    /// <summary>
    /// Zone per cell from AddZones; hub cells and the gate ring stay Concrete.
    /// </summary>
    private readonly Zone[,] zone;
    /// <summary>
    /// Enclave id per cell, -1 outside every enclave; Rejoin can grow an enclave past its seed
    /// region, and Unseal sets a dissolved one back to -1.
    /// </summary>
    private readonly int[,] enclave;
    /// <summary>
    /// Cells inside a hall rectangle; AddHalls opens all of a hall's interior edges.
    /// </summary>
    private readonly bool[,] hall;
    /// <summary>Height between one floor and the next.</summary>
    public const float LevelRise = 7f;
    /// <summary>
    /// Floors 0 (ground) to 4; decks and links use levels 1 to 4, and StairSpot allows stairs
    /// starting at level 3 at most, since each needs a floor above.
    /// </summary>
    public const int Levels = 5;
    /// <summary>
    /// Floor height of a level; level 3, for example, stands at 21.
    /// </summary>
    public static float LevelHeight(int level) => level * LevelRise;

    /// <summary>
    /// deck[level, x, y] marks a raised floor over a cell at that level; index 0 is allocated, but
    /// placement and queries only use levels 1 to Levels - 1.
    /// </summary>
    private readonly bool[,,] deck;
    /// <summary>
    /// Raised links across an edge at a level, stored like the ground flags on the west or south
    /// cell; Link writes them and Passage reads them by side.
    /// </summary>
    private readonly bool[,,] passEast, passNorth;
    /// <summary>
    /// At most one stair per cell, keyed x + y * Size; Rise overwrites any earlier entry for the
    /// same cell.
    /// </summary>
    private readonly Dictionary<int, Stair> stairs = new Dictionary<int, Stair>();
    /// <summary>
    /// Cell key x + y * Size mapped to the tower's index in Towers; Free, Spot and Pocket treat
    /// these cells as occupied.
    /// </summary>
    private readonly Dictionary<int, int> towerAt = new Dictionary<int, int>();
    /// <summary>
    /// Level-1 decks of multi-level climbs into enclaves; AddLeaps puts no leap stair against them.
    /// </summary>
    private readonly HashSet<int> sealedDecks = new HashSet<int>();
    // every deck laid by a way into an enclave, keyed with its level
    private readonly HashSet<int> wayDecks = new HashSet<int>();

    /// <summary>
    /// Rise records Blocks unless it turns a flight into a Ladder against a tall wall; Leaps come
    /// only from AddLeaps.
    /// </summary>
    public enum StairKind { Blocks, Ladder, Leaps }

    /// <summary>
    /// One flight between floors: it stands on cell (x, y) at level and climbs across its exit side
    /// onto the neighbouring deck one level up.
    /// </summary>
    public readonly struct Stair
    {
        public readonly int x, y;
        /// <summary>The floor the stairs start on, 0 to 3.</summary>
        public readonly int level;
        /// <summary>0 east, 1 north, 2 west, 3 south: way off the top floor.</summary>
        public readonly int exit;
        public readonly StairKind kind;

        public Stair(int x, int y, int level, int exit, StairKind kind)
        {
            this.x = x;
            this.y = y;
            this.level = level;
            this.exit = exit;
            this.kind = kind;
        }
    }

    /// <summary>
    /// A tower cell walled Tall on all four sides: door is its one open side, top the highest level
    /// tried for an exit, steps[i] the turn taken for level i + 1 (8 or 12, with steps[4] 12 for a
    /// kept roof), and exits[level] the side whose raised way leads down from that level, -1 where
    /// none fitted; exits[5] is the roof side.
    /// </summary>
    public readonly struct Tower
    {
        public readonly int x, y, door, top;
        public readonly bool roof;

        public readonly int[] steps, exits;

        public Tower(int x, int y, int door, int top, bool roof, int[] steps, int[] exits)
        {
            this.x = x;
            this.y = y;
            this.door = door;
            this.top = top;
            this.roof = roof;
            this.steps = steps;
            this.exits = exits;
        }
    }

    /// <summary>
    /// Dressing for a hall; HallKinds lists which kinds each zone can draw.
    /// </summary>
    public enum HallKind { Meadow, Grove, Ruins, Pond, Pillars, Quarry, Gears, Crypt, Chasm, Thicket }

    /// <summary>
    /// A rectangle of cells at (x, y) spanning width by height; Contains is half-open, so a 2 by 3
    /// hall at (5, 7) covers x 5 to 6 and y 7 to 9.
    /// </summary>
    public readonly struct Hall
    {
        public readonly int x, y, width, height;
        public readonly HallKind kind;
        public Hall(int x, int y, int width, int height, HallKind kind)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
            this.kind = kind;
        }

        public bool Contains(int cx, int cy) =>
            cx >= x && cx < x + width && cy >= y && cy < y + height;
    }

    /// <summary>
    /// Halls in placement order; FreeFor keeps halls from touching, so HallAt finds at most one for
    /// any cell.
    /// </summary>
    public readonly List<Hall> Halls = new List<Hall>();

    /// <summary>
    /// Declaration order matters: AddMachine keys Vines through Portcullis by edge, Crusher by edge
    /// and level, and every later kind by cell and level, and KeepsReach treats Vines, Cracked and
    /// Portcullis as shut edges, all through comparisons on these values.
    /// </summary>
    public enum MachineKind : byte
    {
        Vines,
        Cracked,
        Slider,
        Portcullis,
        /// <summary>Throws the portcullis it belongs to.</summary>
        Lever,
        Drum,
        Gear,
        Saw,
        Pendulum,
        Arrows,
        Collapse,
        Boulder,
        Squeeze,
        Crusher,
        Vent,
        Chimes,
        BearTrap,
        Spores,
        Mud,
    }

    /// <summary>
    /// One record type for every machine kind; id is its index in Machines, and x, y, level and
    /// side place it. What AddMachines stores in the five spare fields depends on the kind: a
    /// Slider keeps its partner's id, slide direction, link flag, phase and period, and a
    /// Portcullis keeps its lever's id.
    /// </summary>
    public readonly struct Machine
    {
        public readonly int id;
        public readonly MachineKind kind;
        public readonly int x, y, level, side;
        public readonly int a, b, c;
        public readonly float p, q;
        public Machine(int id, MachineKind kind, int x, int y, int level, int side,
            int a, int b, int c, float p, float q)
        { this.id = id; this.kind = kind; this.x = x; this.y = y; this.level = level;
          this.side = side; this.a = a; this.b = b; this.c = c; this.p = p; this.q = q; }
    }

    /// <summary>
    /// Machines by id; the three lookup maps below hold indexes into this list.
    /// </summary>
    public readonly List<Machine> Machines = new List<Machine>();
    /// <summary>
    /// EdgeKey mapped to machine id for the edge kinds Vines, Cracked, Slider and Portcullis.
    /// </summary>
    private readonly Dictionary<int, int> edgeMachine = new Dictionary<int, int>();
    /// <summary>
    /// Cell key x + y * Size + level * Size * Size mapped to machine id; levers live here too, and
    /// a boulder's whole run maps to the one boulder id.
    /// </summary>
    private readonly Dictionary<int, int> cellMachine = new Dictionary<int, int>();
    /// <summary>
    /// Key EdgeKey * Levels + level mapped to a Crusher's id, so one edge can carry a crusher on
    /// each level.
    /// </summary>
    private readonly Dictionary<int, int> tunnelMachine = new Dictionary<int, int>();
    /// <summary>
    /// Wall faces keyed (x + y * Size) * 4 + side, so the two faces of one wall are separate
    /// entries.
    /// </summary>
    private readonly HashSet<int> niches = new HashSet<int>();

    /// <summary>
    /// Dead ends AddNooks closed off behind a High wall.
    /// </summary>
    public readonly List<(int x, int y)> Nooks = new List<(int x, int y)>();

    /// <summary>
    /// Dead ends AddSecrets turned into hidden rooms behind vines, a fake wall or a cracked wall.
    /// </summary>
    public readonly List<(int x, int y)> Vaults = new List<(int x, int y)>();

    /// <summary>
    /// Towers in build order; towerAt maps cells to these indexes, and only the first towers built
    /// can be roofed.
    /// </summary>
    public readonly List<Tower> Towers = new List<Tower>();

    public bool CellMachine(int x, int y, int level, out Machine machine)
    {
        machine = default;
        // The cell map holds every kind except the four edge kinds and Crusher; only deck
        // collapses use levels above 0.
        if (!Inside(x, y) || !cellMachine.TryGetValue(x + y * Size + level * Size * Size, out var id)) return false;
        machine = Machines[id];
        return true;
    }

    /// <summary>
    /// Group of each root; each root starts in its own group, and JoinParts merges groups whenever
    /// it opens doors between two roots.
    /// </summary>
    private readonly int[] group = { 0, 1, 2, 3 };

    /// <summary>
    /// Chebyshev distance from the hub's rim: 0 or less inside the hub and 1 for the ring holding
    /// the gates; with Center 18, (25, 20) gives max(7, 2) - 4 = 3.
    /// </summary>
    public int Ring(int x, int y) =>
        Max(Abs(x - Center), Abs(y - Center)) - HubCells / 2;

    /// <summary>
    /// Cells outside the hub, 1369 - 81 = 1288 for the default ring; most count targets below are
    /// derived from it.
    /// </summary>
    public int MazeCells => Size * Size - HubCells * HubCells;

    public IEnumerable<Stair> Stairs => stairs.Values;

    /// <summary>
    /// Per-zone factor on Grow's branching chance, the chance of growing from a random active cell
    /// instead of the newest one.
    /// </summary>
    private static readonly double[] Branching = { 1, 2, 5, 2.5, 0.7, 1.3, 0.8 };
    /// <summary>
    /// Per-zone chance that Grow keeps going in the direction it came from when that way is free.
    /// </summary>
    private static readonly double[] Onward = { 0.33, 0.3, 0.3, 0.3, 0.78, 0.72, 0.06 };
    /// <summary>
    /// Per-zone chance that Braid opens a dead end toward a neighbour in the same root.
    /// </summary>
    private static readonly double[] Braids = { 0.08, 0.3, 0.2, 0.55, 0.04, 0.18, 0 };
    /// <summary>
    /// Per-zone factor on the base loop chance in AddLoops.
    /// </summary>
    private static readonly double[] LoopFactor = { 1, 1.2, 1.5, 1.4, 0.6, 1, 0.4 };

    /// <summary>
    /// Direction table for Grow, ordered east, west, north, south; the dir kept with each active
    /// cell indexes this table, not Sides.
    /// </summary>
    private static readonly (int dx, int dy)[] Steps = { (1, 0), (-1, 0), (0, 1), (0, -1) };
    /// <summary>
    /// Side table: 0 east, 1 north, 2 west, 3 south, so (side + 2) % 4 is the opposite side, and
    /// sides 0 and 1 are the edges a cell stores itself.
    /// </summary>
    private static readonly (int dx, int dy)[] Sides = { (1, 0), (0, 1), (-1, 0), (0, -1) };

    /// <summary>
    /// Per-zone hall kinds, drawn uniformly, so repeats weight a kind: an Ossuary hall is a Crypt
    /// three times in four.
    /// </summary>
    private static readonly HallKind[][] HallKinds =
    {
        new[] { HallKind.Meadow, HallKind.Grove, HallKind.Ruins, HallKind.Pond, HallKind.Pillars, HallKind.Quarry, HallKind.Chasm },
        new[] { HallKind.Meadow, HallKind.Grove, HallKind.Pond, HallKind.Thicket, HallKind.Thicket, HallKind.Meadow },
        new[] { HallKind.Ruins, HallKind.Pillars, HallKind.Quarry, HallKind.Chasm, HallKind.Ruins },
        new[] { HallKind.Pond, HallKind.Grove, HallKind.Pond, HallKind.Thicket, HallKind.Meadow },
        new[] { HallKind.Quarry, HallKind.Ruins, HallKind.Pillars, HallKind.Chasm },
        new[] { HallKind.Gears, HallKind.Gears, HallKind.Pillars, HallKind.Chasm },
        new[] { HallKind.Crypt, HallKind.Crypt, HallKind.Pillars, HallKind.Crypt },
    };

    /// <summary>What a closed wall inside one root is made of, per zone:
    /// cumulative odds of crumbled, low, climb and high, the rest tall.
    /// <see cref="Wall.Fake"/> is nowhere in these columns.</summary>
    private static readonly double[][] WallOdds =
    {
        new[] { 0.045, 0.080, 0.115, 0.135 }, // concrete
        new[] { 0.050, 0.120, 0.150, 0.170 }, // overgrown
        new[] { 0.120, 0.200, 0.260, 0.290 }, // ruined
        new[] { 0.060, 0.100, 0.130, 0.150 }, // marsh
        new[] { 0.070, 0.120, 0.170, 0.200 }, // barren
        new[] { 0.010, 0.030, 0.090, 0.120 }, // machine
        new[] { 0.030, 0.050, 0.070, 0.110 }, // ossuary
    };

    /// <summary>
    /// Per-zone base chances for machine placement, indexed by Zone; Roll multiplies many of them
    /// by a ring-based scale, so the same entry grows with distance from the hub.
    /// </summary>
    private static readonly double[] SqueezeOdds =
        { 0.015, 0, 0.01, 0, 0.02, 0.06, 0.04 };

    private static readonly double[] GrateOdds =
        { 0.02, 0.01, 0.03, 0.01, 0.02, 0.05, 0.05 };
    /// <summary>
    /// Drums are far likelier in the Machine zone (0.35 against 0.02 to 0.06), but the drum cap and
    /// the reach test still apply.
    /// </summary>
    private static readonly double[] DrumOdds =
        { 0.04, 0.02, 0.04, 0.02, 0.04, 0.35, 0.06 };
    private static readonly double[] SliderOdds =
        { 0.03, 0.02, 0.03, 0.02, 0.03, 0.3, 0.04 };
    private static readonly double[] BoulderOdds =
        { 0.35, 0.15, 0.30, 0.15, 0.50, 0.40, 0.25 };
    private static readonly double[] ArrowOdds =
        { 0.035, 0.015, 0.05, 0.015, 0.04, 0.05, 0.16 };
    private static readonly double[] GearOdds =
        { 0.025, 0.010, 0.020, 0.010, 0.020, 0.180, 0.030 };
    private static readonly double[] PendulumOdds =
        { 0.030, 0.010, 0.040, 0.010, 0.030, 0.08, 0.10 };
    private static readonly double[] CollapseOdds =
        { 0.030, 0.020, 0.060, 0.02, 0.05, 0.03, 0.05 };
    private static readonly double[] VentOdds =
        { 0.010, 0, 0.010, 0.03, 0.06, 0.07, 0.010 };
    private static readonly double[] ChimeOdds =
        { 0.02, 0.01, 0.03, 0.01, 0.02, 0.010, 0.08 };
    private static readonly double[] TrapOdds =
        { 0.005, 0.05, 0.01, 0.04, 0.02, 0.0, 0.01 };
    private static readonly double[] SporeOdds =
        { 0, 0.06, 0.01, 0.05, 0, 0, 0.04 };
    /// <summary>
    /// Only Overgrown and Marsh cells can roll mud.
    /// </summary>
    private static readonly double[] MudOdds =
        { 0, 0.03, 0, 0.18, 0, 0, 0 };

    /// <summary>
    /// ring is the width of the maze band on each side of the hub; branching and loops are base
    /// chances that Grow and AddLoops scale per zone.
    /// </summary>
    public MazeLayout(int seed, int ring = 14, double branching = 0.06, double loops = 0.07)
    {
        Seed = seed;
        Width = ring;
        Size = HubCells + 2 * ring;
        Center = Size / 2;
        openEast = new bool[Size, Size];
        openNorth = new bool[Size, Size];
        wallEast = new Wall[Size, Size];
        wallNorth = new Wall[Size, Size];
        heightEast = new float[Size, Size];
        heightNorth = new float[Size, Size];
        roofEast = new bool[Size, Size];
        roofNorth = new bool[Size, Size];
        part = new int[Size, Size];
        zone = new Zone[Size, Size];
        enclave = new int[Size, Size];
        hall = new bool[Size, Size];
        deck = new bool[Levels, Size, Size];
        passEast = new bool[Levels, Size, Size];
        passNorth = new bool[Levels, Size, Size];
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
            {
                // -1 marks hub cells and -2 cells no root owns yet; Grow only steps into cells
                // still at -2.
                part[x, y] = IsHub(x, y) ? -1 : -2;
                // -1 means the cell is in no enclave.
                enclave[x, y] = -1;
            }
        // Zones come first because growth odds read them, walls are styled only after enclaves
        // seal so enclave borders come out Tall, raised ways need wall kinds and heights, and
        // machines come last because their spot tests read everything before them.
        AddZones(Stream(1));
        Grow(Stream(2), branching);
        JoinParts(Stream(3));
        AddLoops(Stream(4), loops);
        Braid(Stream(5));
        AddHalls(Stream(6));
        AddEnclaves(Stream(7));
        StyleWalls(Stream(8));
        RaiseWalls(Stream(9));
        AddTowers(Stream(10));
        AddWays(Stream(11));
        AddNooks(Stream(12));
        AddRoofs(Stream(13));
        AddSecrets(Stream(14));
        AddMachines(Stream(15));
    }

    private Random Stream(int pass)
    {
        // Folds the seed, the pass number and a fixed third value into a 32-bit hash one byte at a
        // time, xor then multiply (the FNV-1a scheme), so each pass gets its own reproducible
        // Random and extra draws in one pass leave the others' sequences unchanged.
        uint hash = 2166136261u;
        foreach (int value in new[] { Seed, pass, 0x5bd1e995 })
            for (int i = 0; i < 4; i++)
                hash = (hash ^ (uint)((value >> (8 * i)) & 255)) * 16777619u;
        // Masking off the sign bit keeps the seed non-negative.
        return new Random((int)hash & int.MaxValue);
    }

    private void AddZones(Random random)
    {
        // At least 9 zone centres, or one per 85 maze cells (15 for the default 1288).
        int seeds = Max(9, MazeCells / 85);
        var centres = new List<(double x, double y, double scale, Zone zone)>();
        for (int tries = 0; centres.Count < seeds && tries < 10000; tries++)
        {
            int x = random.Next(Size), y = random.Next(Size);
            // The first six accepted centres take Overgrown through Ossuary in order, and a
            // rejected position keeps the same kind for the next try, so with six or more centres
            // each of those zones gets one; later centres are Concrete one time in four, otherwise
            // a random non-Concrete kind.
            var kind = (Zone)(centres.Count < 6 ? centres.Count + 1
                : random.NextDouble() < 0.25 ? 0 : 1 + random.Next(6));
            // Machine and Ossuary centres must lie at ring 5 or more, all others at ring 3 or
            // more.
            int minRing = kind == Zone.Machine || kind == Zone.Ossuary ? 5 : 3;
            if (InMaze(x, y) && Ring(x, y) >= minRing)
                centres.Add((x + random.NextDouble() - 0.5, y + random.NextDouble() - 0.5,
                    0.7 + random.NextDouble() * 0.7, kind));
        }
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
            {
                // Hub cells and ring 1, where the gates are, are always Concrete.
                if (!InMaze(x, y) || Ring(x, y) <= 1)
                {
                    zone[x, y] = Zone.Concrete;
                    continue;
                }
                double best = double.MaxValue;
                foreach (var c in centres)
                {
                    // Distance is divided by the centre's scale (0.7 to 1.4): a cell 3 away from a
                    // centre of scale 1.4 scores 2.14 and so joins that centre over one 2.5 away
                    // with scale 1.0.
                    double d = Sqrt((c.x - x) * (c.x - x) + (c.y - y) * (c.y - y)) / c.scale;
                    if (d < best)
                    {
                        best = d;
                        zone[x, y] = c.zone;
                    }
                }
            }
    }

    private void Grow(Random random, double branching)
    {
        // Four growing-tree searches share one grid: each root keeps a list of active cells with
        // the direction it entered them, and each round one root extends one active cell into an
        // unclaimed neighbour, opening the edge between them. Every new cell gets exactly one
        // opening, so each root is a tree; the loop ends when no root has active cells, by then
        // every maze cell has been claimed.
        var active = new List<(int x, int y, int dir)>[4];
        var weight = new double[4];
        for (int p = 0; p < 4; p++)
        {
            var (gx, gy) = GateCell((Side)p);
            part[gx, gy] = p;
            active[p] = new List<(int x, int y, int dir)> { (gx, gy, -1) };
            // A root with a heavier weight, from 0.6 to 1.4, is chosen more often while it still
            // has active cells.
            weight[p] = 0.6 + random.NextDouble() * 0.8;
        }
        var free = new List<int>(4);
        while (true)
        {
            // Weighted pick among roots with active cells: weights 1.0, 0.8, 1.2 with root 3 empty
            // total 3.0, and a draw of 1.5 falls to 0.5 after root 0 and to -0.3 after root 1, so
            // root 1 moves.
            double total = 0;
            for (int p = 0; p < 4; p++)
                if (active[p].Count > 0) total += weight[p];
            if (total == 0) break;
            double pick = random.NextDouble() * total;
            int root = 0;
            for (; root < 4; root++)
            {
                if (active[root].Count == 0) continue;
                pick -= weight[root];
                if (pick <= 0) break;
            }
            root = Min(root, 3);
            var list = active[root];
            var last = list[list.Count - 1];
            // Usually the newest cell, which grows long corridors; with chance branching times the
            // zone factor any active cell, which starts a side branch. The factor comes from the
            // zone of the newest cell, not of the cell picked.
            int index = random.NextDouble() < branching * Branching[(int)zone[last.x, last.y]]
                ? random.Next(list.Count) : list.Count - 1;
            var (x, y, dir) = list[index];
            free.Clear();
            for (int s = 0; s < 4; s++)
            {
                var (dx, dy) = Steps[s];
                if (Inside(x + dx, y + dy) && part[x + dx, y + dy] == -2) free.Add(s);
            }
            // A cell with no unclaimed neighbour is finished and leaves the list.
            if (free.Count == 0)
            {
                list.RemoveAt(index);
                continue;
            }
            var where = zone[x, y];
            int step = free[random.Next(free.Count)];
            // Carries straight on with the zone's Onward chance; otherwise, in Ossuary, a random
            // pick that happens to continue straight is swapped for another free direction.
            if (dir >= 0 && free.Contains(dir) && random.NextDouble() < Onward[(int)where])
                step = dir;
            else if (where == Zone.Ossuary && free.Count > 1 && step == dir)
                step = free[(free.IndexOf(step) + 1 + random.Next(free.Count - 1)) % free.Count];
            var (sx, sy) = Steps[step];
            // The new cell joins this root and becomes its newest active cell.
            Open(x, y, sx, sy);
            part[x + sx, y + sy] = root;
            list.Add((x + sx, y + sy, step));
        }
    }

    private void JoinParts(Random random)
    {
        // Collects, per pair of roots (smaller index first), every edge where cells of those two
        // roots meet; scanning only east and north neighbours lists each edge once.
        var borders = new Dictionary<(int, int), List<(int x, int y, int dx, int dy)>>();
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
            {
                if (part[x, y] < 0) continue;
                foreach (var (dx, dy) in new[] { (1, 0), (0, 1) })
                {
                    int nx = x + dx, ny = y + dy;
                    if (!Inside(nx, ny) || part[nx, ny] < 0 || part[nx, ny] == part[x, y]) continue;
                    var key = (Min(part[x, y], part[nx, ny]), Max(part[x, y], part[nx, ny]));
                    if (!borders.TryGetValue(key, out var edges))
                        borders[key] = edges = new List<(int x, int y, int dx, int dy)>();
                    edges.Add((x, y, dx, dy));
                }
            }
        var pairs = new List<(int, int)>(borders.Keys);
        // Sorting fixes the order of random draws, so the result doesn't hang on dictionary
        // enumeration order.
        pairs.Sort();
        foreach (var pair in pairs)
        {
            // Each touching pair is joined with probability one half; a pair left unjoined stays
            // walled apart along its whole border.
            if (random.NextDouble() >= 0.5) continue;
            var edges = borders[pair];
            // Door count grows with border length: 30 edges give 1 + 2 = 3 doors, plus one more
            // half the time since 30 > 6; doors are drawn with replacement, so two can land on the
            // same edge.
            int doors = 1 + edges.Count / 12 + (edges.Count > 6 && random.NextDouble() < 0.5 ? 1 : 0);
            for (int i = 0; i < doors; i++)
            {
                var (x, y, dx, dy) = edges[random.Next(edges.Count)];
                Open(x, y, dx, dy);
            }
            // Merges the groups by relabelling every root in the higher root's group with the
            // lower root's group: joining (0, 1) and then (1, 2) leaves group as 0, 0, 0, 3.
            int from = group[pair.Item2], to = group[pair.Item1];
            for (int p = 0; p < 4; p++)
                if (group[p] == from) group[p] = to;
        }
    }

    private void AddLoops(Random random, double chance)
    {
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
            {
                if (part[x, y] < 0) continue;
                // Per-cell loop chance, 0.07 becoming 0.105 in a Ruined cell; only edges inside
                // one root are opened, so loops never join roots.
                double odds = chance * LoopFactor[(int)zone[x, y]];
                if (x + 1 < Size && part[x + 1, y] == part[x, y] && !openEast[x, y] && random.NextDouble() < odds)
                    openEast[x, y] = true;
                if (y + 1 < Size && part[x, y + 1] == part[x, y] && !openNorth[x, y] && random.NextDouble() < odds)
                    openNorth[x, y] = true;
            }
    }

    private void Braid(Random random)
    {
        var choices = new List<int>(4);
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
            {
                // Candidates are dead ends (one open side) owned by a root, not gates, picked with
                // the zone's braid chance; open counts are read live, so earlier braids in this
                // scan change later candidates.
                if (part[x, y] < 0 || IsGate(x, y) || OpenSides(x, y) != 1
                    || random.NextDouble() >= Braids[(int)zone[x, y]]) continue;
                choices.Clear();
                int deadEnd = -1;
                for (int side = 0; side < 4; side++)
                {
                    var (dx, dy) = Sides[side];
                    int nx = x + dx, ny = y + dy;
                    if (!IsOpen(x, y, side) && InMaze(nx, ny) && part[nx, ny] == part[x, y])
                    {
                        choices.Add(side);
                        // A neighbour that is itself a dead end wins over a random pick, since one
                        // opening then removes two dead ends; the last such side in side order is
                        // used.
                        if (OpenSides(nx, ny) == 1) deadEnd = side;
                    }
                }
                if (choices.Count != 0)
                    SetOpen(x, y, deadEnd >= 0 ? deadEnd : choices[random.Next(choices.Count)], true);
            }
    }

    private void AddHalls(Random random)
    {
        // Cells owned per root, the base of each root's hall target.
        var cells = new int[4];
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
                if (part[x, y] >= 0) cells[part[x, y]]++;
        for (int p = 0; p < 4; p++)
        {
            // About one hall per 40 root cells, at least one (290 cells give 7), with up to 80
            // placement tries per hall still wanted.
            for (int left = Max(1, (int)Round(cells[p] / 40d)), tries = 0; tries < 80 * left && left > 0; tries++)
            {
                double roll = random.NextDouble();
                // One roll sets both sides: below 0.5 a 2 by 2, 0.5 to 0.85 a 3 by 2, above that a
                // 3 by 3; then half the time width and height swap.
                int w = roll < 0.5 ? 2 : 3;
                int h = roll < 0.85 ? 2 : 3;
                if (random.NextDouble() < 0.5) (w, h) = (h, w);
                int x0 = random.Next(Size - w + 1);
                int y0 = random.Next(Size - h + 1);
                if (!FreeFor(p, x0, y0, w, h)) continue;
                for (int x = x0; x < x0 + w; x++)
                    for (int y = y0; y < y0 + h; y++)
                    {
                        // Only interior edges open; the hall's outer walls keep whatever the
                        // earlier passes left.
                        if (x + 1 < x0 + w) openEast[x, y] = true;
                        if (y + 1 < y0 + h) openNorth[x, y] = true;
                        hall[x, y] = true;
                    }
                int cx = x0 + w / 2, cy = y0 + h / 2;
                var kinds = HallKinds[(int)zone[cx, cy]];
                var kind = kinds[random.Next(kinds.Length)];
                // The kind comes from the zone of the hall's centre cell; a Chasm near the hub
                // (ring under 4) becomes the list's first kind, or Ruins if that first kind is
                // Chasm itself.
                if (kind == HallKind.Chasm && Ring(cx, cy) < 4)
                    kind = kinds[0] == HallKind.Chasm ? HallKind.Ruins : kinds[0];
                Halls.Add(new Hall(x0, y0, w, h, kind));
                left--;
            }
        }
    }

    private bool FreeFor(int p, int x0, int y0, int w, int h)
    {
        // The rectangle must lie wholly inside root p and avoid its gate cell.
        var (gx, gy) = GateCell((Side)p);
        for (int x = x0; x < x0 + w; x++)
            for (int y = y0; y < y0 + h; y++)
                if (part[x, y] != p || (x == gx && y == gy)) return false;
        // Both axes test with <=, so a hall that merely shares an edge or a corner with an earlier
        // one is rejected too, leaving at least one cell between any two halls.
        foreach (var other in Halls)
            if (x0 <= other.x + other.width && other.x <= x0 + w && y0 <= other.y + other.height && other.y <= y0 + h)
                return false;
        return true;
    }

    private void AddEnclaves(Random random)
    {
        // Aims for one enclave per 230 maze cells, at least 2 (5 for the default ring), within 300
        // seed tries.
        for (int want = Max(2, MazeCells / 230), tries = 0; tries < 300 && Enclaves < want; tries++)
        {
            int x0 = random.Next(Size), y0 = random.Next(Size);
            if (!Sealable(x0, y0)) continue;
            int own = part[x0, y0];
            // Target size 6 to 14, grown through random frontier steps into sealable cells of the
            // seed's root.
            int size = 6 + random.Next(9);
            var cells = new List<(int x, int y)> { (x0, y0) };
            var taken = new HashSet<int> { x0 + y0 * Size };
            var frontier = new List<(int x, int y)> { (x0, y0) };
            var next = new List<(int x, int y)>(4);
            while (cells.Count < size && frontier.Count > 0)
            {
                int i = random.Next(frontier.Count);
                var (x, y) = frontier[i];
                next.Clear();
                foreach (var (dx, dy) in Sides)
                {
                    int nx = x + dx, ny = y + dy;
                    if (Sealable(nx, ny) && part[nx, ny] == own && !taken.Contains(nx + ny * Size))
                        next.Add((nx, ny));
                }
                if (next.Count == 0)
                {
                    frontier.RemoveAt(i);
                    continue;
                }
                var cell = next[random.Next(next.Count)];
                cells.Add(cell);
                taken.Add(cell.x + cell.y * Size);
                frontier.Add(cell);
            }
            // Growth can stall early; with fewer than 5 cells the seed is dropped.
            if (cells.Count < 5) continue;
            // Snapshots of the open flags and enclave ids let the whole attempt be undone below.
            var east = (bool[,])openEast.Clone();
            var north = (bool[,])openNorth.Clone();
            var before = (int[,])enclave.Clone();
            int id = Enclaves++;
            foreach (var (x, y) in cells) enclave[x, y] = id;
            Seal(id);
            // Seal walls the region off, Connect opens inner walls until its cells form one
            // connected piece, and Rejoin repairs whatever the sealing cut off outside.
            Connect((x, y) => enclave[x, y] == id, random);
            Rejoin(random);
            int grown = 0;
            foreach (int e in enclave) if (e >= 0) grown++;
            foreach (int e in before) if (e >= 0) grown--;
            // Rejoin may hand stranded outside cells to enclaves; if enclave cells grew by more
            // than twice the region plus 4, the attempt is undone, so an 8-cell region may add at
            // most 20.
            if (grown > cells.Count * 2 + 4)
            {
                Array.Copy(east, openEast, east.Length);
                Array.Copy(north, openNorth, north.Length);
                Array.Copy(before, enclave, before.Length);
                Enclaves--;
            }
        }
    }

    private bool Sealable(int x, int y)
    {
        // A cell can join an enclave only at ring 3 or beyond, outside halls, gates and earlier
        // enclaves, and only if each in-grid neighbour is in the same root, in no enclave and not
        // a gate, so a new enclave never touches another root or an earlier enclave.
        if (!InMaze(x, y) || Ring(x, y) < 3 || hall[x, y] || enclave[x, y] >= 0) return false;
        foreach (var (dx, dy) in Sides)
        {
            int nx = x + dx, ny = y + dy;
            if (Inside(nx, ny) && (part[nx, ny] != part[x, y] || enclave[nx, ny] >= 0 || IsGate(nx, ny)))
                return false;
        }
        return !IsGate(x, y);
    }

    private void Seal(int id)
    {
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
            {
                // Every edge from a cell of this enclave to an in-grid cell outside it is closed;
                // edges inside keep their state.
                if (enclave[x, y] != id) continue;
                for (int side = 0; side < 4; side++)
                {
                    var (dx, dy) = Sides[side];
                    if (Inside(x + dx, y + dy) && enclave[x + dx, y + dy] != id)
                        SetOpen(x, y, side, false);
                }
            }
    }

    private void Connect(Func<int, int, bool> member, Random random)
    {
        // Union-find over member cells: cells already joined by open edges are merged first, then
        // the closed walls between members are shuffled and each is opened only when it joins two
        // separate sets, so members that touch end up connected with as few new openings as that
        // order allows.
        var root = new int[Size * Size];
        // Find with path halving, pointing each visited cell at its grandparent.
        int Find(int c)
        {
            while (root[c] != c) c = root[c] = root[root[c]];
            return c;
        }
        for (int i = 0; i < root.Length; i++) root[i] = i;
        var walls = new List<(int x, int y, int side)>();
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
            {
                if (!InMaze(x, y) || !member(x, y)) continue;
                // Only east and north sides are scanned, so each edge between members is seen
                // once.
                for (int side = 0; side < 2; side++)
                {
                    var (dx, dy) = Sides[side];
                    int nx = x + dx, ny = y + dy;
                    if (!InMaze(nx, ny) || !member(nx, ny)) continue;
                    if (IsOpen(x, y, side)) root[Find(x + y * Size)] = Find(nx + ny * Size);
                    else walls.Add((x, y, side));
                }
            }
        Shuffle(walls, random);
        foreach (var (x, y, side) in walls)
        {
            var (dx, dy) = Sides[side];
            int a = Find(x + y * Size), b = Find(x + dx + (y + dy) * Size);
            if (a != b)
            {
                SetOpen(x, y, side, true);
                root[a] = b;
            }
        }
    }

    private void Rejoin(Random random)
    {
        // Repeats up to 8 rounds, since absorbing cells into enclaves changes what the next round
        // has to reconnect.
        for (int round = 0; round < 8; round++)
        {
            for (int p = 0; p < 4; p++)
            {
                int own = p;
                // Reconnects each root's non-enclave cells through walls inside that root.
                Connect((x, y) => part[x, y] == own && enclave[x, y] < 0, random);
            }
            // Which non-enclave cells the gates reach over open edges after reconnecting.
            var reached = Reached(null);
            bool changed = false;
            bool again = true;
            while (again)
            {
                again = false;
                for (int x = 0; x < Size; x++)
                    for (int y = 0; y < Size; y++)
                    {
                        // A maze cell still unreached lies in a piece the enclaves cut off; it
                        // joins the first neighbouring enclave in side order, and the scan repeats
                        // until no more cells join, so a stranded pocket is taken in cell by cell
                        // from its enclave side.
                        if (!InMaze(x, y) || enclave[x, y] >= 0 || reached[x, y]) continue;
                        foreach (var (dx, dy) in Sides)
                        {
                            if (Inside(x + dx, y + dy) && enclave[x + dx, y + dy] >= 0)
                            {
                                enclave[x, y] = enclave[x + dx, y + dy];
                                again = changed = true;
                                break;
                            }
                        }
                    }
            }
            // Nothing absorbed this round ends the repair.
            if (!changed) return;
            // Absorbed cells are resealed and reconnected as part of their enclave before the next
            // round.
            for (int e = 0; e < Enclaves; e++)
            {
                Seal(e);
                int own = e;
                Connect((x, y) => enclave[x, y] == own, random);
            }
        }
    }

    private bool[,] Reached(Func<int, int, int, bool> passable)
    {
        // Breadth-first search from the four gate cells.
        var seen = new bool[Size, Size];
        var queue = new Queue<(int x, int y)>();
        for (int s = 0; s < 4; s++)
        {
            var g = GateCell((Side)s);
            seen[g.x, g.y] = true;
            queue.Enqueue(g);
        }
        while (queue.Count > 0)
        {
            var (x, y) = queue.Dequeue();
            for (int side = 0; side < 4; side++)
            {
                var (dx, dy) = Sides[side];
                int nx = x + dx, ny = y + dy;
                // Enters maze cells outside enclaves through open edges; passable, when given, can
                // refuse an edge by cell and side, which KeepsReach uses to shut machine edges.
                if (InMaze(nx, ny) && !seen[nx, ny] && enclave[nx, ny] < 0 && IsOpen(x, y, side)
                    && (passable == null || passable(x, y, side)))
                {
                    seen[nx, ny] = true;
                    queue.Enqueue((nx, ny));
                }
            }
        }
        return seen;
    }

    /// <summary>
    /// In the maze, not in a hall, not a gate and not a tower.
    /// </summary>
    private bool Free(int x, int y) =>
        InMaze(x, y) && !hall[x, y] && !IsGate(x, y) && !towerAt.ContainsKey(x + y * Size);

    private bool HasStair(int x, int y) => stairs.ContainsKey(x + y * Size);

    /// <summary>
    /// A deck goes at levels 1 to 4 on a free, undecked cell, unless the cell holds a stair
    /// starting one level below.
    /// </summary>
    private bool DeckSpot(int level, int x, int y) =>
        level > 0 && level < Levels && Free(x, y) && !deck[level, x, y]
        && !(stairs.TryGetValue(x + y * Size, out var stair) && stair.level == level - 1);

    private bool StairSpot(int level, int x, int y)
    {
        // A flight from level to level + 1 needs a free cell without a stair and without a deck on
        // the floor above.
        if (level + 1 >= Levels || !Free(x, y) || HasStair(x, y) || deck[level + 1, x, y]) return false;
        // Above ground the flight must stand on a deck at its own level.
        if (level > 0) return deck[level, x, y];
        // On the ground every closed side must be Tall, so a cell with a crumbled, low, climb,
        // high or fake wall is refused, and it needs at least one open side to walk in from.
        for (int side = 0; side < 4; side++)
            if (!IsOpen(x, y, side) && WallSide(x, y, side) != Wall.Tall) return false;
        return OpenSides(x, y) > 0;
    }

    private bool Crossable(int level, (int x, int y) a, (int x, int y) b)
    {
        int side = SideTo(a, b);
        if (side < 0) return false;
        float wall = HeightSide(a.x, a.y, side);
        float floor = LevelHeight(level);
        if (WallSide(a.x, a.y, side) == Wall.Fake) return false;
        // At level 4 (floor 28) a 29-high Ruined wall blocks, a 38-high wall passes since 38 >=
        // 32.8, and an open edge (height 0) passes since 0 <= 27.4.
        return wall <= floor - 0.6f || wall >= floor + TunnelRoom;
    }

    private bool AnyPassage(int x, int y, int side)
    {
        // True if any raised level links across this edge.
        for (int level = 1; level < Levels; level++)
            if (Passage(level, x, y, side)) return true;
        return false;
    }

    private void Link(int level, (int x, int y) a, (int x, int y) b)
    {
        // Stores the link on the west or south cell of the pair, where Passage reads it; cells
        // that aren't neighbours are ignored.
        switch (SideTo(a, b))
        {
            case 0: passEast[level, a.x, a.y] = true; break;
            case 1: passNorth[level, a.x, a.y] = true; break;
            case 2: passEast[level, b.x, b.y] = true; break;
            case 3: passNorth[level, b.x, b.y] = true; break;
        }
    }

    private void Lay(int level, List<(int x, int y)> way, bool last)
    {
        for (int i = 0; i < way.Count; i++)
        {
            // With last false the final cell gets no deck, because callers put the flight down on
            // it; consecutive cells are linked either way.
            if (i < way.Count - 1 || last) deck[level, way[i].x, way[i].y] = true;
            if (i > 0) Link(level, way[i - 1], way[i]);
        }
    }

    private void Rise((int x, int y) at, int level, (int x, int y) onto, StairKind kind, Random random)
    {
        int side = SideTo(at, onto);
        // A Blocks flight against a Tall wall high enough to leave tunnel room over the upper
        // floor becomes a Ladder with chance 0.35 from the ground or 0.25 higher up; from the
        // ground the wall must reach 7 + 4.8 = 11.8.
        if (kind == StairKind.Blocks && WallSide(at.x, at.y, side) == Wall.Tall
            && HeightSide(at.x, at.y, side) >= LevelHeight(level + 1) + TunnelRoom
            && random.NextDouble() < (level == 0 ? 0.35 : 0.25))
            kind = StairKind.Ladder;
        // exit is the side toward onto; linking at level + 1 lets Passage report the step off the
        // top.
        stairs[at.x + at.y * Size] = new Stair(at.x, at.y, level, side, kind);
        Link(level + 1, at, onto);
    }

    private void Rise((int x, int y) at, int level, (int x, int y) onto, Random random) =>
        Rise(at, level, onto, StairKind.Blocks, random);

    private List<(int x, int y)> Way((int x, int y) from, int level, Func<int, int, bool> through,
        Func<int, int, int, bool> goal, int minSteps, int maxSteps, Random random)
    {
        // Randomised Dijkstra on one level: each call draws a fresh weight of 1 to 3 per cell, so
        // the returned way wanders instead of being shortest. Moves must be Crossable at this
        // level, and the search returns at the first goal it reaches.
        int cells = Size * Size;
        var cost = new float[cells];
        var steps = new int[cells];
        var previous = new int[cells];
        var weight = new float[cells];
        for (int i = 0; i < cells; i++)
        {
            cost[i] = float.MaxValue;
            weight[i] = 1f + (float)random.NextDouble() * 2f;
        }
        int start = from.x + from.y * Size;
        cost[start] = 0f;
        previous[start] = -1;
        // Ordered by cost, then by cell index; outdated entries are skipped when popped.
        var open = new SortedSet<(float cost, int cell)> { (0f, start) };
        while (open.Count > 0)
        {
            var (c, at) = open.Min;
            open.Remove(open.Min);
            // Stale entries and paths already maxSteps moves long are not expanded.
            if (c > cost[at] || steps[at] >= maxSteps) continue;
            int x = at % Size, y = at / Size;
            for (int side = 0; side < 4; side++)
            {
                var (dx, dy) = Sides[side];
                int nx = x + dx, ny = y + dy;
                if (!Inside(nx, ny) || !Crossable(level, (x, y), (nx, ny))) continue;
                int next = nx + ny * Size;
                // The goal test comes before through, so a goal cell need not be walkable here;
                // the goal gets the side it is entered from, must lie at least minSteps moves out
                // and must not already be on the path. The way lists from, each cell crossed and
                // the goal, in order.
                if (steps[at] + 1 >= minSteps && goal(nx, ny, (side + 2) % 4) && !OnWay(previous, at, next))
                {
                    var way = new List<(int x, int y)> { (nx, ny) };
                    for (int k = at; k >= 0; k = previous[k]) way.Add((k % Size, k / Size));
                    way.Reverse();
                    return way;
                }
                // Only cells through accepts are expanded further.
                if (!through(nx, ny)) continue;
                float nc = c + weight[next];
                if (nc >= cost[next]) continue;
                cost[next] = nc;
                steps[next] = steps[at] + 1;
                previous[next] = at;
                open.Add((nc, next));
            }
        }
        return null;
    }

    private static bool OnWay(int[] previous, int at, int cell)
    {
        // Walks the predecessor chain from at back to the start, whose predecessor is -1.
        for (int k = at; k >= 0; k = previous[k])
            if (k == cell) return true;
        return false;
    }

    /// <summary>
    /// Snapshots decks, links and stairs only; wall kinds, heights, towerAt and the other sets
    /// aren't included, so a caller that changes those restores them itself.
    /// </summary>
    private (bool[,,] deck, bool[,,] east, bool[,,] north, Dictionary<int, Stair> stairs) Save() =>
        ((bool[,,])deck.Clone(), (bool[,,])passEast.Clone(), (bool[,,])passNorth.Clone(),
            new Dictionary<int, Stair>(stairs));

    private void Restore((bool[,,] deck, bool[,,] east, bool[,,] north, Dictionary<int, Stair> stairs) saved)
    {
        // The fields are readonly, so the snapshot is copied into them rather than swapped in.
        Array.Copy(saved.deck, deck, deck.Length);
        Array.Copy(saved.east, passEast, passEast.Length);
        Array.Copy(saved.north, passNorth, passNorth.Length);
        stairs.Clear();
        foreach (var (key, stair) in saved.stairs) stairs[key] = stair;
    }

    private void AddWays(Random random)
    {
        // Each enclave gets one raised way in, tried first at level 1 + id % 3 (1, 2, 3, then 1
        // again for id 3) and then at lower levels; if none fits, Unseal opens a wall into it.
        for (int id = 0; id < Enclaves; id++)
        {
            bool done = false;
            for (int level = 1 + id % 3; level >= 1 && !done; level--)
                done = RaisedWay(id, level, random);
            if (!done) Unseal(id, random);
        }
        // Free-standing raised ways: one per 105 maze cells, at least 4 (12 for the default ring),
        // within six tries per way wanted.
        int want = Max(4, MazeCells / 105);
        int[] weights = { 0, 4, 3, 2, 2 };
        for (int tries = 0, made = 0; tries < want * 6 && made < want; tries++)
        {
            // Draws a level from 11 tickets, 4 for level 1, 3 for level 2 and 2 each for levels 3
            // and 4: a roll of 8 passes level 1 (8 - 4 = 4), passes level 2 (4 - 3 = 1) and stops
            // at level 3.
            int roll = random.Next(11);
            int level = 1;
            while (level < 4 && roll >= weights[level]) roll -= weights[level++];
            if (RaisedWay(-1, level, random)) made++;
        }
        // Leaps run last, so they can hang off decks made above.
        AddLeaps(random);
    }

    private void Unseal(int id, Random random)
    {
        // Candidate walls are closed, carry no raised link, and lead from this enclave to a maze
        // cell of the same root outside every enclave.
        var walls = new List<(int x, int y, int side)>();
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
                for (int side = 0; side < 4; side++)
                {
                    var (dx, dy) = Sides[side];
                    if (enclave[x, y] == id && InMaze(x + dx, y + dy) && enclave[x + dx, y + dy] < 0
                        && part[x + dx, y + dy] == part[x, y] && !IsOpen(x, y, side) && !AnyPassage(x, y, side))
                        walls.Add((x, y, side));
                }
        if (walls.Count == 0) return;
        var (wx, wy, ws) = walls[random.Next(walls.Count)];
        SetOpen(wx, wy, ws, true);
        // Kind and height are reset as well, because StyleWalls and RaiseWalls have already run.
        SetWall(wx, wy, ws, Wall.Open);
        SetHeight(wx, wy, ws, 0f);
        // The enclave's id stays counted in Enclaves, but no cell carries it any more.
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
                if (enclave[x, y] == id) enclave[x, y] = -1;
    }

    private List<(int x, int y)> Starts(int id, Random random)
    {
        // An enclave's own cells, or for id -1 every maze cell at ring 3 or more outside enclaves;
        // shuffled and cut to 24, so one RaisedWay call tries at most 24 starts.
        var cells = new List<(int x, int y)>();
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
                if (id >= 0 ? enclave[x, y] == id : InMaze(x, y) && enclave[x, y] < 0 && Ring(x, y) >= 3)
                    cells.Add((x, y));
        Shuffle(cells, random);
        if (cells.Count > 24) cells.RemoveRange(24, cells.Count - 24);
        return cells;
    }

    private Func<int, int, int, bool> GroundEnd((int x, int y) start, int length, bool link)
    {
        // Ground walking distances from the start, computed once, only when link is set.
        int[] walk = link ? GroundSteps(start) : null;
        // The last flight's foot must be a valid ground stair cell outside enclaves, closed on the
        // side facing the way, and not the start; with link it must also be unreachable on foot or
        // more than length * 2 + 4 steps away, so length 5 needs over 14 steps.
        return (x, y, side) =>
            StairSpot(0, x, y) && enclave[x, y] < 0 && !IsOpen(x, y, side) && (x != start.x || y != start.y)
            && (walk == null || walk[x + y * Size] < 0 || walk[x + y * Size] > length * 2 + 4);
    }

    private Func<int, int, int, bool> DescentGoal(int level, (int x, int y) start, int length, bool link)
    {
        // At level 1 the way ends on the ground.
        if (level == 1) return GroundEnd(start, length, link);
        // Higher up, the end is a cell that can take a deck one level down and has neither a deck
        // at this level nor a stair; the next flight down starts there.
        return (x, y, side) =>
            (x != start.x || y != start.y) && DeckSpot(level - 1, x, y) && !deck[level, x, y] && !HasStair(x, y);
    }

    private bool RaisedWay(int id, int level, Random random)
    {
        // Each start is tried with its four sides shuffled: the side must be closed so the first
        // flight rises against a wall, and the neighbour must take a level-1 deck reachable across
        // that wall.
        var sides = new List<int> { 0, 1, 2, 3 };
        foreach (var start in Starts(id, random))
        {
            if (!StairSpot(0, start.x, start.y)) continue;
            Shuffle(sides, random);
            foreach (int side in sides)
            {
                if (IsOpen(start.x, start.y, side)) continue;
                var onto = (x: start.x + Sides[side].dx, y: start.y + Sides[side].dy);
                if (!DeckSpot(1, onto.x, onto.y) || !Crossable(1, start, onto)) continue;
                // Climb writes as it goes, so each attempt is bracketed by Save and Restore.
                var saved = Save();
                if (Climb(start, onto, level, id, random))
                {
                    // Decks new since the snapshot belong to an enclave's way; the deck-collapse
                    // pass skips them.
                    if (id >= 0)
                        for (int l = 1; l < Levels; l++)
                            for (int x = 0; x < Size; x++)
                                for (int y = 0; y < Size; y++)
                                    if (deck[l, x, y] && !saved.deck[l, x, y])
                                        wayDecks.Add(x + y * Size + l * Size * Size);
                    return true;
                }
                Restore(saved);
            }
        }
        return false;
    }

    private bool Climb((int x, int y) start, (int x, int y) onto, int level, int id, Random random)
    {
        // First flight: from the ground at start onto a level-1 deck at onto.
        deck[1, onto.x, onto.y] = true;
        Rise(start, 0, onto, random);
        var firstFloor = new List<(int x, int y)> { onto };
        var at = onto;
        var from = start;
        var sides = new List<int> { 0, 1, 2, 3 };
        var turns = new List<int> { 0, 1, 2, 3 };
        // Each further floor uses two cells: a stair cell beside the current deck, decked at floor
        // k, whose flight rises onto a top cell next to it at k + 1; the cell the climb came from
        // can't be the stair, and the top can't be the deck just left.
        for (int k = 1; k < level; k++)
        {
            bool climbed = false;
            Shuffle(sides, random);
            foreach (int side in sides)
            {
                var stair = (x: at.x + Sides[side].dx, y: at.y + Sides[side].dy);
                if (stair == from) continue;
                if (!DeckSpot(k, stair.x, stair.y) || deck[k + 1, stair.x, stair.y]
                    || HasStair(stair.x, stair.y) || !Crossable(k, at, stair)) continue;
                Shuffle(turns, random);
                foreach (int turn in turns)
                {
                    var top = (x: stair.x + Sides[turn].dx, y: stair.y + Sides[turn].dy);
                    if (top == at) continue;
                    if (!DeckSpot(k + 1, top.x, top.y) || !Crossable(k + 1, stair, top)) continue;
                    deck[k, stair.x, stair.y] = true;
                    Link(k, at, stair);
                    Rise(stair, k, top, random);
                    deck[k + 1, top.x, top.y] = true;
                    if (k == 1) firstFloor.Add(stair);
                    from = stair;
                    at = top;
                    climbed = true;
                    break;
                }
                if (climbed) break;
            }
            // No flight fits at this floor; the caller restores everything.
            if (!climbed) return false;
        }
        // Drawn length: 3 to 11 at level 1, 4 to 14 at level 2, 3 to 10 at level 3, 2 to 8 at
        // level 4.
        int length = level switch
        {
            1 => 3 + random.Next(9),
            2 => 4 + random.Next(11),
            3 => 3 + random.Next(8),
            _ => 2 + random.Next(7),
        };
        // The top walk may not cross the start cell; at level 1 the end must be at least length
        // moves away, above it one move is enough, and length + 4 moves is the cap.
        var way = Way(at, level, (x, y) => DeckSpot(level, x, y) && (x != start.x || y != start.y),
            DescentGoal(level, start, length, id < 0), level == 1 ? length : 1, length + 4, random);
        if (way == null) return false;
        Lay(level, way, false);
        var end = way[way.Count - 1];
        // The way's last cell holds the flight down, rising from level - 1 onto the cell before
        // it.
        Rise(end, level - 1, way[way.Count - 2], random);
        if (level > 1)
        {
            deck[level - 1, end.x, end.y] = true;
            // Above level 1 the stair cell is decked one floor down and Descend carries on to the
            // ground.
            if (!Descend(end, level - 1, start, id < 0, random)) return false;
        }
        // For multi-level enclave climbs the level-1 cells go into sealedDecks, so AddLeaps
        // attaches no leap to them.
        if (id >= 0 && level > 1)
            foreach (var cell in firstFloor) sealedDecks.Add(cell.x + cell.y * Size);
        return true;
    }

    private bool Descend((int x, int y) from, int level, (int x, int y) start, bool link, Random random)
    {
        // length is 1 to 4 and each stretch may take up to length + 3 moves; one flight per floor,
        // recursing until a flight lands on the ground. On failure it returns false and leaves
        // partial writes for the caller's Restore.
        int length = 1 + random.Next(4);
        var way = Way(from, level, (x, y) => DeckSpot(level, x, y),
            DescentGoal(level, start, length, link), 1, length + 3, random);
        if (way == null) return false;
        Lay(level, way, false);
        var end = way[way.Count - 1];
        Rise(end, level - 1, way[way.Count - 2], random);
        if (level == 1) return true;
        deck[level - 1, end.x, end.y] = true;
        return Descend(end, level - 1, start, link, random);
    }

    private void AddLeaps(Random random)
    {
        // Up to one leap per 280 maze cells, at least 3 (4 by default), in each of two rounds.
        int want = Max(3, MazeCells / 280);
        var decks = new List<(int x, int y)>();
        // Level-1 decks open for leaps: all except the first floors of multi-level enclave climbs.
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
                if (deck[1, x, y] && !sealedDecks.Contains(x + y * Size)) decks.Add((x, y));
        Shuffle(decks, random);
        int made = 0;
        foreach (var top in decks)
        {
            if (made >= want) break;
            for (int side = 0; side < 4; side++)
            {
                var foot = (x: top.x + Sides[side].dx, y: top.y + Sides[side].dy);
                // A leap foot beside a deck: a valid ground stair cell outside enclaves, closed
                // toward the deck, with no level-1 link already across that edge and the wall
                // crossable at level 1.
                if (StairSpot(0, foot.x, foot.y) && enclave[foot.x, foot.y] < 0
                    && !IsOpen(foot.x, foot.y, (side + 2) % 4) && !Passage(1, top.x, top.y, side)
                    && Crossable(1, foot, top))
                {
                    Rise(foot, 0, top, StairKind.Leaps, random);
                    made++;
                    break;
                }
            }
        }
        // The second round builds lone perches: a single level-1 deck with no decked neighbour,
        // reached by its leap stair and listed in Perches.
        var starts = Starts(-1, random);
        made = 0;
        foreach (var start in starts)
        {
            if (made >= want) return;
            // Here the start must also lie at ring 2 or more.
            if (!StairSpot(0, start.x, start.y) || Ring(start.x, start.y) < 2) continue;
            for (int side = 0; side < 4; side++)
            {
                var top = (x: start.x + Sides[side].dx, y: start.y + Sides[side].dy);
                if (!IsOpen(start.x, start.y, side) && DeckSpot(1, top.x, top.y)
                    && !Neighbors(1, top) && Crossable(1, start, top))
                {
                    deck[1, top.x, top.y] = true;
                    Rise(start, 0, top, StairKind.Leaps, random);
                    Perches.Add((top.x, top.y, 1));
                    made++;
                    break;
                }
            }
        }
    }

    private bool Neighbors(int level, (int x, int y) cell)
    {
        // True if any of the four neighbours has a deck at this level.
        foreach (var (dx, dy) in Sides)
            if (Inside(cell.x + dx, cell.y + dy) && deck[level, cell.x + dx, cell.y + dy]) return true;
        return false;
    }

    private void AddTowers(Random random)
    {
        // Three towers above 900 maze cells, two above 450, otherwise one; with three, the first
        // two may be roofed, otherwise only the first.
        int want = MazeCells > 900 ? 3 : MazeCells > 450 ? 2 : 1;
        int roofed = want >= 3 ? 2 : 1;
        var spots = new List<(int x, int y)>();
        // Spots are dead ends at ring 5 or more, free, outside enclaves and with nothing built on
        // them.
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
                if (Free(x, y) && Ring(x, y) >= 5 && enclave[x, y] < 0 && OpenSides(x, y) == 1 && !Built(x, y))
                    spots.Add((x, y));
        Shuffle(spots, random);
        foreach (var spot in spots)
        {
            if (Towers.Count >= want) return;
            bool apart = true;
            // Towers stay at least 9 apart in Manhattan distance.
            foreach (var tower in Towers)
                if (Abs(tower.x - spot.x) + Abs(tower.y - spot.y) < 9) apart = false;
            // A roof is offered only while fewer than roofed towers exist and the spot lies at
            // ring 7 or more.
            if (apart && Free(spot.x, spot.y) && OpenSides(spot.x, spot.y) == 1)
                BuildTower(spot, Towers.Count < roofed && Ring(spot.x, spot.y) >= 7, random);
        }
    }

    private bool BuildTower((int x, int y) at, bool roof, Random random)
    {
        // door is the first open side; every spot offered has exactly one.
        int door = 0;
        while (!IsOpen(at.x, at.y, door)) door++;
        var outside = (x: at.x + Sides[door].dx, y: at.y + Sides[door].dy);
        // The cell outside the door needs two or more open sides, and below, no neighbour may be
        // off the grid or in the hub.
        if (!InMaze(outside.x, outside.y) || OpenSides(outside.x, outside.y) < 2) return false;
        var walls = new (Wall wall, float height)[4];
        for (int side = 0; side < 4; side++)
        {
            var (dx, dy) = Sides[side];
            if (!Inside(at.x + dx, at.y + dy) || IsHub(at.x + dx, at.y + dy)) return false;
            walls[side] = (WallSide(at.x, at.y, side), HeightSide(at.x, at.y, side));
        }
        // The old walls sit in walls because Save doesn't cover them.
        var saved = Save();
        // All four sides become Tall at TallWall, the door side included; the open flags are
        // untouched, so the door stays walkable.
        for (int side = 0; side < 4; side++)
        {
            SetWall(at.x, at.y, side, Wall.Tall);
            SetHeight(at.x, at.y, side, TallWall);
        }
        int index = Towers.Count;
        towerAt[at.x + at.y * Size] = index;
        // A roofed tower always goes to level 4, others to 3 or 4.
        int top = roof ? 4 : 3 + random.Next(2);
        var steps = new int[5];
        var exits = new int[6];
        Array.Fill(exits, -1);
        // turn counts quarter turns times 4 from the door: a step of 8 faces opposite the previous
        // direction, 12 a quarter turn further; with the door east (0), step 8 tries west (2), and
        // a following 12 from turn 8 tries (8 + 12) / 4 % 4 = 1, north.
        int turn = 4 * door;
        int found = 0;
        var turns = new List<int> { 8, 12 };
        for (int level = 1; level <= top; level++)
        {
            Shuffle(turns, random);
            int step = -1;
            foreach (int t in turns)
            {
                int side = (turn + t) / 4 % 4;
                if (TowerExit(at, level, side, random))
                {
                    step = t;
                    exits[level] = side;
                    found++;
                    break;
                }
            }
            // With no exit at a floor the turn is still taken, so later floors keep turning.
            if (step < 0) step = turns[0];
            steps[level - 1] = step;
            turn += step;
        }
        // The roof exit turns 12 more; if that wall can't start a roof run or leads out of the
        // maze, the roof is dropped.
        if (roof)
        {
            steps[4] = 12;
            int side = (turn + 12) / 4 % 4;
            var (dx, dy) = Sides[side];
            if (RoofEdgeOk(at.x, at.y, side) && InMaze(at.x + dx, at.y + dy))
                exits[5] = side;
            else
            {
                roof = false;
                steps[4] = 0;
            }
        }
        // Fewer than two floor exits: decks, links and stairs, the tower entry and all four walls
        // are put back.
        if (found < 2)
        {
            Restore(saved);
            towerAt.Remove(at.x + at.y * Size);
            for (int side = 0; side < 4; side++)
            {
                SetWall(at.x, at.y, side, walls[side].wall);
                SetHeight(at.x, at.y, side, walls[side].height);
            }
            return false;
        }
        Towers.Add(new Tower(at.x, at.y, door, top, roof, steps, exits));
        return true;
    }

    private bool TowerExit((int x, int y) at, int level, int side, Random random)
    {
        // A floor exit steps from the tower onto a deck in the side cell, then follows a raised
        // way and flights down to the ground; every stage is undone if any fails.
        var next = (x: at.x + Sides[side].dx, y: at.y + Sides[side].dy);
        if (!InMaze(next.x, next.y) || !DeckSpot(level, next.x, next.y) || !Crossable(level, at, next))
            return false;
        var saved = Save();
        deck[level, next.x, next.y] = true;
        Link(level, at, next);
        int length = 1 + random.Next(5);
        var way = Way(next, level, (x, y) => DeckSpot(level, x, y),
            DescentGoal(level, at, length, false), 1, length + 3, random);
        if (way != null)
        {
            Lay(level, way, false);
            var end = way[way.Count - 1];
            Rise(end, level - 1, way[way.Count - 2], random);
            if (level == 1) return true;
            deck[level - 1, end.x, end.y] = true;
            if (Descend(end, level - 1, at, false, random)) return true;
        }
        Restore(saved);
        return false;
    }

    private bool RoofEdgeOk(int x, int y, int side)
    {
        var (dx, dy) = Sides[side];
        int nx = x + dx, ny = y + dy;
        // A roof edge must be an in-grid Tall wall that doesn't touch the hub.
        if (!Inside(x, y) || !Inside(nx, ny) || IsHub(x, y) || IsHub(nx, ny) || WallSide(x, y, side) != Wall.Tall)
            return false;
        float height = HeightSide(x, y, side);
        // Any raised link through the edge must still have TunnelRoom under the wall's current
        // top.
        for (int level = 1; level < Levels; level++)
            if (Passage(level, x, y, side) && height < LevelHeight(level) + TunnelRoom) return false;
        return true;
    }

    private bool Roof((int x, int y, bool onEast) edge) =>
        edge.onEast ? roofEast[edge.x, edge.y] : roofNorth[edge.x, edge.y];

    private IEnumerable<(int x, int y, bool onEast)> Touching((int x, int y, bool onEast) edge)
    {
        // Each end of an edge is named by the cell whose north-east corner it is: an east edge of
        // (x, y) ends at the corners of (x, y - 1) and (x, y), a north edge at those of (x - 1, y)
        // and (x, y).
        var cells = edge.onEast
            ? new[] { (x: edge.x, y: edge.y - 1), (x: edge.x, y: edge.y) }
            : new[] { (x: edge.x - 1, y: edge.y), (x: edge.x, y: edge.y) };
        // The four edges meeting at a cell's north-east corner are its own east and north edges,
        // the east edge of the cell above and the north edge of the cell to its right; without the
        // edge itself, up to six edges touch it.
        foreach (var (cx, cy) in cells)
            foreach (var e in new (int x, int y, bool onEast)[]
                { (cx, cy, true), (cx, cy + 1, true), (cx, cy, false), (cx + 1, cy, false) })
                if (e != edge && Inside(e.x, e.y))
                    yield return e;
    }

    private void AddRoofs(Random random)
    {
        foreach (var tower in Towers)
        {
            // Only towers that kept their roof grow a run; it starts at the tower's wall on the
            // roof side, stored as the east or north edge of the tower cell or of its west or
            // south neighbour.
            if (!tower.roof || tower.exits[5] < 0) continue;
            (int x, int y, bool onEast) start = tower.exits[5] switch
            {
                0 => (tower.x, tower.y, true),
                1 => (tower.x, tower.y, false),
                2 => (tower.x - 1, tower.y, true),
                _ => (tower.x, tower.y - 1, false),
            };
            // 10 to 18 edges, grown from random frontier edges along wall lines joined end to end;
            // depth counts steps from the tower wall.
            int want = 10 + random.Next(9);
            var roof = new List<(int x, int y, bool onEast)> { start };
            var depth = new Dictionary<(int x, int y, bool onEast), int> { [start] = 0 };
            SetRoof(start);
            var frontier = new List<(int x, int y, bool onEast)> { start };
            var next = new List<(int x, int y, bool onEast)>();
            while (roof.Count < want && frontier.Count > 0)
            {
                int i = random.Next(frontier.Count);
                var edge = frontier[i];
                next.Clear();
                foreach (var e in Touching(edge))
                    if (!depth.ContainsKey(e) && RoofEdgeOk(e.x, e.y, e.onEast ? 0 : 1) && !Roof(e))
                        next.Add(e);
                if (next.Count == 0)
                {
                    frontier.RemoveAt(i);
                    continue;
                }
                var pick = next[random.Next(next.Count)];
                depth[pick] = depth[edge] + 1;
                SetRoof(pick);
                roof.Add(pick);
                frontier.Add(pick);
            }
            // Walls touching the run that aren't roof and stand above 33.5 are cut to between 32
            // and 33.5, never below what a raised link through them needs (floor plus TunnelRoom,
            // 32.8 for level 4), so the run stands above every wall touching it.
            foreach (var edge in roof)
                foreach (var e in Touching(edge))
                {
                    if (Roof(e)) continue;
                    int side = e.onEast ? 0 : 1;
                    if (WallSide(e.x, e.y, side) != Wall.Tall) continue;
                    float height = HeightSide(e.x, e.y, side);
                    float floor = 0f;
                    for (int level = 1; level < Levels; level++)
                        if (Passage(level, e.x, e.y, side))
                            floor = Max(floor, LevelHeight(level) + TunnelRoom);
                    if (height > 33.5f)
                        SetHeight(e.x, e.y, side, Max(floor, 33.5f - (float)random.NextDouble() * 1.5f));
                }
            // The deepest edge, the first found on ties, goes into RoofEnds unless the run never
            // grew.
            var end = start;
            foreach (var e in roof)
                if (depth[e] > depth[end]) end = e;
            if (end != start) RoofEnds.Add(end);
        }
    }

    private void SetRoof((int x, int y, bool onEast) edge)
    {
        if (edge.onEast) roofEast[edge.x, edge.y] = true;
        else roofNorth[edge.x, edge.y] = true;
        // Roof edges are raised to TallWall whatever height RaiseWalls gave them.
        SetHeight(edge.x, edge.y, edge.onEast ? 0 : 1, TallWall);
    }

    public (int x, int y) GateCell(Side side)
    {
        // The cell just outside the middle of each hub face; with Center 18, north is (18, 23) and
        // west is (13, 18).
        return side switch
        {
            Side.North => (Center, Center + HubCells / 2 + 1),
            Side.East => (Center + HubCells / 2 + 1, Center),
            Side.South => (Center, Center - HubCells / 2 - 1),
            _ => (Center - HubCells / 2 - 1, Center),
        };
    }


    public bool IsGate(int x, int y)
    {
        for (int s = 0; s < 4; s++)
        {
            var g = GateCell((Side)s);
            if (g.x == x && g.y == y) return true;
        }
        return false;
    }

    /// <summary>
    /// World position with the hub centre at the origin; grid y maps to world z.
    /// </summary>
    public (float x, float z) CellCenter(int x, int y) =>
        ((x - Center) * CellSize, (y - Center) * CellSize);

    public bool Inside(int x, int y) => x >= 0 && y >= 0 && x < Size && y < Size;

    /// <summary>Real maze cells - the hub is one roof-walled block, no roots.</summary>
    public bool InMaze(int x, int y) => Inside(x, y) && !IsHub(x, y);

    /// <summary>
    /// The last column has no east neighbour, so its flag is never reported.
    /// </summary>
    public bool OpenEast(int x, int y) => x + 1 < Size && openEast[x, y];

    public bool OpenNorth(int x, int y) => y + 1 < Size && openNorth[x, y];

    public int Part(int x, int y) => part[x, y];

    public int Group(int part) => group[part];

    /// <summary>
    /// True when JoinParts merged the two gates' roots, directly or through a chain of joined
    /// pairs.
    /// </summary>
    public bool Joined(Side a, Side b) => group[(int)a] == group[(int)b];

    /// <summary>
    /// Edges on the grid's outer border count as Tall.
    /// </summary>
    public Wall EastWall(int x, int y) => x + 1 >= Size ? Wall.Tall : wallEast[x, y];

    public Wall NorthWall(int x, int y) => y + 1 >= Size ? Wall.Tall : wallNorth[x, y];

    /// <summary>
    /// Raw array height, 36 off the grid; unlike HeightSide it doesn't look at the wall kind.
    /// </summary>
    public float EastHeight(int x, int y) =>
        x >= 0 && y >= 0 && x + 1 < Size && y < Size ? heightEast[x, y] : 36f;

    public float NorthHeight(int x, int y) =>
        x >= 0 && y >= 0 && y + 1 < Size && x < Size ? heightNorth[x, y] : 36f;

    public bool RoofEast(int x, int y) => Inside(x, y) && x + 1 < Size && roofEast[x, y];

    public bool RoofNorth(int x, int y) => Inside(x, y) && y + 1 < Size && roofNorth[x, y];

    /// <summary>
    /// True when any of the four edges meeting at the north-east corner of (x, y) is roofed, the
    /// same corner naming Touching uses.
    /// </summary>
    public bool RoofCorner(int x, int y) =>
        RoofEast(x, y) || RoofEast(x, y + 1) || RoofNorth(x, y) || RoofNorth(x + 1, y);

    /// <summary>
    /// Coordinates off the grid are clamped to the nearest border cell.
    /// </summary>
    public Zone ZoneAt(int x, int y) => zone[Clamp(x, 0, Size - 1), Clamp(y, 0, Size - 1)];

    public int Enclave(int x, int y) => Inside(x, y) ? enclave[x, y] : -1;

    public bool InHall(int x, int y) => Inside(x, y) && hall[x, y];

    public bool HallAt(int x, int y, out Hall found)
    {
        // Linear scan of Halls.
        foreach (var h in Halls)
        {
            if (h.Contains(x, y))
            {
                found = h;
                return true;
            }
        }
        found = default;
        return false;
    }

    public bool Deck(int level, int x, int y) =>
        level > 0 && level < Levels && Inside(x, y) && deck[level, x, y];

    public bool PassageEast(int level, int x, int y) =>
        level > 0 && level < Levels && Inside(x, y) && passEast[level, x, y];

    public bool PassageNorth(int level, int x, int y) =>
        level > 0 && level < Levels && Inside(x, y) && passNorth[level, x, y];

    public bool Passage(int level, int x, int y, int side)
    {
        var (dx, dy) = Sides[side];
        int nx = x + dx, ny = y + dy;
        // False off the grid or outside levels 1 to 4; west and south read the neighbour's entry.
        if (!Inside(x, y) || !Inside(nx, ny) || level <= 0 || level >= Levels) return false;
        return side switch
        {
            0 => passEast[level, x, y],
            1 => passNorth[level, x, y],
            2 => passEast[level, nx, ny],
            _ => passNorth[level, nx, ny],
        };
    }

    public bool StairAt(int x, int y, out Stair stair) => stairs.TryGetValue(x + y * Size, out stair);

    public bool TowerAt(int x, int y, out Tower tower)
    {
        if (towerAt.TryGetValue(x + y * Size, out var index))
        {
            tower = Towers[index];
            return true;
        }
        tower = default;
        return false;
    }

    public bool Built(int x, int y)
    {
        // Built means a stair, a tower or a deck on any raised level.
        if (StairAt(x, y, out _) || towerAt.ContainsKey(x + y * Size)) return true;
        for (int level = 1; level < Levels; level++)
            if (Deck(level, x, y)) return true;
        return false;
    }

    /// <summary>Carves the edge between a cell and the neighbour at (dx, dy).</summary>
    private void Open(int x, int y, int dx, int dy)
    {
        // No bounds checks: callers pass a step to an in-grid neighbour, and a westward or
        // southward step writes the neighbour's flag.
        if (dx == 1) openEast[x, y] = true;
        else if (dx == -1) openEast[x - 1, y] = true;
        else if (dy == 1) openNorth[x, y] = true;
        else openNorth[x, y - 1] = true;
    }

    public bool IsOpen(int x, int y, int side)
    {
        var (dx, dy) = Sides[side];
        int nx = x + dx, ny = y + dy;
        // Edges leaving the grid count as closed.
        if (!Inside(x, y) || !Inside(nx, ny)) return false;
        return side switch
        {
            0 => openEast[x, y],
            1 => openNorth[x, y],
            2 => openEast[nx, ny],
            _ => openNorth[nx, ny],
        };
    }

    private void SetOpen(int x, int y, int side, bool open)
    {
        var (dx, dy) = Sides[side];
        int nx = x + dx, ny = y + dy;
        // Writes to edges off the grid are ignored.
        if (!Inside(nx, ny)) return;
        switch (side)
        {
            case 0: openEast[x, y] = open; break;
            case 1: openNorth[x, y] = open; break;
            case 2: openEast[nx, ny] = open; break;
            default: openNorth[nx, ny] = open; break;
        }
    }

    /// <summary>How the wall on a side is built - the same wall from either cell.</summary>
    public Wall WallSide(int x, int y, int side)
    {
        // West and south sides read the neighbour's east or north slot, so both cells see the same
        // wall.
        var (dx, dy) = Sides[side];
        int nx = x + dx, ny = y + dy;
        if (!Inside(nx, ny)) return Wall.Tall;
        return side switch
        {
            0 => wallEast[x, y],
            1 => wallNorth[x, y],
            2 => wallEast[nx, ny],
            _ => wallNorth[nx, ny],
        };
    }

    private void SetWall(int x, int y, int side, Wall wall)
    {
        var (dx, dy) = Sides[side];
        int nx = x + dx, ny = y + dy;
        // As in SetOpen, edges off the grid are left alone.
        if (!Inside(nx, ny)) return;
        switch (side)
        {
            case 0: wallEast[x, y] = wall; break;
            case 1: wallNorth[x, y] = wall; break;
            case 2: wallEast[nx, ny] = wall; break;
            default: wallNorth[nx, ny] = wall; break;
        }
    }

    /// <summary>How high a wall on one side is, from either end of it.</summary>
    public float HeightSide(int x, int y, int side)
    {
        var (dx, dy) = Sides[side];
        int nx = x + dx, ny = y + dy;
        // 36 for edges leaving the grid, the same value EastHeight and NorthHeight give.
        if (!Inside(x, y) || !Inside(nx, ny)) return 36;
        // Non-tall kinds take fixed heights whatever the arrays hold; Tall and Fake fall through
        // to the arrays.
        switch (WallSide(x, y, side))
        {
            case Wall.Open: return 0;
            case Wall.Crumbled: return 1f;
            case Wall.Low: return 2.3f;
            case Wall.Climb: return 5.2f;
            case Wall.High: return HighWall;
        }
        return side switch
        {
            0 => heightEast[x, y],
            1 => heightNorth[x, y],
            2 => heightEast[nx, ny],
            _ => heightNorth[nx, ny],
        };
    }

    private void SetHeight(int x, int y, int side, float height)
    {
        var (dx, dy) = Sides[side];
        int nx = x + dx, ny = y + dy;
        if (!Inside(nx, ny)) return;
        switch (side)
        {
            case 0: heightEast[x, y] = height; break;
            case 1: heightNorth[x, y] = height; break;
            case 2: heightEast[nx, ny] = height; break;
            default: heightNorth[nx, ny] = height; break;
        }
    }

    private int OpenSides(int x, int y)
    {
        int n = 0;
        for (int side = 0; side < 4; side++)
            if (IsOpen(x, y, side)) n++;
        return n;
    }

    private static void Shuffle<T>(IList<T> list, Random random)
    {
        // Fisher-Yates shuffle in place, drawing from the pass's own Random so results repeat per
        // seed.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int k = random.Next(i + 1);
            (list[i], list[k]) = (list[k], list[i]);
        }
    }

    private int SideTo((int x, int y) from, (int x, int y) to)
    {
        // Side index from one cell to an orthogonal neighbour, -1 for any other pair.
        for (int s = 0; s < 4; s++)
            if (from.x + Sides[s].dx == to.x && from.y + Sides[s].dy == to.y) return s;
        return -1;
    }

    /// <summary>
    /// Lone level-1 decks reached only by a leap stair, from AddLeaps.
    /// </summary>
    public readonly List<(int x, int y, int level)> Perches = new List<(int x, int y, int level)>();

    /// <summary>
    /// The deepest edge of each roof run.
    /// </summary>
    public readonly List<(int x, int y, bool onEast)> RoofEnds = new List<(int x, int y, bool onEast)>();

    public bool EdgeMachine(int x, int y, int side, out Machine machine)
    {
        machine = default;
        // Both cells must lie in the grid before a key is formed.
        if (!Inside(x, y) || !Inside(x + Sides[side].dx, y + Sides[side].dy)
            || !edgeMachine.TryGetValue(EdgeKey(x, y, side), out var id)) return false;
        machine = Machines[id];
        return true;
    }

    public bool TunnelMachine(int x, int y, int side, int level, out Machine machine)
    {
        machine = default;
        if (!Inside(x, y) || !Inside(x + Sides[side].dx, y + Sides[side].dy)
            || !tunnelMachine.TryGetValue(EdgeKey(x, y, side) * Levels + level, out var id)) return false;
        machine = Machines[id];
        return true;
    }

    public int EdgeKey(int x, int y, int side)
    {
        // Each edge has one key, taken from its west or south cell: twice the cell index for east
        // edges, plus 1 for north ones; with Size 37, the west side of (5, 2) is the east edge of
        // (4, 2), key (4 + 74) * 2 = 156.
        var (dx, dy) = Sides[side];
        int nx = x + dx, ny = y + dy;
        return side switch
        {
            0 => (x + y * Size) * 2,
            1 => (x + y * Size) * 2 + 1,
            2 => (nx + ny * Size) * 2,
            _ => (nx + ny * Size) * 2 + 1,
        };
    }

    /// <summary>
    /// Niche faces are kept per cell and side, so a wall's two faces are separate.
    /// </summary>
    public bool Niche(int x, int y, int side) => Inside(x, y) && niches.Contains((x + y * Size) * 4 + side);

    /// <summary>
    /// Only level-0 drums count; boulder run cells map to the boulder.
    /// </summary>
    private bool DrumAt(int x, int y) => CellMachine(x, y, 0, out var m) && m.kind == MachineKind.Drum;

    private bool ByDrum(int x, int y, int side) =>
        DrumAt(x, y) || DrumAt(x + Sides[side].dx, y + Sides[side].dy);

    /// <summary>
    /// Level-0 cell map entry; levers, boulder runs and floor hazards all make a cell busy.
    /// </summary>
    public bool Busy(int x, int y) => cellMachine.ContainsKey(x + y * Size);

    private bool EdgeTaken(int x, int y, int side) => edgeMachine.ContainsKey(EdgeKey(x, y, side));

    private int AddMachine(MachineKind kind, int x, int y, int level, int side,
        int a = 0, int b = 0, int c = 0, float p = 0f, float q = 0f)
    {
        // Ids follow insertion order, so an id is its index in Machines; a second machine on the
        // same key replaces the first in the lookup map.
        int id = Machines.Count;
        Machines.Add(new Machine(id, kind, x, y, level, side, a, b, c, p, q));
        // Kinds up to Portcullis in enum order are edge machines keyed by EdgeKey.
        if (kind <= MachineKind.Portcullis) edgeMachine[EdgeKey(x, y, side)] = id;
        else if (kind == MachineKind.Crusher) tunnelMachine[EdgeKey(x, y, side) * Levels + level] = id;
        else cellMachine[x + y * Size + level * Size * Size] = id;
        return id;
    }

    private bool KeepsReach(int[] closed, int drum = -1)
    {
        // Baseline: cells the gates reach with every Vines, Cracked and Portcullis edge shut.
        var shut = new HashSet<int>();
        int blocked = 0;
        foreach (var (ek, id) in edgeMachine)
        {
            var kind = Machines[id].kind;
            if (kind <= MachineKind.Cracked || kind == MachineKind.Portcullis)
                shut.Add(ek);
        }
        bool Pass(int x, int y, int side) => !shut.Contains(EdgeKey(x, y, side));
        int before = Count(Reached(Pass));

        // Then sliders are shut as well, along with every side of each drum cell, placed or
        // proposed, and the edges under test.
        foreach (var (ek, id) in edgeMachine)
            if (Machines[id].kind == MachineKind.Slider) shut.Add(ek);
        foreach (var m in Machines)
            if (m.kind == MachineKind.Drum)
            {
                blocked++;
                for (int k = 0; k < 4; k++) shut.Add(EdgeKey(m.x, m.y, k));
            }
        // a drum about to be placed counts as a block already
        if (drum >= 0)
        {
            blocked++;
            for (int k = 0; k < 4; k++) shut.Add(EdgeKey(drum % Size, drum / Size, k));
        }
        foreach (int ek in closed) shut.Add(ek);
        // Passes only if the drum cells themselves are the sole loss: with two drums placed and a
        // third proposed, a baseline of 1000 reachable cells must fall to exactly 997.
        return Count(Reached(Pass)) == before - blocked;
    }

    private bool KeepsReach(int key) => KeepsReach(new[] { key });

    private static int Count(bool[,] cells)
    {
        int n = 0;
        foreach (bool c in cells) if (c) n++;
        return n;
    }

    private void AddMachines(Random random)
    {
        // Order: drums, slider pairs, portcullises with levers, boulders, one corridor machine per
        // cell, floor hazards, hall saws, deck collapses, crushers, ossuary niches; each pass's
        // checks see every machine placed before it.
        float Between(float from, float to) => from + (float)random.NextDouble() * (to - from);
        // One draw compared with the cell zone's entry times scale.
        bool Roll(double[] odds, int x, int y, double scale = 1) =>
            random.NextDouble() < odds[(int)zone[x, y]] * scale;
        // An approach along a side counts if it is open, carries no edge machine and the neighbour
        // isn't a drum.
        bool Reachable(int x, int y, int side) =>
            IsOpen(x, y, side) && !EdgeTaken(x, y, side) && !DrumAt(x + Sides[side].dx, y + Sides[side].dy);
        int Offset() => random.Next(-250, 251);

        var cells = new List<(int x, int y)>();
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
                if (InMaze(x, y)) cells.Add((x, y));
        // One shuffled cell order serves all the passes below.
        Shuffle(cells, random);

        int drums = 0;
        foreach (var (x, y) in cells)
        {
            // At most one drum per 250 maze cells, at least 1, on a cell at ring 5 or more with
            // three or more open sides, approachable along both axes, and only if placing it costs
            // no reach beyond its own cell.
            if (drums < Max(1, MazeCells / 250) && Spot(x, y, 5) && !hall[x, y] && enclave[x, y] < 0
                && OpenSides(x, y) >= 3 && !Built(x, y) && Roll(DrumOdds, x, y, 1)
                && (Reachable(x, y, 0) || Reachable(x, y, 2)) && (Reachable(x, y, 1) || Reachable(x, y, 3))
                && KeepsReach(new int[0], x + y * Size))
            {
                // A drum keeps a random value in p and 18 to 30 in q.
                AddMachine(MachineKind.Drum, x, y, 0, 0, 0, 0, 0, (float)random.NextDouble(), Between(18f, 30f));
                drums++;
            }
        }

        // Slider candidates are open east and north edges that pass SlideSpot.
        var slides = new List<(int x, int y, int side, int dir)>();
        foreach (var (x, y) in cells)
            for (int side = 0; side < 2; side++)
                if (SlideSpot(x, y, side, out int dir)) slides.Add((x, y, side, dir));
        int pairs = 0;
        var used = new HashSet<int>();
        // Up to one pair per 90 maze cells, at least 2 (14 by default).
        for (int i = 0; i < slides.Count && pairs < Max(2, MazeCells / 90); i++)
        {
            var s = slides[i];
            int key = EdgeKey(s.x, s.y, s.side);
            // The first edge must keep reach when shut alone; its partner is the first candidate
            // in list order, unused and free, in the same zone within 3 cells Manhattan, that
            // keeps reach with both shut.
            if (used.Contains(key) || EdgeTaken(s.x, s.y, s.side) || !Roll(SliderOdds, s.x, s.y, 1) || !KeepsReach(key))
                continue;
            for (int j = 0; j < slides.Count; j++)
            {
                var t = slides[j];
                int other = EdgeKey(t.x, t.y, t.side);
                if (other == key || used.Contains(other) || EdgeTaken(t.x, t.y, t.side)
                    || zone[t.x, t.y] != zone[s.x, s.y] || Abs(t.x - s.x) + Abs(t.y - s.y) > 3
                    || !KeepsReach(new[] { key, other })) continue;
                float phase = (float)random.NextDouble();
                float period = Between(40f, 80f);
                // Outside the Machine zone c is 1 for 60% of pairs (a draw below 0.6); in the
                // Machine zone it is always 0.
                int linked = zone[s.x, s.y] == Zone.Machine || random.NextDouble() >= 0.6 ? 0 : 1;
                int first = Machines.Count;
                // Each slider stores the other's id in a, and their phases differ by half (0.7
                // pairs with 0.2) over one shared period of 40 to 80.
                AddMachine(MachineKind.Slider, s.x, s.y, 0, s.side, first + 1, s.dir, linked, phase, period);
                AddMachine(MachineKind.Slider, t.x, t.y, 0, t.side, first, t.dir, linked, (phase + 0.5f) % 1f, period);
                used.Add(key);
                used.Add(other);
                pairs++;
                break;
            }
        }

        int gates = 0;
        foreach (var (x, y) in cells)
        {
            // Up to one portcullis per 200 maze cells, at least 2.
            if (gates >= Max(2, MazeCells / 200)) break;
            for (int side = 0; side < 2; side++)
            {
                var (dx, dy) = Sides[side];
                int nx = x + dx, ny = y + dy;
                // An open east or north edge between two ring-3 spots outside enclaves, not beside
                // a drum, that keeps reach when shut.
                if (!Spot(x, y, 3) || !Spot(nx, ny, 3) || !IsOpen(x, y, side) || EdgeTaken(x, y, side)
                    || enclave[x, y] >= 0 || enclave[nx, ny] >= 0 || ByDrum(x, y, side)
                    || !Roll(GrateOdds, x, y, 1) || !KeepsReach(EdgeKey(x, y, side))) continue;
                // The lever cell lies 2 to 4 ground steps from the gate cell, is a ring-2 spot
                // other than the far cell, and has a closed Tall wall to mount on; cells are
                // sampled at random up to the list's length.
                var steps = GroundSteps((x, y));
                var lever = (x: -1, y: -1, side: -1);
                for (int i = 0; i < cells.Count && lever.x < 0; i++)
                {
                    var (lx, ly) = cells[(i + random.Next(cells.Count)) % cells.Count];
                    int d = steps[lx + ly * Size];
                    if (d < 2 || d > 4 || !Spot(lx, ly, 2) || (lx == nx && ly == ny)) continue;
                    for (int ls = 0; ls < 4 && lever.x < 0; ls++)
                        if (!IsOpen(lx, ly, ls) && WallSide(lx, ly, ls) == Wall.Tall) lever = (lx, ly, ls);
                }
                if (lever.x < 0) continue;
                int gate = Machines.Count;
                // The two point at each other: the portcullis keeps the lever's id in a and 14 in
                // q, the lever keeps the portcullis id in a.
                AddMachine(MachineKind.Portcullis, x, y, 0, side, gate + 1, 0, 0, 0f, 14f);
                AddMachine(MachineKind.Lever, lever.x, lever.y, 0, lever.side, gate, 0, 0, 0f, 0f);
                gates++;
                // At most one gate per cell.
                break;
            }
        }

        int boulders = 0;
        foreach (var (x, y) in cells)
        {
            // Up to one boulder per 160 maze cells, at least 2 (8 by default), tried in every
            // direction from every cell.
            for (int dir = 0; dir < 4 && boulders < Max(2, MazeCells / 160); dir++)
            {
                int back = (dir + 2) % 4;
                // Passing whether the back is closed makes Straight's back test hold either way,
                // so this checks that both flanks are closed Tall walls and that the way ahead is
                // open.
                if (!Spot(x, y, 4) || hall[x, y] || Built(x, y) || !Straight(x, y, dir, !IsOpen(x, y, back))
                    || !IsOpen(x, y, dir)) continue;
                var behind = (x: x + Sides[back].dx, y: y + Sides[back].dy);
                // With an open back, a start whose cell behind is itself a straight stretch with
                // an open back is skipped, so runs begin at a dead end or where the cell behind
                // isn't such a stretch.
                if (IsOpen(x, y, back) && (!Inside(behind.x, behind.y) || Straight(behind.x, behind.y, dir, false)))
                    continue;
                var run = new List<(int x, int y)> { (x, y) };
                var at = (x, y);
                // Extends through ring-3 spots that continue the straight stretch.
                while (IsOpen(at.x, at.y, dir))
                {
                    var next = (x: at.x + Sides[dir].dx, y: at.y + Sides[dir].dy);
                    if (!Spot(next.x, next.y, 3) || hall[next.x, next.y] || Built(next.x, next.y)
                        || !Straight(next.x, next.y, dir, false)) break;
                    run.Add(next);
                    at = next;
                }
                // A run needs at least 4 cells.
                if (run.Count < 4 || !Roll(BoulderOdds, x, y, 1)) continue;
                // An open back gives c a delay of 1 or 2, a dead-end start 0; b takes a value from
                // 1 to Count - 2, e.g. 1 to 3 for a 5-cell run.
                int delay = IsOpen(x, y, back) ? 1 + random.Next(2) : 0;
                int start = 1 + random.Next(run.Count - 2);
                int id = AddMachine(MachineKind.Boulder, x, y, 0, dir, run.Count, start, delay, 0f, 0f);
                // Every run cell after the first maps to the same boulder id, so Spot and Busy
                // keep other machines off the run.
                for (int i = 1; i < run.Count; i++)
                    cellMachine[run[i].x + run[i].y * Size] = id;
                // Niches on every other run cell, alternating flanks: cell 1 on side dir + 1, cell
                // 3 on dir + 3, and so on, wherever that flank is a Tall wall without raised
                // links.
                for (int i = 1; i < run.Count; i += 2)
                {
                    int side = (dir + (i % 4 == 1 ? 1 : 3)) % 4;
                    if (WallSide(run[i].x, run[i].y, side) == Wall.Tall && !AnyPassage(run[i].x, run[i].y, side))
                        niches.Add((run[i].x + run[i].y * Size) * 4 + side);
                }
                boulders++;
            }
        }

        foreach (var (x, y) in cells)
        {
            // Corridor cells at ring 2 or more outside halls get at most one machine from this
            // chain: the first roll that succeeds wins, and ring limits are tested before rolling.
            if (!Spot(x, y, 2) || hall[x, y] || !Corridor(x, y, out int axis)) continue;
            int ring = Ring(x, y);
            // Odds grow with distance from the hub: ring 5 gives scale 1.0, ring 10 gives 1.4.
            double scale = 0.6 + 0.08 * ring;
            if (ring >= 3 && Roll(ArrowOdds, x, y, scale))
                AddMachine(MachineKind.Arrows, x, y, 0, axis, 0, 0, 0, (float)random.NextDouble(), 0f);
            else if (ring >= 5 && Roll(SqueezeOdds, x, y, scale))
                AddMachine(MachineKind.Squeeze, x, y, 0, axis);
            else if (ring >= 3 && Roll(GearOdds, x, y, scale))
                AddMachine(MachineKind.Gear, x, y, 0,
                    axis == 0 ? (random.NextDouble() < 0.5 ? 1 : 3) : (random.NextDouble() < 0.5 ? 0 : 2),
                    0, random.NextDouble() < 0.25 ? 1 : 0, 0, (float)random.NextDouble(), Between(5f, 9f));
            else if (ring >= 3 && !Built(x, y) && Roll(PendulumOdds, x, y, scale))
                AddMachine(MachineKind.Pendulum, x, y, 0, axis, 0, 0, 0, (float)random.NextDouble(), Between(3.2f, 4.6f));
            else if (ring >= 3 && Roll(CollapseOdds, x, y, scale) && !NearMachine(x, y, MachineKind.Collapse))
                AddMachine(MachineKind.Collapse, x, y, 0, axis, random.NextDouble() < 0.5 ? 1 : -4, 0, ring >= 8 ? 1 : 0);
            else if (ring >= 3 && Roll(VentOdds, x, y, scale))
            {
                // A vent stores its gas choice in b: 1 in Barren, 2 in Marsh, 0 in the Machine
                // zone, 0 or 1 at random elsewhere.
                int gas = zone[x, y] switch
                {
                    Zone.Barren => 1,
                    Zone.Marsh => 2,
                    Zone.Machine => 0,
                    _ => random.Next(2),
                };
                AddMachine(MachineKind.Vent, x, y, 0, axis, 0, gas, 0, (float)random.NextDouble(), Between(5f, 9f));
            }
            else if (Roll(ChimeOdds, x, y, 1))
                AddMachine(MachineKind.Chimes, x, y, 0, axis, 0, 0, 0, Between(-2.5f, 2.5f), 0f);
        }

        foreach (var (x, y) in cells)
        {
            // Floor hazards go on ring-2 spots that hold no machine yet.
            if (!Spot(x, y, 2) || Busy(x, y)) continue;
            bool thicket = HallAt(x, y, out var found) && found.kind == HallKind.Thicket;
            // Thicket halls double the bear trap odds; a trap takes the cell and skips the other
            // hazards.
            if (Ring(x, y) >= 3 && Roll(TrapOdds, x, y, thicket ? 2 : 1))
            {
                AddMachine(MachineKind.BearTrap, x, y, 0, 0, Offset(), Offset());
                continue;
            }
            // Spores roll 0.3 in a thicket hall or else at the zone's odds; mud only outside
            // halls.
            if (thicket && random.NextDouble() < 0.3 || Roll(SporeOdds, x, y, 1))
                AddMachine(MachineKind.Spores, x, y, 0, random.Next(4), random.Next(-280, 281), random.Next(-280, 281));
            else if (!hall[x, y] && Roll(MudOdds, x, y, 1))
                AddMachine(MachineKind.Mud, x, y, 0, 0, random.Next(-150, 151), random.Next(-150, 151), 0, 0f,
                    Between(2.2f, 3.5f));
        }

        foreach (var h in Halls)
        {
            if (h.kind != HallKind.Gears) continue;
            // Two to five tries per Gears hall, each at a random hall cell, skipped where the cell
            // is taken.
            for (int i = 0, n = 2 + random.Next(4); i < n; i++)
            {
                int x = h.x + random.Next(h.width);
                int y = h.y + random.Next(h.height);
                if (!Busy(x, y))
                    AddMachine(MachineKind.Saw, x, y, 0, 0, Offset(), Offset(), random.Next(2),
                        (float)random.NextDouble(), Between(4f, 7f));
            }
        }

        int collapses = 0;
        // Up to one deck collapse per 180 maze cells, at least 2, each on a raised deck at ring 3
        // or more with no stair and not part of an enclave way, with chance 0.06.
        foreach (var (x, y) in cells)
            for (int level = 1; level < Levels && collapses < Max(2, MazeCells / 180); level++)
                if (deck[level, x, y] && !HasStair(x, y) && !wayDecks.Contains(x + y * Size + level * Size * Size)
                    && Ring(x, y) >= 3 && random.NextDouble() <= 0.06)
                {
                    AddMachine(MachineKind.Collapse, x, y, level, 0);
                    collapses++;
                }

        // Crushers sit on raised links through Tall walls with tunnel room above, at ring 4 or
        // more, with chance 0.3 in the Machine zone and 0.08 elsewhere; they are keyed per edge
        // and level.
        foreach (var (x, y) in cells)
            for (int side = 0; side < 2; side++)
                for (int level = 1; level < Levels; level++)
                    if (Passage(level, x, y, side) && Ring(x, y) >= 4
                        && HeightSide(x, y, side) >= LevelHeight(level) + TunnelRoom
                        && WallSide(x, y, side) == Wall.Tall
                        && random.NextDouble() < (zone[x, y] == Zone.Machine ? 0.3 : 0.08))
                        AddMachine(MachineKind.Crusher, x, y, level, side, 0, 0, 0, (float)random.NextDouble(),
                            Between(4.5f, 7f));

        // In Ossuary each closed Tall wall face without raised links gets a niche with chance 0.3,
        // face by face.
        foreach (var (x, y) in cells)
            for (int side = 0; side < 4; side++)
                if (zone[x, y] == Zone.Ossuary && !IsOpen(x, y, side) && WallSide(x, y, side) == Wall.Tall
                    && !AnyPassage(x, y, side) && random.NextDouble() < 0.3)
                    niches.Add((x + y * Size) * 4 + side);
    }

    /// <summary>
    /// Ring floor plus no gate, tower, stair, machine, vault or nook; Vaults and Nooks are scanned
    /// linearly.
    /// </summary>
    private bool Spot(int x, int y, int ring) =>
        InMaze(x, y) && Ring(x, y) >= ring && !IsGate(x, y) && !towerAt.ContainsKey(x + y * Size)
        && !HasStair(x, y) && !Busy(x, y) && !Vaults.Contains((x, y)) && !Nooks.Contains((x, y));

    private bool Corridor(int x, int y, out int axis)
    {
        // A corridor cell has exactly two opposite open sides and Tall walls on both flanks; axis
        // is 0 for east-west and 1 for north-south.
        axis = -1;
        bool eastWest = IsOpen(x, y, 0) && IsOpen(x, y, 2) && !IsOpen(x, y, 1) && !IsOpen(x, y, 3);
        bool northSouth = IsOpen(x, y, 1) && IsOpen(x, y, 3) && !IsOpen(x, y, 0) && !IsOpen(x, y, 2);
        if (!eastWest && !northSouth) return false;
        axis = eastWest ? 0 : 1;
        int side = eastWest ? 1 : 0;
        return WallSide(x, y, side) == Wall.Tall && WallSide(x, y, side + 2) == Wall.Tall;
    }

    private bool Straight(int x, int y, int dir, bool start = false)
    {
        // Left, right and back relative to dir, in side order.
        int left = (dir + 1) % 4, right = (dir + 3) % 4, back = (dir + 2) % 4;
        if (IsOpen(x, y, left) || IsOpen(x, y, right)
            || WallSide(x, y, left) != Wall.Tall || WallSide(x, y, right) != Wall.Tall) return false;
        // start asks for a closed back (a corridor's first cell), otherwise an open back (a cell
        // inside the stretch).
        return start ? !IsOpen(x, y, back) : IsOpen(x, y, back);
    }

    private bool NearMachine(int x, int y, MachineKind kind)
    {
        // Only level-0 machines on the four neighbours count.
        foreach (var (dx, dy) in Sides)
            if (CellMachine(x + dx, y + dy, 0, out var m) && m.kind == kind) return true;
        return false;
    }

    private bool SlideSpot(int x, int y, int side, out int dir)
    {
        // A backing wall is closed, Tall, parallel to the slider edge and free of raised links.
        bool Backed((int x, int y) c) =>
            Inside(c.x, c.y) && !IsOpen(c.x, c.y, side) && WallSide(c.x, c.y, side) == Wall.Tall
            && !AnyPassage(c.x, c.y, side);

        dir = 0;
        var (dx, dy) = Sides[side];
        int nx = x + dx, ny = y + dy;
        // Both cells must be ring-4 spots outside halls and enclaves in one root, with the edge
        // open, not beside a drum and without raised links.
        if (!Spot(x, y, 4) || !Spot(nx, ny, 4) || hall[x, y] || hall[nx, ny] || !IsOpen(x, y, side)
            || part[x, y] != part[nx, ny] || enclave[x, y] >= 0 || enclave[nx, ny] >= 0
            || ByDrum(x, y, side) || AnyPassage(x, y, side)) return false;
        // The parallel edge one cell along: for an east edge the cells at y + 1 and y - 1, for a
        // north edge those at x + 1 and x - 1; dir is +1 when the first is backed, -1 when only
        // the second is.
        var up = side == 0 ? (x, y + 1) : (x + 1, y);
        var down = side == 0 ? (x, y - 1) : (x - 1, y);
        if (Backed(up)) dir = 1;
        else if (Backed(down)) dir = -1;
        return dir != 0;
    }

    private void StyleWalls(Random random)
    {
        // Cumulative draw: in a Ruined cell a roll of 0.25 falls between 0.200 and 0.260 and gives
        // Climb, and 0.29 or more gives Tall.
        Wall Pick(Zone where)
        {
            var odds = WallOdds[(int)where];
            double roll = random.NextDouble();
            if (roll < odds[0]) return Wall.Crumbled;
            if (roll < odds[1]) return Wall.Low;
            if (roll < odds[2]) return Wall.Climb;
            if (roll < odds[3]) return Wall.High;
            return Wall.Tall;
        }

        // Styles each east and north edge once, using the zone of its west or south cell.
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
            {
                if (x + 1 < Size) wallEast[x, y] = Style(x, y, x + 1, y, openEast[x, y], Pick);
                if (y + 1 < Size) wallNorth[x, y] = Style(x, y, x, y + 1, openNorth[x, y], Pick);
            }
        // The edge from each gate into the hub is forced Open.
        for (int s = 0; s < 4; s++)
        {
            var (gx, gy) = GateCell((Side)s);
            switch ((Side)s)
            {
                case Side.North: wallNorth[gx, gy - 1] = Wall.Open; break;
                case Side.East: wallEast[gx - 1, gy] = Wall.Open; break;
                case Side.South: wallNorth[gx, gy] = Wall.Open; break;
                default: wallEast[gx, gy] = Wall.Open; break;
            }
        }
    }

    private Wall Style(int ax, int ay, int bx, int by, bool open, Func<Zone, Wall> pick)
    {
        // Hub-internal and open edges are Open; closed walls on the hub rim, between roots or
        // across an enclave border are always Tall, so only walls inside one root and one enclave
        // state come out lower.
        bool hubA = IsHub(ax, ay), hubB = IsHub(bx, by);
        if (hubA && hubB) return Wall.Open;
        if (open) return Wall.Open;
        if (hubA || hubB || part[ax, ay] != part[bx, by] || enclave[ax, ay] != enclave[bx, by]) return Wall.Tall;
        return pick(zone[ax, ay]);
    }

    private void RaiseWalls(Random random)
    {
        float Between(float from, float to) => from + (float)random.NextDouble() * (to - from);
        // Heights for Tall walls: 37.8 on the hub rim; otherwise by the zone of the maze-side
        // cell, Ruined 22 to 31, Machine TallWall 85% of the time else 35 to 37.5, Ossuary
        // TallWall half the time else 30 to 37.5, all others TallWall 55%, 33 to 37.5 for the next
        // 34% and 27 to 33 for the rest.
        float Pick(int ax, int ay, int bx, int by)
        {
            if (IsHub(ax, ay) || IsHub(bx, by)) return 37.8f;
            var where = InMaze(ax, ay) ? zone[ax, ay] : zone[bx, by];
            double roll = random.NextDouble();
            switch (where)
            {
                case Zone.Ruined: return Between(22f, 31f);
                case Zone.Machine: return roll < 0.85 ? TallWall : Between(35f, 37.5f);
                case Zone.Ossuary: return roll < 0.5 ? TallWall : Between(30f, 37.5f);
                default: return roll < 0.55 ? TallWall : roll < 0.89 ? Between(33f, 37.5f) : Between(27f, 33f);
            }
        }

        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
            {
                if (x + 1 < Size && wallEast[x, y] == Wall.Tall) heightEast[x, y] = Pick(x, y, x + 1, y);
                if (y + 1 < Size && wallNorth[x, y] == Wall.Tall) heightNorth[x, y] = Pick(x, y, x, y + 1);
            }
    }

    private bool Pocket(int x, int y, out int side)
    {
        side = -1;
        // A pocket is a free dead end at ring 3 or more, with nothing built and no machine.
        if (!Free(x, y) || Ring(x, y) < 3 || Built(x, y) || OpenSides(x, y) != 1 || Busy(x, y)) return false;
        side = 0;
        while (!IsOpen(x, y, side)) side++;
        // Its one neighbour must share root and enclave state, keep at least one other opening and
        // not be a tower, so closing the pocket cuts off only the pocket itself.
        int nx = x + Sides[side].dx, ny = y + Sides[side].dy;
        return InMaze(nx, ny) && part[nx, ny] == part[x, y] && enclave[nx, ny] == enclave[x, y]
            && OpenSides(nx, ny) >= 2 && !towerAt.ContainsKey(nx + ny * Size);
    }

    private void AddNooks(Random random)
    {
        // One nook per 140 maze cells, at least 4.
        int want = Max(4, MazeCells / 140);
        var pockets = new List<(int x, int y)>();
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
                if (Pocket(x, y, out _)) pockets.Add((x, y));
        Shuffle(pockets, random);
        foreach (var (x, y) in pockets)
        {
            if (Nooks.Count >= want) return;
            // Rechecked because closing an earlier nook can leave a neighbour with a single
            // opening.
            if (!Pocket(x, y, out int side)) continue;
            // The opening is closed and styled High (2.15 tall), enclosing the cell.
            SetOpen(x, y, side, false);
            SetWall(x, y, side, Wall.High);
            Nooks.Add((x, y));
        }
    }

    private void AddSecrets(Random random)
    {
        // Up to one vault per 110 maze cells, at least 6.
        int want = Max(6, MazeCells / 110);
        var pockets = new List<(int x, int y)>();
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
                if (Pocket(x, y, out _)) pockets.Add((x, y));
        Shuffle(pockets, random);
        foreach (var (x, y) in pockets)
        {
            if (Vaults.Count >= want) break;
            if (!Pocket(x, y, out int side)) continue;
            var where = zone[x, y];
            bool green = where == Zone.Overgrown || where == Zone.Marsh;
            double fake = where switch
            {
                Zone.Ruined => 0.3,
                Zone.Concrete => 0.12,
                Zone.Ossuary => 0.55,
                _ => 0.06,
            };
            // In Overgrown and Marsh an 85% roll hides the vault behind vines on its open edge;
            // otherwise the zone's fake chance picks a fake wall, and failing that a cracked wall.
            if (green && random.NextDouble() < 0.85)
                AddMachine(MachineKind.Vines, x, y, 0, side);
            else if (random.NextDouble() < fake)
            {
                // Fake and cracked secrets both leave the edge's open flag set and take a height
                // of 30 to 38.
                SetWall(x, y, side, Wall.Fake);
                SetHeight(x, y, side, Min(TallWall, 30f + (float)random.NextDouble() * 8f));
            }
            else
            {
                SetWall(x, y, side, Wall.Open);
                AddMachine(MachineKind.Cracked, x, y, 0, side, 0, 0, 0, 0f,
                    Min(TallWall, 30f + (float)random.NextDouble() * 8f));
            }
            Vaults.Add((x, y));
        }

        // Cracked shortcuts: one per 160 maze cells, at least 3, through closed Tall walls between
        // free cells of one root outside enclaves at ring 3 or more.
        int cracks = Max(3, MazeCells / 160);
        var walls = new List<(int x, int y, int side)>();
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
                for (int side = 0; side < 2; side++)
                {
                    var (dx, dy) = Sides[side];
                    int nx = x + dx, ny = y + dy;
                    if (Free(x, y) && Free(nx, ny) && !IsOpen(x, y, side) && WallSide(x, y, side) == Wall.Tall
                        && part[x, y] == part[nx, ny] && enclave[x, y] < 0 && enclave[nx, ny] < 0 && Ring(x, y) >= 3
                        && !towerAt.ContainsKey(x + y * Size) && !towerAt.ContainsKey(nx + ny * Size))
                        walls.Add((x, y, side));
                }
        Shuffle(walls, random);
        int made = 0;
        foreach (var (x, y, side) in walls)
        {
            if (made >= cracks) break;
            var (dx, dy) = Sides[side];
            // Ground distances are recomputed per candidate, so earlier cracks count.
            int[] steps = GroundSteps((x, y));
            int far = steps[x + dx + (y + dy) * Size];
            // Only walls whose far side is unreachable on foot or at least 14 steps away are
            // opened.
            if (far >= 0 && far < 14) continue;
            var where = zone[x, y];
            if (where == Zone.Overgrown || where == Zone.Marsh) continue;
            // Height is read while the wall is still Tall, since HeightSide reports 0 once it is
            // Open.
            float height = HeightSide(x, y, side);
            SetOpen(x, y, side, true);
            SetWall(x, y, side, Wall.Open);
            AddMachine(MachineKind.Cracked, x, y, 0, side, 0, 0, 0, 0f, height);
            made++;
        }

        // Vine candidates are open maze edges at ring 2 or more away from gates and enclaves, with
        // chance 0.35 in thicket halls, 0.13 in Overgrown, 0.06 in Marsh and none elsewhere.
        var vines = new List<(int x, int y, int side)>();
        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
                for (int side = 0; side < 2; side++)
                {
                    var (dx, dy) = Sides[side];
                    int nx = x + dx, ny = y + dy;
                    if (!InMaze(x, y) || !InMaze(nx, ny) || !IsOpen(x, y, side) || IsGate(x, y) || IsGate(nx, ny)
                        || Ring(x, y) < 2 || enclave[x, y] >= 0 || enclave[nx, ny] >= 0) continue;
                    double chance = HallAt(x, y, out var found) && found.kind == HallKind.Thicket ? 0.35
                        : zone[x, y] == Zone.Overgrown ? 0.13
                        : zone[x, y] == Zone.Marsh ? 0.06 : 0;
                    if (random.NextDouble() < chance) vines.Add((x, y, side));
                }
        // A vine is kept only if reach survives with its edge shut; KeepsReach's baseline already
        // shuts the vines placed before it.
        foreach (var (x, y, side) in vines)
            if (!EdgeTaken(x, y, side) && KeepsReach(EdgeKey(x, y, side)))
                AddMachine(MachineKind.Vines, x, y, 0, side);
    }

    private int[] GroundSteps((int x, int y) from)
    {
        // Breadth-first ground distances over open maze edges, -1 where unreachable; unlike
        // Reached it enters enclave cells and ignores machines and raised levels.
        var steps = new int[Size * Size];
        Array.Fill(steps, -1);
        steps[from.x + from.y * Size] = 0;
        var queue = new Queue<(int x, int y)>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var (x, y) = queue.Dequeue();
            for (int side = 0; side < 4; side++)
            {
                var (dx, dy) = Sides[side];
                int nx = x + dx, ny = y + dy;
                if (InMaze(nx, ny) && steps[nx + ny * Size] < 0 && IsOpen(x, y, side))
                {
                    steps[nx + ny * Size] = steps[x + y * Size] + 1;
                    queue.Enqueue((nx, ny));
                }
            }
        }
        return steps;
    }
}
