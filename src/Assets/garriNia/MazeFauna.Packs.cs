using System.Collections.Generic;
using UnityEngine;

public partial class MazeFauna
{
    void PlaceMonsters(MazeLayout layout, List<Vector2Int> open, int count) => throw new System.NotImplementedException();
}
