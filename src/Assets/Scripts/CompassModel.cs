using UnityEngine;

/// <summary>
/// Модель компаса: корпус и стрелка, из тех же мешей, что и машины лабиринта.
/// Простой компас — латунь и красная стрелка на север; компас дежавю — тёмный,
/// со светящейся стрелкой, которая ищет ближайший осколок. Стрелка качается на оси,
/// как настоящая, и дрожит от шага.
/// </summary>
public class CompassModel
{
    const float Radius = 0.03f, Depth = 0.012f;

    public GameObject Root { get; private set; }

    Transform needle;
    Color glow;
    float angle, swing, clock;

    public static CompassModel Plain(Transform parent) => Build(parent, "Compass",
        MazeMeshes.Plain("CompassBrass", new Color(0.55f, 0.42f, 0.2f), 0.6f, 0.8f),
        MazeMeshes.Plain("CompassFace", new Color(0.85f, 0.8f, 0.68f)),
        MazeMeshes.Plain("CompassNorth", new Color(0.7f, 0.08f, 0.06f)), default);

    public static CompassModel DejaVu(Transform parent) => Build(parent, "DejaVuCompass",
        MazeMeshes.Plain("DejaVuCase", new Color(0.12f, 0.1f, 0.16f), 0.7f, 0.6f),
        MazeMeshes.Plain("DejaVuFace", new Color(0.06f, 0.05f, 0.1f)),
        MazeMeshes.Plain("DejaVuNeedle", new Color(0.6f, 0.3f, 1f), 0.2f, 0f, new Color(1.2f, 0.5f, 2.4f)),
        new Color(0.6f, 0.3f, 1f));

    static CompassModel Build(Transform parent, string name, Material rim, Material face, Material point, Color glow)
    {
        var model = new CompassModel { Root = new GameObject(name), glow = glow };
        Transform root = model.Root.transform;
        root.SetParent(parent, false);
        MazeMeshes.Spawn("Case", MazeMeshes.Arc(0f, 360f, Radius, 0.006f, Depth), rim, root, root.position, root.rotation);
        MazeMeshes.Spawn("Face", MazeMeshes.Arc(0f, 360f, Radius * 0.5f, Radius, Depth * 0.5f), face, root, root.position, root.rotation);

        // Стрелка смотрит вдоль +z своей оси: остриё вперёд, хвост из стали назад.
        model.needle = new GameObject("Needle").transform;
        model.needle.SetParent(root, false);
        model.needle.localPosition = Vector3.up * Depth * 0.7f;
        MazeMeshes.Spawn("Point", MazeMeshes.Box(new Vector3(-0.002f, 0f, 0f), new Vector3(0.002f, 0.0015f, Radius * 0.85f)), point, model.needle, model.needle.position, model.needle.rotation);
        MazeMeshes.Spawn("Tail", MazeMeshes.Box(new Vector3(-0.002f, 0f, -Radius * 0.7f), new Vector3(0.002f, 0.0015f, 0f)), MazeMeshes.Steel, model.needle, model.needle.position, model.needle.rotation);
        return model;
    }

    /// <summary>Стрелка на север (+z мира).</summary>
    public void North(float stride, float delta) => Turn(Vector3.forward, stride, delta);

    /// <summary>Стрелка на ближайший осколок дежавю; пока их нет, она медленно кружит.</summary>
    public void Seek(Vector3 from, float stride, float delta)
    {
        DejaVuField field = DejaVuField.Instance;
        if (field != null && field.Nearest(from, out Vector3 at)) Turn(at - from, stride, delta);
        else Turn(Quaternion.Euler(0f, clock * 40f, 0f) * Vector3.forward, stride, delta);
    }

    /// <summary>Светящийся контур вокруг корпуса: кольцо шириной width, отступив offset от края.</summary>
    public void AddHalo(float width, float offset, float brightness)
    {
        Color tint = glow.maxColorComponent > 0f ? glow : Color.white;
        Material halo = MazeMeshes.Plain("CompassHalo" + brightness, tint, 0f, 0f, tint * brightness);
        MazeMeshes.Spawn("Halo", MazeMeshes.Arc(0f, 360f, Radius + offset, width, Depth * 0.5f), halo, Root.transform, Root.transform.position, Root.transform.rotation);
    }

    // Стрелка на пружине: проскакивает цель и успокаивается; шаг трясёт её.
    void Turn(Vector3 toward, float stride, float delta)
    {
        clock += delta;
        Vector3 local = Root.transform.InverseTransformDirection(toward);
        float target = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg
            + (Mathf.PerlinNoise(clock * 4f, 0.5f) - 0.5f) * 50f * stride;
        swing += Mathf.DeltaAngle(angle, target) * 60f * delta;
        swing *= Mathf.Exp(-6f * delta);
        angle += swing * delta;
        needle.localRotation = Quaternion.Euler(0f, angle, 0f);
    }
}
