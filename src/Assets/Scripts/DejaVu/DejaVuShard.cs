using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// A floating fragment: concentric line shapes turning on themselves, a second
// copy of most of them drawn a little behind so their motion runs late, and a
// bright core with a soft halo. It can also carry a point light, a looping hum
// and a cloud of motes.
//
// This component only looks after itself: it makes, animates and then removes
// its own pieces.
public class DejaVuShard : MonoBehaviour
{
    private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
    private static readonly int HueId = Shader.PropertyToID("_Hue");
    private static readonly int WidthId = Shader.PropertyToID("_Width");
    private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
    private static readonly int BillboardId = Shader.PropertyToID("_Billboard");
    private static readonly int SparksId = Shader.PropertyToID("_Sparks");

    const float EchoDelay = 0.35f; // the ghost holds the cell's old angle
    const float CollectSeconds = 0.45f;

    static Mesh cellMesh, cornerMesh, frameMesh, squareMesh, glowMesh;

    class Piece
    {
        public Transform main, echo;
        public Renderer mainRenderer, echoRenderer;
        public Vector3 axis;
        public Quaternion tilt;
        public float speed, angle;
        public readonly Queue<(float time, Quaternion rotation)> history = new Queue<(float, Quaternion)>();
    }

    readonly List<Piece> pieces = new List<Piece>();
    readonly Dictionary<Renderer, MaterialPropertyBlock> blocks = new Dictionary<Renderer, MaterialPropertyBlock>();
    Transform body;
    Renderer core, halo;
    Light glow;
    AudioSource hum;
    ParticleSystem motes;

    float size, hue, born, nextGlitch, glitchUntil, lightIntensity;
    float alpha = 1f;
    float collecting = -1f;          // seconds into the collection animation; -1 = not collected
    Transform collector;
    Vector3 collectFrom;

    /// <summary>
    /// Clamped to 0–1. It scales every glow, the light and the hum.
    /// </summary>
    public float Alpha { get => alpha; set => alpha = Mathf.Clamp01(value); }
    public bool Collecting => collecting >= 0f;

    // What a shard looks like. Everything except size is optional.
    public struct Look
    {
        public float size;
        public bool light;
        public AudioClip hum;    // null for no ambience
        public float motes;      // rate over time; 0 for none
    }

    /// <summary>
    /// hueOffset also offsets the shard's breathing and heartbeat.
    /// </summary>
    public static DejaVuShard Create(Transform parent, Vector3 position, Look look, Material material, Material moteMaterial, float hueOffset)
    {
        var go = new GameObject("DejaVu");
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        var shard = go.AddComponent<DejaVuShard>();
        shard.Build(look, material, moteMaterial, hueOffset);
        return shard;
    }

    // Its pieces spin faster and shrink, and it moves towards the one
    // collecting it; the motes stop emitting.
    public void Collect(Transform toward)
    {
        // A second call is ignored and keeps the first collector.
        if (collecting >= 0f) return;
        collecting = 0f;
        collector = toward;
        // The start point is fixed here; the path always runs from it.
        collectFrom = transform.position;
        if (motes != null) motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    void Build(Look look, Material material, Material moteMaterial, float hueOffset)
    {
        size = look.size;
        hue = hueOffset;
        born = Time.time;
        // The first glitch comes 2–6 s after birth.
        nextGlitch = Time.time + Random.Range(2f, 6f);

        BuildMeshes();

        body = new GameObject("Body").transform;
        body.SetParent(transform, false);

        // The cell, the corner and the frame each trail a ghost; the small
        // inner square is bare and fast.
        AddPiece(cellMesh, material, 0.024f, 2.1f, 26f, true, 0f);
        // Phases spread the starting angles so the pieces don't begin aligned.
        AddPiece(cornerMesh, material, 0.022f, 2.3f, -38f, true, 0.33f);
        AddPiece(frameMesh, material, 0.014f, 1.3f, 13f, true, 0.66f);
        AddPiece(squareMesh, material, 0.018f, 2.5f, 150f, false, 0.5f);

        // The heart. Two billboarded glows over a point: a small hot core and a
        // soft halo.
        core = Glow("Core", material, 0.30f, 2.2f);
        halo = Glow("Halo", material, 1f, 0.5f);

        if (look.light)
        {
            var lightGO = new GameObject("Light");
            lightGO.transform.SetParent(body, false);
            glow = lightGO.AddComponent<Light>();
            glow.type = LightType.Point;
            // Small shards still light a useful area: a size of 0.3 gives a range of 3.6, the same
            // as 0.6.
            glow.range = 6f * Mathf.Max(size, 0.6f);
            glow.shadows = LightShadows.None;
            lightIntensity = 1.5f;
            glow.intensity = lightIntensity;
            lightGO.AddComponent<VolumetricFogLight>();
        }

        // A spatialised loop, started at a random point so nearby shards don't
        // play in unison.
        if (look.hum != null)
        {
            hum = gameObject.AddComponent<AudioSource>();
            hum.clip = look.hum;
            hum.loop = true;
            hum.spatialBlend = 1f;
            hum.rolloffMode = AudioRolloffMode.Logarithmic;
            hum.minDistance = 2.5f;
            hum.maxDistance = 32f;
            hum.dopplerLevel = 0f;
            hum.volume = 0.6f;
            // Starts somewhere in the first 90% of the clip.
            hum.time = Random.Range(0f, look.hum.length * 0.9f);
            hum.Play();
        }

        if (look.motes > 0f && moteMaterial != null) BuildMotes(look.motes, moteMaterial);
    }

    void AddPiece(Mesh mesh, Material material, float width, float intensity, float speed, bool echo, float phase)
    {
        // Each piece gets its own axis and tilt, and a speed varied by ±20%.
        var piece = new Piece
        {
            axis = Random.onUnitSphere,
            tilt = Random.rotationUniform,
            speed = speed * Random.Range(0.8f, 1.2f),
            angle = phase * 360f,
        };
        piece.main = Part(mesh, material, "Piece", width, intensity, 0f, out piece.mainRenderer);
        if (echo)
        {
            // Dimmer, with its hue shifted, so the ghost reads as a trailing copy.
            piece.echo = Part(mesh, material, "Echo", width, intensity * 0.38f, 0.18f, out piece.echoRenderer);
            // Just outside the main piece so the ghost doesn't overlap it exactly. Update rewrites
            // this scale every frame.
            piece.echo.localScale = Vector3.one * size * 1.06f;
        }
        pieces.Add(piece);
    }

    Transform Part(Mesh mesh, Material material, string name, float width, float intensity, float hueShift, out Renderer renderer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(body, false);
        go.transform.localScale = Vector3.one * size;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        var block = new MaterialPropertyBlock();
        block.SetFloat(WidthId, width);
        block.SetFloat(IntensityId, intensity);
        block.SetFloat(BillboardId, 0f);
        block.SetFloat(HueId, hue + hueShift);
        block.SetFloat(SparksId, 1f);
        blocks[renderer] = block;
        return go.transform;
    }

    Renderer Glow(string name, Material material, float radius, float intensity)
    {
        Part(glowMesh, material, name, radius, intensity, 0f, out var renderer);
        // Part always writes Billboard 0, so the glow overrides it. Its width slot carries the
        // radius.
        blocks[renderer].SetFloat(BillboardId, 1f);
        return renderer;
    }

    void BuildMotes(float rate, Material moteMaterial)
    {
        var go = new GameObject("Motes", typeof(ParticleSystem));
        go.transform.SetParent(body, false);
        motes = go.GetComponent<ParticleSystem>();
        // Stopped and cleared while it is configured, then started at the end with the final
        // settings.
        motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = motes.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.4f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.018f * size, 0.05f * size);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.95f, 1f), new Color(1f, 0.45f, 0.82f));
        // Local space, so the motes travel with the shard, including while it is collected.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        // With lifetimes up to 2.4 s, 48 particles sustain about 20 per second. Higher rates are
        // capped by this limit.
        main.maxParticles = 48;
        var emission = motes.emission;
        emission.rateOverTime = rate;
        var shape = motes.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 1.1f * size;
        shape.radiusThickness = 0f;
        var velocity = motes.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        // Inward, not outward: the motes gather around the shard rather than
        // leaving it.
        velocity.radial = -0.5f * size;
        velocity.orbitalY = 0.8f;
        var fade = motes.colorOverLifetime;
        fade.enabled = true;
        var key = new Gradient();
        key.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
        fade.color = key;
        var particleRenderer = go.GetComponent<ParticleSystemRenderer>();
        particleRenderer.sharedMaterial = moteMaterial;
        particleRenderer.shadowCastingMode = ShadowCastingMode.Off;
        motes.Play();
    }

    void Update()
    {
        var now = Time.time;
        var dt = Time.deltaTime;
        var collectT = 0f;

        if (collecting >= 0f)
        {
            collecting += dt;
            collectT = Mathf.Clamp01(collecting / CollectSeconds);
            // Aims 1.2 units above the collector's origin.
            var target = collector != null ? collector.position + Vector3.up * 1.2f : collectFrom;
            // The eased factor tops out at 0.7, so the shard covers 70% of the way to the
            // collector before it is destroyed. The target is re-read every frame, so it follows a
            // moving collector. If the collector is gone, it stays put.
            transform.position = Vector3.Lerp(collectFrom, target, collectT * collectT * 0.7f);
            if (collectT >= 1f)
            {
                // By now shrink has reached 0 and the pieces are invisible.
                Destroy(gameObject);
                return;
            }
        }

        // Breathes up and down, a fraction out of step across shards
        var wobble = new Vector3(0f, Mathf.Sin((now - born) * 2.9f + hue * 9f) * 0.06f * size, 0f);

        var glitching = now < glitchUntil;
        // No new glitch starts once collection begins, but one already running plays out.
        if (!glitching && now >= nextGlitch && collecting < 0f)
        {
            glitchUntil = now + Random.Range(0.08f, 0.18f);
            nextGlitch = now + Random.Range(2.5f, 7f);
            glitching = true;
        }
        var jitter = glitching ? Random.insideUnitSphere * 0.05f * size : Vector3.zero;
        body.localPosition = wobble + jitter;

        // At the end of collection the pieces spin 15 times faster and have shrunk to nothing.
        var speedMul = 1f + collectT * collectT * 14f;
        var shrink = 1f - collectT * collectT;
        // While glitching, the ghost falls back to 1.05 s behind. Rotations newer than that pile
        // up in the queue, and when the glitch ends they are all drained in one frame, so the
        // ghost snaps forward.
        var delay = glitching ? 1.05f : EchoDelay;

        foreach (var piece in pieces)
        {
            piece.angle += piece.speed * speedMul * dt;
            // The spin about the random axis is applied after the fixed tilt.
            var rotation = Quaternion.AngleAxis(piece.angle, piece.axis) * piece.tilt;
            piece.main.localRotation = rotation;
            piece.main.localScale = Vector3.one * size * shrink;
            if (piece.echo != null)
            {
                // The ghost takes the rotation the piece had a fixed time ago,
                // so it lags by a constant delay.
                piece.history.Enqueue((now, rotation));
                // Until some entry is old enough, the ghost keeps its previous rotation. For its
                // first 0.35 s that is the identity rotation it was created with.
                var echoed = piece.echo.localRotation;
                // Drops every entry at or older than the cutoff and keeps the newest of them. The
                // queue then holds about delay seconds of frames: at 60 fps that is roughly 21
                // entries, or 63 while glitching.
                while (piece.history.Count > 0 && piece.history.Peek().time <= now - delay)
                    echoed = piece.history.Dequeue().rotation;
                piece.echo.localRotation = echoed;
                piece.echo.localScale = Vector3.one * size * 1.06f * shrink;
            }
        }

        // Materialises over its first moments instead of arriving all at once.
        var appear = Mathf.Clamp01((now - born) / 0.6f);
        // While it glitches the light gutters.
        var gutter = glitching ? Random.Range(0.3f, 1f) : 1f;
        // The heart beats.
        var beat = 1f + 0.22f * Mathf.Sin(now * 8.2f + hue * 5f);

        foreach (var kv in blocks)
        {
            var renderer = kv.Key;
            var block = kv.Value;
            var a = alpha * appear * gutter;
            if (renderer == core) a *= beat * (1f + collectT * 5f);
            else if (renderer == halo) a *= 1f + collectT * 2f;
            // The cap matters for the core: at full collection beat × 6 can reach 7.32, which is
            // held to 6.
            block.SetFloat(AlphaId, Mathf.Min(a, 6f));
            renderer.SetPropertyBlock(block);
        }

        if (glow != null)
        {
            // A full colour cycle takes about 14.3 s.
            glow.color = Iridescence(now * 0.07f + hue);
            // (1 + 3t)(1 − t²) swells before fading: 1.875 at t = 0.5, 0 at t = 1.
            glow.intensity = lightIntensity * alpha * appear * gutter * beat * (1f + collectT * 3f) * (1f - collectT * collectT);
        }
        // Fades to silence linearly over the collection.
        if (hum != null) hum.volume = 0.6f * alpha * appear * (1f - collectT);
    }

    // The palette, cyan→violet→magenta. One function so the rings and the
    // glow move through the same colours together.
    public static Color Iridescence(float t)
    {
        // t wraps and is stretched to 0–3, and each third blends one pair. Because the last third
        // returns to a, the cycle is seamless.
        t = Mathf.Repeat(t, 1f) * 3f;
        var a = new Color(0.12f, 0.85f, 1f);
        var b = new Color(0.55f, 0.28f, 1f);
        var c = new Color(1f, 0.22f, 0.68f);
        if (t < 1f) return Color.Lerp(a, b, Mathf.SmoothStep(0f, 1f, t));
        if (t < 2f) return Color.Lerp(b, c, Mathf.SmoothStep(0f, 1f, t - 1f));
        return Color.Lerp(c, a, Mathf.SmoothStep(0f, 1f, t - 2f));
    }

    // ---- meshes: line strips extruded into ribbons by the shader ------------

    // Unit-sized, centred on the origin. Every shard uses these scaled.
    static void BuildMeshes()
    {
        // The meshes are static and shared by every shard. They are all assigned together, so
        // checking one of them is enough.
        if (cellMesh != null) return;
        cellMesh = Lines("DejaVuCell", Square(0.62f, 0f));
        var p = new Vector3(-0.2f, -0.2f, -0.2f);
        cornerMesh = Lines("DejaVuCorner",
            new[] { p + Vector3.right * 0.46f, p, p + Vector3.forward * 0.46f },
            new[] { p, p + Vector3.up * 0.46f });
        frameMesh = Lines("DejaVuFrame", Square(1f, 0f));
        squareMesh = Lines("DejaVuSquare", Square(0.22f, 0f));
        glowMesh = GlowQuad();
    }

    static Vector3[] Square(float side, float y)
    {
        var h = side * 0.5f;
        // Five points: the last repeats the first to close the loop.
        return new[] { new Vector3(-h, y, -h), new Vector3(h, y, -h), new Vector3(h, y, h), new Vector3(-h, y, h), new Vector3(-h, y, -h) };
    }

    // Line strips drawn as quads so their width is in world units. Each vertex
    // carries its own segment's direction and its end of the strip, which is
    // all the shader needs; a vertex shared by two segments is duplicated so it
    // can extrude in two different directions at once.
    public static Mesh Lines(string name, params IList<Vector3>[] polylines)
    {
        var verts = new List<Vector3>();
        var dirs = new List<Vector3>();
        var uv0 = new List<Vector2>();
        var uv1 = new List<Vector2>();
        var tris = new List<int>();

        float total = 0f;
        foreach (var polyline in polylines)
            for (int i = 1; i < polyline.Count; i++)
                total += Vector3.Distance(polyline[i - 1], polyline[i]);

        float walked = 0f;
        foreach (var polyline in polylines)
        {
            for (int i = 1; i < polyline.Count; i++)
            {
                var a = polyline[i - 1];
                var b = polyline[i];
                var length = Vector3.Distance(a, b);
                // The floor keeps a zero-length segment from dividing by zero; its direction comes
                // out as zero.
                var dir = (b - a) / Mathf.Max(length, 1e-5f);
                // Fractions run from 0 to 1 across the combined length of all polylines, so a
                // later strip continues where the earlier one ended. For the 0.62 cell square the
                // total is 2.48, and the second edge spans 0.25 to 0.5.
                float f0 = walked / total, f1 = (walked + length) / total;
                walked += length;

                int v = verts.Count;
                // a a b b: each end is written twice, once per extrusion side
                verts.Add(a); verts.Add(a); verts.Add(b); verts.Add(b);
                for (int k = 0; k < 4; k++) dirs.Add(dir);
                // x is the fraction along the strip and y is the extrusion side. In uv1 below, x
                // marks the segment's start (−1) or end (+1).
                uv0.Add(new Vector2(f0, -1)); uv0.Add(new Vector2(f0, 1));
                uv0.Add(new Vector2(f1, -1)); uv0.Add(new Vector2(f1, 1));
                uv1.Add(new Vector2(-1, 0)); uv1.Add(new Vector2(-1, 0));
                uv1.Add(new Vector2(1, 0)); uv1.Add(new Vector2(1, 0));
                tris.AddRange(new[] { v, v + 1, v + 2, v + 2, v + 1, v + 3 });
            }
        }

        var mesh = new Mesh { name = name };
        mesh.SetVertices(verts);
        mesh.SetNormals(dirs);
        mesh.SetUVs(0, uv0);
        mesh.SetUVs(1, uv1);
        mesh.SetTriangles(tris, 0);
        var bounds = mesh.bounds;
        // Expand adds 0.3 to the total size, 0.15 on each side. This covers the ribbon width the
        // shader adds beyond the line's own points, so the mesh isn't culled early.
        bounds.Expand(0.3f);
        mesh.bounds = bounds;
        return mesh;
    }

    // A flat circle, in case a redesign wants the cells rounder than a square.
    public static Mesh Ring(string name, int segments)
    {
        // One extra point repeats the first, closing the circle. Its radius is 1, so it is twice
        // the frame's width.
        var points = new Vector3[segments + 1];
        for (int i = 0; i <= segments; i++)
        {
            var a = i * Mathf.PI * 2f / segments;
            points[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        }
        return Lines(name, points);
    }

    // A quad with no size of its own: the shader billboards it towards the
    // camera and scales it from its position alone.
    public static Mesh GlowQuad()
    {
        var mesh = new Mesh { name = "DejaVuGlow" };
        mesh.SetVertices(new[] { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero });
        mesh.SetNormals(new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up });
        mesh.SetUVs(0, new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 1), new Vector2(1, 1) });
        mesh.SetUVs(1, new[] { Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero });
        mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
        // All four vertices sit at the origin, so the bounds would be empty. They are set by hand
        // to a 2-unit box around the quad the shader spreads out.
        mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
        return mesh;
    }
}
