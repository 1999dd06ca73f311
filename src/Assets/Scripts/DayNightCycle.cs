using System;
using UnityEngine;

/// <summary>
/// Часы мира: день, потом ночь, и номер дня лабиринта.
/// Время идёт по часам, которые ставит HubNetwork, а без них по своему игровому времени.
/// Днём цикл ведёт солнце с востока на запад, ночью гасит его и открывает звёзды.
/// </summary>
public class DayNightCycle : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance, so all of them read the same world time once it is set.
    /// </summary>
    static Func<double> clock;

    public static DayNightCycle Instance { get; private set; }

    /// <summary>Время мира в секундах: поставленные часы или местное время игры.</summary>
    public static double ServerTime => clock != null ? clock() : Time.time;

    /// <summary>Ставит часы мира; null возвращает местные.</summary>
    public static void UseClock(Func<double> clock) => DayNightCycle.clock = clock;

    public float DaySeconds = 600;
    public float NightSeconds = 300;

    NightSky sky;

    /// <summary>
    /// CycleTime subtracts whole cycles with Floor rather than %, so it stays in 0..Length even for
    /// negative time. With 600 + 300, time 1000 gives cycle time 100 and maze day 1.
    /// </summary>
    double Length => DaySeconds + NightSeconds;

    /// <summary>Секунды от начала суток: сначала день, потом ночь.</summary>
    public float CycleTime => (float)(ServerTime - Math.Floor(ServerTime / Length) * Length);

    /// <summary>Час на циферблате: днём от 6 до 18, ночью от 18 до 6.</summary>
    public float Hour
    {
        get
        {
            float t = CycleTime;
            // Night wraps past midnight. Halfway through the night gives 18 + 6 = 24, which % 24
            // turns into 0.
            return t < DaySeconds ? 6f + 12f * t / DaySeconds : (18f + 12f * (t - DaySeconds) / NightSeconds) % 24f;
        }
    }

    public bool IsDay => CycleTime < DaySeconds;

    /// <summary>Сколько осталось от дня (до закрытия ворот) или от ночи.</summary>
    public float SecondsLeft
    {
        get
        {
            float t = CycleTime;
            return t < DaySeconds ? DaySeconds - t : (float)Length - t;
        }
    }

    /// <summary>Сколько целых суток прошло: номер дня лабиринта, его зерно.</summary>
    public int MazeDay => (int)Math.Floor(ServerTime / Length);

    /// <summary>На солнце, единичный днём; ночью солнца нет, и вектор нулевой.</summary>
    public Vector3 LightDirection
    {
        get
        {
            float t = CycleTime;
            return t < DaySeconds ? Sun(t) : Vector3.zero;
        }
    }

    // Дуга солнца за сутки: восход на востоке (+x), полдень на юге в 60° над горизонтом,
    // закат на западе; ночью дуга продолжается под землёй.
    Vector3 Sun(float t)
    {
        // 0 to π over the day and π to 2π over the night, so the sun stays below the horizon all
        // night.
        float a = Mathf.PI * (t < DaySeconds ? t / DaySeconds : 1f + (t - DaySeconds) / NightSeconds);
        // 0.87 and 0.5 are the sine and cosine of 60°, which sets the noon height. The vector is
        // only near unit length.
        return new Vector3(Mathf.Cos(a), Mathf.Sin(a) * 0.87f, -Mathf.Sin(a) * 0.5f);
    }

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Start()
    {
        sky = FindAnyObjectByType<NightSky>();
    }

    // Солнце светит вдоль дуги и только днём; звёзды проступают, когда оно ниже горизонта.
    void Update()
    {
        float t = CycleTime;
        Vector3 sun = Sun(t);
        Light light = RenderSettings.sun;
        if (light != null)
        {
            light.transform.rotation = Quaternion.LookRotation(-sun);
            light.enabled = t < DaySeconds;
        }
        // Stars are hidden once the sun is 0.1 above the horizon, at half strength at the horizon
        // and full at 0.1 below it.
        if (sky != null) sky.Visibility = Mathf.Clamp01(0.5f - sun.y * 5f);
    }
}
