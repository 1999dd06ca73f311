using System.Collections.Generic;
using UnityEngine;

public partial class MazeFauna
{
    // Packs on the floor. Each takes an open cell, then a kind drawn by its rarity from those that
    // live this far out and still have room under their cap, and gathers around the cell's middle.
    void PlaceMonsters(MazeLayout layout, List<Vector2Int> open, int count)
    {
        var alive = new int[PackCaps.Length];
        var kinds = new List<Monster.Kind>();
        for (int i = 0; i < count; i++)
        {
            Vector2Int cell = Pick(open);
            float total = 0f;
            kinds.Clear();
            for (var kind = Monster.Kind.Crawler; kind <= Monster.Kind.Cyclops; kind++)
                if (alive[(int)kind] < PackCaps[(int)kind] && layout.Ring(cell.x, cell.y) >= RingOf(kind, layout))
                {
                    kinds.Add(kind);
                    total += Monster.For(kind).rarity;
                }
            if (kinds.Count == 0) continue;

            float roll = Range(0f, total);
            Monster.Kind chosen = kinds[kinds.Count - 1];
            foreach (var kind in kinds)
                if ((roll -= Monster.For(kind).rarity) < 0f) { chosen = kind; break; }
            int n = Mathf.Min(PackSize(chosen, random.Next), PackCaps[(int)chosen] - alive[(int)chosen]);
            alive[(int)chosen] += n;

            var pack = new Monster.Pack();
            Vector3 center = MazeSpace.Center(layout, cell);
            for (int k = 0; k < n; k++)
            {
                // Nothing is set down over a pit.
                Vector3 at = center + new Vector3(Range(-2.5f, 2.5f), 0f, Range(-2.5f, 2.5f));
                Spawn(chosen, MazeGround.Current.InPit(at.x, at.z, 0.5f) ? center : at, false, pack);
            }
        }
    }
}
