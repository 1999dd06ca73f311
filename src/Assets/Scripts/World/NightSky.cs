using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A procedural night sky: a seeded field of twinkling stars on a distant shell plus
/// occasional meteors and rarer, brighter fireballs.
///
/// Both meshes are owned by the component and submitted with RenderMesh from the
/// render pipeline's beginCameraRendering callback, only for game and scene-view
/// cameras, centred on the camera so the sky never gets closer.
///
/// Visibility is published as the global _NightSkyVisibility shader property, both
/// every frame and before each camera renders.
/// </summary>
[ExecuteAlways]
public class NightSky : MonoBehaviour
{
    [Range(0f, 1f)] [SerializeField] private float visibility = 0.55f;

    public float Visibility
    {
        get { return visibility; }
        // Script writes are clamped here. The Range attribute only limits the inspector.
        set { visibility = Mathf.Clamp01(value); }
    }
    [SerializeField] private Material starMaterial;
    [SerializeField] private Material streakMaterial;
    [SerializeField] private int starCount = 520;
    [SerializeField] private int seed = 7;
    [SerializeField] private float radius = 320f;
    [SerializeField] private Vector2 meteorInterval = new Vector2(12f, 40f);
    [Range(0f, 1f)] [SerializeField] private float fireballChance = 0.2f;

    /// <summary>
    /// One meteor: a point that travels along a great circle around the given axis,
    /// starting from its radiant, with its own ribbon mesh.
    /// </summary>
    private class Meteor
    {
        public Vector3 start, axis;
        public float speed, duration, age, tail, width, brightness;
        public Color color;
        public Mesh mesh;
    }

    private readonly List<Meteor> meteors = new List<Meteor>();
    private readonly Vector3[] corners = new Vector3[4];
    private Mesh stars;
    private float nextMeteor;
    private Transform sun;
    private static readonly int VisibilityId = Shader.PropertyToID("_NightSkyVisibility");

    private void OnEnable()
    {
        stars = BuildStars();
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        // Spread the first sightings out so the world isn't born with a shower.
        nextMeteor = Time.time + Random.Range(meteorInterval.x * 0.3f, meteorInterval.y * 0.5f);
        Light l = RenderSettings.sun;
        sun = l != null ? l.transform : null;
    }

    private void OnDisable()
    {
        // Unsubscribe first so no camera callback draws a destroyed mesh.
        RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
        DestroyMesh(stars);
        foreach (Meteor m in meteors) DestroyMesh(m.mesh);
        meteors.Clear();
    }

    private static void DestroyMesh(Mesh mesh)
    {
        if (mesh == null) return;
        // Edit mode cannot use deferred Destroy, so DestroyImmediate is used there.
        if (Application.isPlaying) Object.Destroy(mesh);
        else Object.DestroyImmediate(mesh);
    }

    private void Update()
    {
        Shader.SetGlobalFloat(VisibilityId, visibility);

        // Meteors only spawn and age in play mode.
        if (!Application.isPlaying) return;

        if (Time.time >= nextMeteor)
        {
            SpawnMeteor();
            nextMeteor = Time.time + Random.Range(meteorInterval.x, meteorInterval.y);
        }
        // Iterating backwards lets RemoveAt run without skipping the next meteor.
        for (int i = meteors.Count - 1; i >= 0; i--)
        {
            meteors[i].age += Time.deltaTime;
            if (meteors[i].age >= meteors[i].duration)
            {
                DestroyMesh(meteors[i].mesh);
                meteors.RemoveAt(i);
            }
        }
    }

    private void OnBeginCamera(ScriptableRenderContext context, Camera cam)
    {
        // Only game and scene-view cameras draw the sky.
        if (cam.cameraType != CameraType.Game && cam.cameraType != CameraType.SceneView) return;
        Shader.SetGlobalFloat(VisibilityId, visibility);
        Matrix4x4 m = Matrix4x4.Translate(cam.transform.position);
        if (starMaterial != null && stars != null)
        {
            RenderParams rp = new RenderParams(starMaterial)
            {
                camera = cam,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false
            };
            Graphics.RenderMesh(in rp, stars, 0, m);
        }
        if (streakMaterial == null) return;
        foreach (Meteor meteor in meteors)
        {
            UpdateMeteorMesh(meteor, cam);
            RenderParams rp = new RenderParams(streakMaterial)
            {
                camera = cam,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false
            };
            Graphics.RenderMesh(in rp, meteor.mesh, 0, m);
        }
    }

    /// <summary>
    /// Stars as quads on the sky shell. Tint goes in the vertex colour with brightness
    /// in alpha; twinkle phase, twinkle speed and a planet flag go in UV1.
    /// </summary>
    private Mesh BuildStars()
    {
        System.Random rng = new System.Random(seed);
        List<Vector3> verts = new List<Vector3>();
        List<Color> colors = new List<Color>();
        List<Vector2> uvs = new List<Vector2>();
        List<Vector3> data = new List<Vector3>();
        List<int> tris = new List<int>();

        float R() { return (float)rng.NextDouble(); }

        void AddStar(Vector3 dir, float brightness, float size, Color tint, bool planet)
        {
            Vector3 center = dir * radius;
            // Right/up vectors perpendicular to the view direction.
            Vector3 u = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.99f ? Vector3.up : Vector3.right).normalized * size;
            Vector3 v = Vector3.Cross(u, dir).normalized * size;

            int b = verts.Count;
            // The phase spans one turn of about 2π, and the twinkle speed ranges from 1.5 to 5.5.
            Vector3 data3 = new Vector3(R() * 6.28f, 1.5f + R() * 4f, planet ? 1f : 0f);
            float[][] corners = { new float[] { -1, -1 }, new float[] { 1, -1 }, new float[] { 1, 1 }, new float[] { -1, 1 } };
            foreach (float[] c in corners)
            {
                verts.Add(center + u * c[0] + v * c[1]);
                uvs.Add(new Vector2(c[0], c[1]));
                colors.Add(new Color(tint.r, tint.g, tint.b, brightness));
                data.Add(data3);
            }
            tris.AddRange(new int[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }

        for (int i = 0; i < starCount; i++)
        {
            // Directions above the horizon; brightness skewed hard towards dim stars.
            float y = 0.04f + 0.96f * R(), a = R() * Mathf.PI * 2f, rad = Mathf.Sqrt(1f - y * y);
            Vector3 dir = new Vector3(Mathf.Cos(a) * rad, y, Mathf.Sin(a) * rad);
            // Raising to the seventh power keeps most stars dim. R = 0.5 gives bright ≈ 0.008 and
            // brightness ≈ 0.28, while only R near 1 approaches 3.75.
            float bright = Mathf.Pow(R(), 7f), brightness = 0.25f + 3.5f * bright;
            float hue = R();
            Color tint = Color.Lerp(new Color(0.75f, 0.85f, 1f), new Color(1f, 0.88f, 0.72f), hue * hue);
            AddStar(dir, brightness, Mathf.Lerp(1.1f, 2.2f, bright), tint, false);
        }

        // One bright planet, placed relative to the sun's horizontal direction.
        Vector3 toSun = RenderSettings.sun != null ? -RenderSettings.sun.transform.forward : new Vector3(-0.5f, 0.4f, -0.7f);
        // With the sun straight overhead this flattens to zero, and the planet ends up at the
        // zenith.
        Vector3 flat = new Vector3(toSun.x, 0f, toSun.z).normalized;
        // The planet sits 38 degrees around the vertical from the sun's bearing, raised 0.3
        // radians.
        Vector3 anti = (Quaternion.AngleAxis(-38f, Vector3.up) * flat * Mathf.Cos(0.3f)
            + Vector3.up * Mathf.Sin(0.3f)).normalized;
        AddStar(anti, 6f, 2.6f, new Color(1f, 0.97f, 0.9f), true);

        // DontSave keeps generated meshes out of the scene, which is why OnDisable has to destroy
        // them.
        Mesh mesh = new Mesh { name = "NightSkyStars", hideFlags = HideFlags.DontSave };
        mesh.SetVertices(verts);
        mesh.SetColors(colors);
        mesh.SetUVs(0, uvs);
        mesh.SetUVs(1, data);
        mesh.SetTriangles(tris, 0);
        // The bounds are fixed at 2.2 times the radius, wider than the shell's diameter, so
        // culling never drops the camera-centred sky.
        mesh.bounds = new Bounds(Vector3.zero, Vector3.one * (radius * 2.2f));
        return mesh;
    }

    /// <summary>
    /// Starts a meteor, or with fireballChance a slower, longer, brighter fireball.
    /// </summary>
    private void SpawnMeteor()
    {
        Vector3 antiSun = sun != null ? -sun.forward : Vector3.up;

        // Try a few random radiants, preferring one away from the sun side.
        Vector3 radiant = Vector3.up;
        // If none of the 12 tries lands away from the sun, the last one is kept.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            float y = Random.Range(0.35f, 0.85f), a = Random.Range(0f, Mathf.PI * 2f), rad = Mathf.Sqrt(1f - y * y);
            radiant = new Vector3(Mathf.Cos(a) * rad, y, Mathf.Sin(a) * rad);
            if (Vector3.Dot(radiant, antiSun) < -0.1f) break;
        }
        // A downward-leaning direction, made perpendicular to the radiant, defines the arc.
        Vector3 end = (Vector3.Cross(radiant, Vector3.up).normalized * Random.Range(-1f, 1f)
            + Vector3.down * Random.Range(0.4f, 1f)).normalized;
        // Making end perpendicular to the radiant keeps the rotation axis a unit vector, so start
        // is swept along a true great circle.
        end = Vector3.ProjectOnPlane(end, radiant).normalized;

        bool fireball = Random.value < fireballChance;
        meteors.Add(new Meteor
        {
            start = radiant,
            axis = Vector3.Cross(radiant, end).normalized,
            speed = fireball ? Random.Range(10f, 16f) : Random.Range(22f, 38f),
            duration = fireball ? Random.Range(1.8f, 2.6f) : Random.Range(0.5f, 1.1f),
            tail = fireball ? Random.Range(16f, 24f) : Random.Range(7f, 13f),
            width = fireball ? 1.6f : 0.75f,
            brightness = fireball ? 9f : Random.Range(2.5f, 5f),
            color = fireball ? new Color(0.75f, 1f, 0.8f) : new Color(0.9f, 0.95f, 1f),
            mesh = new Mesh { name = "Meteor", hideFlags = HideFlags.DontSave }
        });
    }

    /// <summary>
    /// Rebuilds a meteor as a ribbon from its head back along the arc by up to its
    /// tail length, fading in over the first sixth of its life and out from 60%.
    /// </summary>
    private void UpdateMeteorMesh(Meteor m, Camera cam)
    {
        // AngleAxis takes degrees, so speed is degrees of arc per second. With speed 30 at age 0.8
        // the head is 24 degrees along the great circle.
        float angle = m.age * m.speed;
        Vector3 head = Quaternion.AngleAxis(angle, m.axis) * m.start;
        // Half a degree is added so the back of the ribbon never coincides with the head, even at
        // age zero when the tail has not yet grown. Until the meteor has travelled a full tail
        // length, the tail only reaches back to the radiant.
        float backOff = Mathf.Min(m.tail, angle) + 0.5f;
        Vector3 back = Quaternion.AngleAxis(angle - backOff, m.axis) * m.start;

        float t = m.age / m.duration;
        // The fade rises to full at t = 1/6 and falls from t = 0.6 to zero at t = 1, so a removed
        // meteor is already invisible.
        float fade = Mathf.SmoothStep(0f, 1f, t * 6f) * (1f - Mathf.SmoothStep(0.6f, 1f, t));

        Vector3 headW = head * radius, backW = back * radius;
        // The width vector is perpendicular both to the ribbon and to the head direction. Because
        // the mesh is drawn centred on the camera, the ribbon faces the viewer.
        Vector3 side = Vector3.Cross(backW - headW, head).normalized * m.width;
        corners[0] = headW - side;
        corners[1] = headW + side;
        corners[2] = backW + side;
        corners[3] = backW - side;
        m.mesh.Clear();
        m.mesh.SetVertices(corners);
        Color c = new Color(m.color.r, m.color.g, m.color.b, m.brightness * fade);
        m.mesh.SetColors(new[] { c, c, c, c });
        m.mesh.SetUVs(0, new[] { new Vector2(0, -1), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, -1) });
        // UV1 is all zeros, so the streak has the same layout as a star with the planet flag off.
        m.mesh.SetUVs(1, new[] { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero });
        m.mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
        m.mesh.bounds = new Bounds(Vector3.zero, Vector3.one * (radius * 2.2f));
    }
}
