using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Where a sound from inside the maze seems to come from to the listener, and how muffled and
/// quiet it arrives: MazeOccluded and MazeVoice apply what Hear returns.
/// 
/// A breadth-first walk of the corridors, stairs and towers runs out from the listener's cell,
/// or from the four gates when the listener is outside (further off while the gates are
/// closed). A sound then seems to come from the first cell on its way, the more muffled and
/// quieter the more turns and detour it takes; cells the walk doesn't reach are heard faintly
/// through the walls. Doors the machines block stop the walk on the ground floor
/// (see MazeMachines.Blocks).
/// </summary>
public static class MazeAcoustics
{
    /// <summary>
    /// The scene's AudioListener, found on first use.
    /// </summary>
    public static Transform Listener
    {
        get
        {
            // Unity's == treats a destroyed listener as null, so it is looked up again.
            if (listener == null)
            {
                AudioListener found = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
                listener = found != null ? found.transform : null;
            }

            return listener;
        }
    }

    /// <summary>
    /// One-step offsets: +x, +y, -x, -y.
    /// </summary>
    private static readonly (int dx, int dy)[] Sides =
    {
        (1, 0), (0, 1), (-1, 0), (0, -1)
    };

    private static Transform listener;
    private static MazeLayout layout;
    private static int size;
    private static int[] steps;
    private static int[] turns;
    private static int[] via;
    private static int[] from;
    /// <summary>
    /// -1 before any walk or after a layout change, -2 when walked from the gates, otherwise the
    /// listener's node.
    /// </summary>
    private static int origin = -1;
    /// <summary>
    /// Far in the past, so the first Hear always walks.
    /// </summary>
    private static float walkedAt = -99f;
    private const int Reach = 30;
    private const float Cell = MazeLayout.CellSize;

    /// <summary>
    /// Where a sound at source seems to come from for the listener, with the low-pass cutoff
    /// and the gain to apply.
    /// </summary>
    public static void Hear(Vector3 source, out Vector3 seemsAt, out float cutoff, out float gain)
    {
        // Defaults, unfiltered and at full gain, stand when there is no listener or maze, or the
        // source is outside it.
        seemsAt = source;
        cutoff = 22000f;
        gain = 1f;

        Transform ear = Listener;
        MazeMachines machines = MazeMachines.Current;
        if (ear == null || machines == null || machines.Layout == null)
        {
            return;
        }

        // Re-walks only when the listener's node changes or a second has passed.
        Walk(machines.Layout, ear.position);
        float direct = Vector3.Distance(ear.position, source);

        int node = Node(source);
        if (node < 0 || origin == -1)
        {
            return;
        }

        int along = steps[node];
        // Never shorter than the straight line. Three steps of 12 give 30; with direct = 20 the
        // delay is 10.
        float route = Mathf.Max(direct, (along - 0.5f) * Cell);
        float delay = route - direct;
        if (along < 0)
        {
            // Not reached by the walk: heard faintly through the walls.
            cutoff = 650f;
            // 100 away gives 0.2; at 180 or more, silence.
            gain = Mathf.Clamp01(0.45f - direct / 400f);
            return;
        }

        // Same or neighbouring cell and close by: the sound is left as it is.
        if (along <= 1 && direct < Cell * 1.5f)
        {
            return;
        }

        int turned = turns[node];
        // Two turns and a delay of 30 give about 5.5 kHz and gain 0.82² / 1.5 ≈ 0.45.
        cutoff = Mathf.Lerp(22000f, 700f, Mathf.Clamp01(turned * 0.22f + delay / 90f));
        gain = Mathf.Pow(0.82f, turned) / (1f + delay / 60f);

        int bend = via[node];
        // Origin -2 stays negative under %, so from outside every reached cell bends towards its
        // via.
        if (bend >= 0 && bend != origin % (size * size))
        {
            (float bendX, float bendZ) = machines.Layout.CellCenter(bend % size, bend / size);
            Vector3 around = new Vector3(bendX, ear.position.y, bendZ) - ear.position;
            if (around.sqrMagnitude > 0.01f)
            {
                // Along the direction of the first cell on the way, at the route's length, with
                // 30% of the height difference.
                seemsAt = ear.position + around.normalized * route +
                          Vector3.up * (source.y - ear.position.y) * 0.3f;
            }
        }
    }

    private static int Node(Vector3 p)
    {
        Vector2Int cell = MazeSpace.CellAt(layout, p);
        if (!MazeSpace.InMaze(layout, cell))
        {
            return -1;
        }

        int level = MazeSpace.LevelOf(layout, p);
        // Size 20, cell (3, 4) on level 1: 3 + 80 + 400 = 483.
        return cell.x + cell.y * size + level * size * size;
    }

    private static void Walk(MazeLayout maze, Vector3 ear)
    {
        // Arrays are only reallocated for a different layout object.
        if (!ReferenceEquals(layout, maze))
        {
            layout = maze;
            size = maze.Size;
            int nodes = size * size * MazeLayout.Levels;
            steps = new int[nodes];
            turns = new int[nodes];
            via = new int[nodes];
            from = new int[nodes];
            origin = -1;
        }

        Vector2Int stands = MazeSpace.CellAt(layout, ear);
        List<(int cell, int start)> sources = new List<(int, int)>();
        int marked;
        if (MazeSpace.InMaze(layout, stands))
        {
            marked = stands.x + stands.y * size +
                     MazeSpace.LevelOf(layout, ear) * size * size;
            sources.Add((marked, 0));
        }
        else
        {
            marked = -2;
            bool shut = MazeGates.Instance != null && MazeGates.Instance.Closed;
            for (int side = 0; side < 4; side++)
            {
                (int gx, int gz) = layout.GateCell((MazeLayout.Side)side);
                (float mx, float mz) = layout.CellCenter(gx, gz);
                // A gate starts at the straight distance in cells from the listener, plus 8 while
                // the gates are closed.
                int walk = Mathf.RoundToInt(
                    Vector2.Distance(new Vector2(mx, mz), new Vector2(ear.x, ear.z)) / Cell);
                sources.Add((gx + gz * size, walk + (shut ? 8 : 0)));
            }
        }

        if (marked == origin && Time.time - walkedAt < 1f)
        {
            return;
        }

        origin = marked;
        walkedAt = Time.time;
        Array.Fill(steps, -1);
        // Gates join in order of their start count.
        sources.Sort((a, b) => a.start.CompareTo(b.start));
        Queue<int> queue = new Queue<int>();
        // Every gate is marked before any is walked, so no walk claims another gate's cell.
        foreach ((int cell, int start) in sources)
        {
            steps[cell] = start;
            turns[cell] = 0;
            // From outside, each gate is its own bend. Inside, -1 lets the first step set it.
            via[cell] = marked == -2 ? cell : -1;
            from[cell] = -1;
        }

        MazeMachines machines = MazeMachines.Current;
        int cells = size * size;
        int joined = 0;
        while (queue.Count > 0 || joined < sources.Count)
        {
            // A further gate sets out once the walk from the nearer ones has come as many steps.
            int node = joined < sources.Count && (queue.Count == 0 || steps[queue.Peek()] >= sources[joined].start)
                ? sources[joined++].cell
                : queue.Dequeue();
            // Beyond this many steps the sound is taken as not carrying.
            if (steps[node] >= Reach)
            {
                // Nothing is expanded from Reach, so no node gets more than Reach steps.
                continue;
            }

            int level = node / cells;
            int flat = node % cells;
            int c = flat % size;
            int r = flat / size;
            Vector2Int cell = new Vector2Int(c, r);

            void Go(int next, int dir)
            {
                if (steps[next] >= 0)
                {
                    return;
                }

                steps[next] = steps[node] + 1;
                // A change of direction counts as a turn, and dir 4 (stairs, towers) differs from
                // every corridor. The first step from a start never counts.
                turns[next] = turns[node] + (from[node] >= 0 && from[node] != dir ? 1 : 0);
                from[next] = dir;
                // The first cell left after a start, flattened to its ground index.
                via[next] = via[node] >= 0 ? via[node] : next % cells;
                queue.Enqueue(next);
            }

            // Corridors, doors where they are open.
            for (int dir = 0; dir < 4; dir++)
            {
                (int dx, int dz) = Sides[dir];
                int nc = c + dx;
                int nr = r + dz;
                if (!layout.InMaze(nc, nr))
                {
                    continue;
                }

                // Machines block only on the ground floor; upper floors use passages.
                bool open = level == 0
                    ? layout.IsOpen(c, r, dir) && (machines == null || !machines.Blocks(cell, dir, 0))
                    : layout.Passage(level, c, r, dir);
                if (!open)
                {
                    continue;
                }

                Go(nc + nr * size + level * cells, dir);
            }

            // Stairs and towers.
            if (layout.StairAt(c, r, out MazeLayout.Stair stair))
            {
                int low = stair.x;
                int high = stair.exit;
                int dx = Sides[high].dx;
                int dz = Sides[high].dy;
                // The top landing is one step past the stair's exit, one level up.
                int top = low + dx + (stair.y + dz) * size + (stair.level + 1) * cells;
                if (stair.level == level)
                {
                    Go(top, 4);
                }

                if (stair.level + 1 == level)
                {
                    // From the stair's cell one level up, back down to its foot.
                    Go(flat + stair.level * cells, 4);
                }
            }

            if (layout.TowerAt(c, r, out MazeLayout.Tower tower))
            {
                // Down the tower from an upper floor's way in, and up to each floor's way out.
                Go(flat, 4);
                for (int floor = 1; floor < MazeLayout.Levels; floor++)
                {
                    if (tower.exits[floor] < 0)
                    {
                        continue;
                    }

                    (int dx, int dz) = Sides[tower.exits[floor]];
                    Go(c + dx + (r + dz) * size + floor * cells, 4);
                }

                // Tower cells skip the landing check below.
                continue;
            }

            if (level > 0)
            {
                for (int side = 0; side < 4; side++)
                {
                    (int dx, int dz) = Sides[side];
                    int lc = c + dx;
                    int lr = r + dz;
                    // An upper cell is a landing when an adjacent stair one level down exits onto
                    // it; it leads down to that stair's foot.
                    if (!layout.Inside(lc, lr) ||
                        !layout.StairAt(lc, lr, out MazeLayout.Stair landing) ||
                        landing.level + 1 != level ||
                        lc + Sides[landing.exit].dx != c ||
                        lr + Sides[landing.exit].dy != r)
                    {
                        continue;
                    }

                    Go(lc + lr * size + landing.level * cells, 4);
                }
            }
        }
    }
}
