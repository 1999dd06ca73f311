using System;
using UnityEngine;

/// <summary>
/// Часы мира: день, потом ночь, и номер дня лабиринта.
/// </summary>
public class DayNightCycle : MonoBehaviour
{
    public static DayNightCycle Instance { get; private set; }
    public static double ServerTime => throw new NotImplementedException();
    public static double Now => throw new NotImplementedException();
    public static void UseClock(Func<double> clock) => throw new NotImplementedException();

    public float DaySeconds = 600;
    public float NightSeconds = 300;
    public float CycleTime => throw new NotImplementedException();
    public float Hour => throw new NotImplementedException();
    public bool IsDay => throw new NotImplementedException();
    public float SecondsLeft => throw new NotImplementedException();
    public int MazeDay => throw new NotImplementedException();
    public Vector3 LightDirection => throw new NotImplementedException();
}
