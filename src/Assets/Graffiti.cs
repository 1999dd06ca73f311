using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Tags the player sprays where they are looking, laid flat on the surface the
/// aim lands on, at any slope. Every tag keeps the maze seed it was painted
/// under and is shown only while that maze stands; when the seed moves on, tags
/// from older seeds are dropped.
///
/// One dynamic mesh holds every tag as a quad lifted just off its surface, so a
/// fresh tag costs one rebuild. The texture is generated: four cells, each a
/// ragged blob with a soft rim, overspray dots around it and a few drips running
/// down from its lower edge; the emission map is the same texture. Tags are sent
/// to the other players, and a late joiner gets the whole list handed over.
/// </summary>
public class Graffiti : MonoBehaviour
{
    /// <summary>Most tags kept at once; past that the oldest goes.</summary>
    public const int Most = 600;

    const float Reach         = 3.5f;
    const float Cooldown      = 0.3f;
    const int   Cell          = 256;

    [SerializeField] FirstPersonController player;
    [SerializeField] HubNetwork            network;
    [SerializeField] MazeBuilder           builder;
    [SerializeField] Material              paint;

    Mesh     mesh;
    Material material;
    AudioClip hiss;
    Camera   view;
    float    next;
    bool     dirty;

    readonly List<Tag> tags = new List<Tag>();
    int shownSeed = int.MinValue;

    readonly RaycastHit[] hits = new RaycastHit[8];

    public static Graffiti Instance { get; private set; }

    /// <summary>One tag, pinned to a point on the wall and the seed it was made under.</summary>
    public readonly struct Tag
    {
        public readonly int     seed;
        public readonly int     kind;
        public readonly Vector3 point;
        public readonly Vector3 normal;
        public readonly float   angle;

        public Tag(int seed, Vector3 point, Vector3 normal, int kind, float angle)
        {
            this.seed   = seed;
            this.point  = point;
            this.normal = normal.normalized;
            // Clamping keeps kinds that arrive over the network on a real atlas cell.
            this.kind   = Mathf.Clamp(kind, 0, 3);
            this.angle  = angle;
        }
    }

    int Seed => builder != null ? builder.Seed : 0;

    void Awake()
    {
        Instance = this;
        if (player  == null) player  = FindAnyObjectByType<FirstPersonController>();
        if (network == null) network = FindAnyObjectByType<HubNetwork>();
        if (builder == null) builder = FindAnyObjectByType<MazeBuilder>();
        view = player != null ? player.GetComponentInChildren<Camera>() : Camera.main;

        var texture = Paint();
        // The material is copied so the texture assignment leaves the shared asset alone. The copy
        // is destroyed in OnDestroy.
        material = paint != null ? new Material(paint) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
        material.SetTexture("_BaseMap", texture);
        material.SetTexture("_EmissionMap", texture);

        mesh = new Mesh { name = "Graffiti" };
        mesh.MarkDynamic();
        var home = new GameObject("GraffitiTags", typeof(MeshFilter), typeof(MeshRenderer));
        home.transform.SetParent(transform, false);
        home.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        home.GetComponent<MeshFilter>().sharedMesh = mesh;
        var face = home.GetComponent<MeshRenderer>();
        face.sharedMaterial     = material;
        face.shadowCastingMode  = UnityEngine.Rendering.ShadowCastingMode.Off;

        hiss = Hiss();
    }

    void OnDestroy()
    {
        // A newer instance that has already registered is not unset.
        if (Instance == this) Instance = null;
        Destroy(mesh);
        Destroy(material);
    }

    void Update()
    {
        if (Seed != shownSeed)
        {
            // Only tags from lower seeds are dropped, and only once a seed has been seen. Tags
            // from higher seeds stay in the list, and Rebuild skips them.
            if (shownSeed != int.MinValue) tags.RemoveAll(t => t.seed < Seed);
            shownSeed = Seed;
            dirty     = true;
        }
        if (Keyboard.current != null && Keyboard.current.fKey.wasPressedThisFrame
            && Time.time >= next && player != null && player.enabled
            && Cursor.lockState == CursorLockMode.Locked)
            Spray();
        if (dirty) Rebuild();
    }

    /// <summary>What the player is looking at, whatever it is made of.</summary>
    bool Aim(out RaycastHit hit)
    {
        hit = default;
        if (view == null) return false;
        var t = view.transform;
        int n = Physics.RaycastNonAlloc(t.position, t.forward, hits, Reach, Physics.DefaultRaycastLayers,
                                        QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            // RaycastNonAlloc returns hits unsorted, so the nearest is picked by hand. Only the
            // first 8 hits are considered.
            if (hits[i].distance >= best) continue;
            if (player != null && hits[i].collider.transform.IsChildOf(player.transform)) continue;
            best = hits[i].distance;
            hit = hits[i];
        }
        // Tags are stored in world space and would not follow bodies or characters, so those hits
        // are refused.
        return best < float.MaxValue && hit.collider.attachedRigidbody == null
               && hit.collider.GetComponentInParent<CharacterController>() == null;
    }

    void Spray()
    {
        if (!Aim(out var hit)) return;
        // The cooldown starts only after a hit, so missing never blocks the next press.
        next = Time.time + Cooldown;

        // Wall tags tilt only ±14°, while floor and ceiling tags may face any way.
        bool wall = Mathf.Abs(hit.normal.y) < 0.7f;
        var tag = new Tag(Seed, hit.point, hit.normal, Random.Range(0, 4),
                          wall ? Random.Range(-14f, 14f) : Random.Range(0f, 360f));
        Add(tag);
        network?.SendTag(tag.seed, tag.point, tag.normal, tag.kind, tag.angle);
    }

    /// <summary>A tag somebody else put on the walls.</summary>
    public void Receive(int seed, Vector3 point, Vector3 normal, int kind, float angle)
        => Add(new Tag(seed, point, normal, kind, angle));

    /// <summary>Everything painted so far, handed back to somebody who just joined.</summary>
    public void Welcome(System.Collections.Generic.IEnumerable<Tag> known)
    {
        tags.Clear();
        tags.AddRange(known);
        while (tags.Count > Most) tags.RemoveAt(0);
        dirty = true;
    }

    void Add(Tag tag)
    {
        tags.Add(tag);
        while (tags.Count > Most) tags.RemoveAt(0);
        dirty = true;

        // Only tags for the standing maze hiss, and Welcome stays silent.
        if (hiss != null && tag.seed == Seed) AudioSource.PlayClipAtPoint(hiss, tag.point, 0.7f);
    }

    void Rebuild()
    {
        // The flag is cleared first, so a change made during the rebuild still calls for another
        // one.
        dirty = false;
        var verts   = new List<Vector3>(tags.Count * 4);
        var normals = new List<Vector3>(tags.Count * 4);
        var uvs     = new List<Vector2>(tags.Count * 4);
        var tris    = new List<int>(tags.Count * 6);

        for (int i = 0; i < tags.Count; i++)
        {
            var t = tags[i];
            // Tags from other seeds stay stored but are not drawn.
            if (t.seed != shownSeed) continue;   // a different maze's wall

            var n = t.normal;
            // Up is flattened onto walls and forward onto floors and ceilings, because flattening
            // up onto a flat floor gives a zero vector. The 0.7 threshold matches the wall test in
            // Spray.
            var across = Mathf.Abs(n.y) < 0.7f
                ? Vector3.ProjectOnPlane(Vector3.up, n).normalized
                : Vector3.ProjectOnPlane(Vector3.forward, n).normalized;
            across = Quaternion.AngleAxis(t.angle, n) * across;
            var across2 = Vector3.Cross(across, n);
            // Size comes from angle and kind, so every machine draws the same tag at the same
            // size: 0.85 to 1.3. With angle 0 and kind 1, 0.85 + 0.45 × 0.37 ≈ 1.02.
            float size  = 0.85f + 0.45f * Mathf.Repeat(t.angle * 0.6180339f + t.kind * 0.37f, 1f);
            // Lifts each quad just off its surface, 0.012 plus a step per index that repeats every
            // 25 tags (up to 0.0216), so overlapping tags sit at different depths instead of
            // fighting.
            var center  = t.point + n * (0.012f + 0.0004f * (i % 25));
            across2 *= size * 0.5f;
            across  *= size * 0.5f;

            int o = verts.Count;
            verts.Add(center - across2 - across);
            verts.Add(center + across2 - across);
            verts.Add(center + across2 + across);
            verts.Add(center - across2 + across);
            for (int k = 0; k < 4; k++) normals.Add(n);

            // Kind picks an atlas quarter that matches Paint's layout: 0 is bottom left, 1 bottom
            // right, 2 top left, 3 top right.
            float u = (t.kind % 2) * 0.5f, v = (t.kind / 2) * 0.5f;
            uvs.Add(new Vector2(u, v));
            uvs.Add(new Vector2(u + 0.5f, v));
            uvs.Add(new Vector2(u + 0.5f, v + 0.5f));
            uvs.Add(new Vector2(u, v + 0.5f));
            tris.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
        }

        // The mesh is cleared before vertices shrink, so old triangles never index past the new
        // vertex count.
        mesh.Clear();
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// One square texture cut into four cells, one per kind of tag: a ragged blob
    /// with a soft rim, overspray dots scattered just past it, and a few drips
    /// running down from its lower edge, each ending in a drop.
    /// </summary>
    static Texture2D Paint()
    {
        const int size = 512;
        var alpha = new float[size * size];

        for (int kind = 0; kind < 4; kind++)
        {
            // A fixed seed per kind paints the same cells every run.
            var random = new System.Random(kind * 7919 + 3);
            // Rows run from the base of the cell upwards.
            int ox = (kind % 2) * Cell, oy = (kind / 2) * Cell;
            float R() => (float)random.NextDouble();

            // A soft round dot, kept inside this cell.
            void Stamp(float cx, float cy, float r, float strength)
            {
                // The bounds are clamped to this cell, so dots and drips never spill into a
                // neighbouring kind.
                int x0 = Mathf.Max(0, Mathf.FloorToInt(cx - r - 2f)), x1 = Mathf.Min(Cell - 1, Mathf.CeilToInt(cx + r + 2f));
                int y0 = Mathf.Max(0, Mathf.FloorToInt(cy - r - 2f)), y1 = Mathf.Min(Cell - 1, Mathf.CeilToInt(cy + r + 2f));
                for (int py = y0; py <= y1; py++) for (int px = x0; px <= x1; px++)
                {
                    float d = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                    float a = Mathf.Clamp01((r - d) / 1.5f + 0.5f) * strength;
                    int i = ox + px + (oy + py) * size;
                    // Max keeps overlapping stamps from building past full opacity.
                    alpha[i] = Mathf.Max(alpha[i], a);
                }
            }

            float headX = Cell * (0.5f + (R() - 0.5f) * 0.06f);
            // The blob sits above centre to leave room below for drips, since row 0 is the cell's
            // base.
            float headY = Cell * 0.58f;
            float reach   = Cell * (0.24f + R() * 0.05f);

            // A filled, ragged ellipse.
            float r1 = R() * 6.3f, r3 = R() * 6.3f, r5 = R() * 6.3f, n1 = R() * 100f, n2 = R() * 100f;
            for (int y = 0; y < Cell; y++) for (int x = 0; x < Cell; x++)
            {
                float dx = x - headX, dy = y - headY;
                float ang = Mathf.Atan2(dy, dx);
                float rr = reach * (1f + 0.13f * Mathf.Sin(3 * ang + r1)
                    + 0.07f * Mathf.Sin(5 * ang + r3) + 0.04f * Mathf.Sin(9 * ang + r5));
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // The reversed bounds give 1 inside 0.82 of the radius and 0 beyond 1.18 of it.
                // Only the band between them is roughened.
                float edge = Mathf.InverseLerp(rr * 1.18f, rr * 0.82f, d);
                float rough = Mathf.PerlinNoise(n1 + x * 0.21f, n2 + y * 0.21f) * 0.6f
                            + Mathf.PerlinNoise(n2 + x * 0.6f, n1 + y * 0.6f) * 0.4f;
                float a = edge >= 1 ? 1 : (edge <= 0 ? 0 : edge * 0.55f + rough * 0.75f - 0.25f);
                int i = ox + x + (oy + y) * size;
                alpha[i] = Mathf.Max(alpha[i], Mathf.Clamp01(a));
            }

            // Overspray: loose dots just past the rim.
            int specks = 40 + random.Next(30);
            for (int s = 0; s < specks; s++)
            {
                float ang = R() * Mathf.PI * 2f;
                float dist = reach * (1.05f + R() * R() * 0.8f);
                Stamp(headX + Mathf.Cos(ang) * dist, headY + Mathf.Sin(ang) * dist, 0.8f + R() * R() * 4f, 1f);
            }

            // Drips: from the lower edge of the blob downwards, thinning as they
            // go and ending in a drop.
            int drips = 2 + random.Next(3);
            for (int d = 0; d < drips; d++)
            {
                float x = headX + (R() - 0.5f) * reach * 1.3f;
                float width = 2f + R() * 3f;
                float length = Cell * (0.12f + R() * 0.3f);
                // This is the blob's lower edge at x, pulled 15% inward so the drip starts inside
                // the paint.
                float top = headY - reach * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((x - headX) / (reach * 1.1f), 2f))) * 0.85f;
                // The drip stops high enough that the final drop, of radius 1.5 × width, stays
                // inside the cell.
                float end = Mathf.Max(width * 2f + 2f, top - length);
                for (float y = top; y > end; y--)
                {
                    float taper = Mathf.Lerp(1f, 0.6f, (top - y) / Mathf.Max(1f, top - end));
                    Stamp(x + Mathf.Sin(y * 0.05f + d) * 0.8f, y, width * taper, 1f);
                }
                Stamp(x, end, width * 1.5f, 1f);
            }
        }

        var result = new Texture2D(size, size, TextureFormat.RGBA32, true)
            { name = "GraffitiPaint", wrapMode = TextureWrapMode.Clamp };

        var pixels = new Color32[size * size];
        for (int i = 0; i < pixels.Length; i++)
        {
            float w = alpha[i];
            float m = Mathf.Clamp01(w);
            // Colour runs from pale yellow at the faint rim to orange where the paint is full.
            // Alpha carries the shape.
            pixels[i] = new Color32(255, (byte)(200 + 30 * (1 - m)), (byte)(20 + 40 * (1 - m)), (byte)(w * 255));
        }
        result.SetPixels32(pixels);
        // Mipmaps are built, then the CPU copy is released, so the texture can't be edited
        // afterwards.
        result.Apply(true, true);
        return result;
    }

    /// <summary>A short burst of filtered noise: the hiss of the can.</summary>
    static AudioClip Hiss()
    {
        const int rate = 11025;
        var data = new float[rate];
        var random = new System.Random(11);
        float smooth = 0;
        for (int i = 0; i < rate; i++)
        {
            float t = i / (float)rate;
            float white = (float)random.NextDouble() * 2 - 1;
            // This is a one-pole low-pass. Subtracting it from the white noise leaves the high
            // hiss.
            smooth += (white - smooth) * 0.35f;          // the low end, taken out below
            // The sound fades in over 0.08 s and fades out over the last 0.4 s of the one-second
            // clip.
            float env = Mathf.SmoothStep(0, 1, t / 0.08f) * Mathf.SmoothStep(1, 0, (t - 0.6f) / 0.4f);
            data[i] = (white - smooth) * 0.5f * env;
        }
        var clip = AudioClip.Create("SprayHiss", rate, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
