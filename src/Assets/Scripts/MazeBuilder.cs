using System;
using UnityEngine;

/// <summary>
/// Поднимает лабиринт дня: раскладка по сиду, стены, полы и всё, что на них стоит.
/// </summary>
public class MazeBuilder : MonoBehaviour
{
    public static int? Pinned { get; set; }
    public static bool Waiting { get; set; }
    public int Seed { get; private set; } = int.MinValue;
    public int Target { get; private set; } = int.MinValue;
    public MazeLayout Layout { get; private set; }
    public event Action<int> Started;
}
