using System.Collections.Generic;
using UnityEngine;

// The walkable maze as the creatures see it: cells, sides, walls, openings and routes.
public static class MazeSpace
{
    /// <summary>
    /// Indexed by side: 0 is +x, 1 is +y, 2 is -x, 3 is -y, so the opposite of a side is (side + 2)
    /// % 4. Open and WallOn rely on this order.
    /// </summary>
    private static readonly Vector2Int[] Steps = { new(1, 0), new(0, 1), new(-1, 0), new(0, -1) };
    const float WayHalf = 1.6f; // half the gap knocked through a tall wall
    public const float Lane = 4f;
    /// <summary>
    /// BFS scratch buffer shared by every NextStep call, so two searches must never overlap.
    /// </summary>
    private static int[] previous;

    public static Vector2Int Step(int side) => Steps[side];
    public static Vector3 Outward(int side) => new(Steps[side].x, 0f, Steps[side].y);
    /// <summary>
    /// Outward turned a quarter left: side 0 (+x) gives +z, side 1 gives -x.
    /// </summary>
    public static Vector3 Along(int side) => new(-Steps[side].y, 0f, Steps[side].x);

    // Cells are twelve yards across and centred on a multiple of twelve.
    public static Vector2Int CellAt(MazeLayout layout, Vector3 p)
        => new(
            Mathf.RoundToInt(p.x / MazeLayout.CellSize) + layout.Center,
            Mathf.RoundToInt(p.z / MazeLayout.CellSize) + layout.Center);

    public static Vector3 Center(MazeLayout layout, Vector2Int cell)
    {
        var (x, z) = layout.CellCenter(cell.x, cell.y);
        return new Vector3(x, 0f, z);
    }

    /// <summary>
    /// Bounds of the grid only; the hub counts as inside.
    /// </summary>
    public static bool Inside(MazeLayout layout, Vector2Int c)
        => c.x >= 0 && c.y >= 0 && c.x < layout.Size && c.y < layout.Size;

    // The maze proper, not the hub at the middle.
    public static bool InMaze(MazeLayout layout, Vector2Int c)
        => Inside(layout, c) && !layout.IsHub(c.x, c.y);

    // How far out a cell lies, counted past the first four rings.
    public static int Ring(MazeLayout layout, Vector2Int c)
        => Mathf.Max(Mathf.Abs(c.x - layout.Center), Mathf.Abs(c.y - layout.Center)) - 4;

    public static int LevelOf(MazeLayout layout, Vector3 p)
    {
        // The deck a point stands on; zero for the floor.
        var ground = MazeGround.Current;
        // Points below 5.5 are never looked up against a deck and count as the floor.
        return ground != null && p.y >= 5.5f
            && ground.DeckUnder(p.x, p.z, p.y, out float height)
            ? Mathf.RoundToInt(height / MazeLayout.LevelRise) : 0;
    }

    // Whether the step from c to the given side is open, on the floor or on the deck at `level`.
    public static bool Open(MazeLayout layout, Vector2Int c, int side, int level = 0)
    {
        var to = c + Steps[side];
        // The hub and anything off the grid are never open, on any level.
        if (!InMaze(layout, c) || !InMaze(layout, to)) return false;
        // A machine blocking the side shuts it before any wall or deck is consulted.
        if (MazeMachines.BlocksNow(layout, c, side, level)) return false;
        if (level > 0)
            return layout.Deck(level, c.x, c.y) && layout.Deck(level, to.x, to.y)
                && layout.Passage(level, c.x, c.y, side);
        // Each cell stores only its east and north openings; west and south are read from the
        // neighbour's east and north.
        return side switch
        {
            0 => layout.OpenEast(c.x, c.y),
            1 => layout.OpenNorth(c.x, c.y),
            2 => layout.OpenEast(to.x, to.y),
            _ => layout.OpenNorth(to.x, to.y),
        };
    }

    public static MazeLayout.Wall WallOn(MazeLayout layout, Vector2Int c, int side)
    {
        var to = c + Steps[side];
        // Off the grid counts as a tall wall. Unlike Open, the hub is not excluded.
        if (!Inside(layout, to)) return MazeLayout.Wall.Tall;
        return side switch
        {
            0 => layout.EastWall(c.x, c.y),
            1 => layout.NorthWall(c.x, c.y),
            2 => layout.EastWall(to.x, to.y),
            _ => layout.NorthWall(to.x, to.y),
        };
    }

    // How high the face on a side is: a shut tall wall, a climbing wall, or nothing.
    public static float FaceHeight(MazeLayout layout, Vector2Int c, int side)
    {
        // A tall wall with a gap knocked through it falls through to zero height.
        if (WallOn(layout, c, side) == MazeLayout.Wall.Tall && !Open(layout, c, side))
            return 27f;
        if (WallOn(layout, c, side) == MazeLayout.Wall.Climb) return 5f;
        return 0f;
    }

    public static int OpenSides(MazeLayout layout, Vector2Int c, int level = 0)
    {
        int n = 0;
        for (int side = 0; side < 4; side++) if (Open(layout, c, side, level)) n++;
        return n;
    }

    // Keeps a body of the given radius inside the walls of its cell.
    public static Vector3 Clamp(MazeLayout layout, Vector3 p, float radius)
    {
        var c = CellAt(layout, p);
        // Outside the maze, or in the hub, the position is returned unchanged.
        if (!InMaze(layout, c)) return p;

        // Off a deck, on a level above the floor, there is nothing to keep it in.
        int level = LevelOf(layout, p);
        if (level > 0 && !layout.Deck(level, c.x, c.y)) return p;

        var centre = Center(layout, c);
        float x = p.x - centre.x, z = p.z - centre.z;
        // A body of radius 0.5 may stand 3.5 from the centre along either axis.
        float limit = Lane - radius;

        // On a deck, and through a tall wall, the way out of the cell is only a narrow gap.
        float gap = level > 0
            ? Mathf.Max(WayHalf - radius, 0.1f)
            : limit;
        if (level == 0 && (Mathf.Abs(x) > limit || Mathf.Abs(z) > limit))
        {
            // The side being left is the axis with the larger offset.
            int side = Mathf.Abs(x) > Mathf.Abs(z)
                ? (x > 0f ? 0 : 2)
                : (z > 0f ? 1 : 3);
            // A tall wall narrows the way to the gap, e.g. radius 0.5 gives ±1.1. Any radius of
            // 1.5 or more still gets ±0.1.
            if (WallOn(layout, c, side) == MazeLayout.Wall.Tall)
                gap = Mathf.Max(WayHalf - radius, 0.1f);
        }

        // A side with no opening keeps the body in on it; an open one lets it go.
        if (!Open(layout, c, 0, level)) x = Mathf.Min(x, limit);
        if (!Open(layout, c, 2, level)) x = Mathf.Max(x, -limit);
        if (!Open(layout, c, 1, level)) z = Mathf.Min(z, limit);
        if (!Open(layout, c, 3, level)) z = Mathf.Max(z, -limit);

        // Out past the edge, the body has to be inside the gap.
        if (Mathf.Abs(x) > limit) z = Mathf.Clamp(z, -gap, gap);
        else if (Mathf.Abs(z) > limit) x = Mathf.Clamp(x, -gap, gap);

        return new Vector3(centre.x + x, p.y, centre.z + z);
    }

    // One step along the shortest route, for the monsters that chase.
    public static bool NextStep(MazeLayout layout, Vector2Int from, Vector2Int to, int limit,
        out Vector2Int next, int level = 0)
    {
        next = from;
        // Already there: next stays at from and the result is true.
        if (from == to) return true;
        if (!InMaze(layout, from) || !InMaze(layout, to)) return false;
        int size = layout.Size;
        if (previous == null || previous.Length != size * size) previous = new int[size * size];
        System.Array.Fill(previous, -1);

        var queue = new Queue<Vector2Int>();
        queue.Enqueue(from);
        // From is marked as its own predecessor so it counts as visited and ends the walk back.
        previous[from.x + from.y * size] = from.x + from.y * size;

        int steps = 0;
        // Limit counts cells taken off the queue, not route length; running out returns false.
        while (queue.Count > 0 && steps++ < limit)
        {
            var c = queue.Dequeue();
            if (c == to)
            {
                // Walk back to the cell the search left `from` for.
                int step = to.x + to.y * size;
                while (previous[step] != from.x + from.y * size) step = previous[step];
                next = new Vector2Int(step % size, step / size);
                return true;
            }
            for (int side = 0; side < 4; side++)
            {
                var n = c + Steps[side];
                // Open is checked first, so n is on the grid before its index is read.
                if (!Open(layout, c, side, level) || previous[n.x + n.y * size] >= 0) continue;
                previous[n.x + n.y * size] = c.x + c.y * size;
                queue.Enqueue(n);
            }
        }
        return false;
    }
}
