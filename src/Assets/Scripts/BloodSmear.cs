/*
 * Paints blood textures in code and places decal quads in the scene at hit points. Configure must
 * run first: it clones the given material into a splat material and a streak material, paints a
 * two-by-two splat sheet and a tall streak texture, and builds four shared quads, each showing one
 * quarter of the sheet. Splat and BeginStreak both call Root, which keeps every decal under one
 * parent tied to the current MazeBuilder seed. Show then adds the renderer, and Keep caps how many
 * decals stay alive. Each streak owns its own mesh, which Streak stretches downward on each Reach
 * call and which is destroyed together with its decal.
 */
using System.Collections.Generic;
using UnityEngine;

// Blood decals: splats where hits land and streaks running down walls.
public static class BloodSmear
{
    /// <summary>
    /// Cap on queued decals; Keep destroys the oldest once the queue grows past this.
    /// </summary>
    private const int Most = 80;
    /// <summary>
    /// Pixel size of one splat cell, so the sheet is 512 by 512.
    /// </summary>
    private const int Cell = 256;
    /// <summary>
    /// Distance each decal is pushed off its surface along the normal, so the quad does not z-fight
    /// with the wall.
    /// </summary>
    private const float Lift = 0.025f;

    private static Material blood;
    private static Material splatMaterial;
    private static Material streakMaterial;
    private static AudioClip[] smacks;
    private static MazeBuilder builder;
    private static Transform root;

    /// <summary>
    /// SubsystemRegistration runs before the scene loads, so statics left over from an earlier play
    /// session in the editor are cleared even when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        streakMaterial = null;
        splatMaterial = null;
        blood = null;
        smacks = null;
        builder = null;
        root = null;
        rootSeed = int.MinValue;
        marks.Clear();
    }

    // A blood pack per run: textures are generated, materials and meshes built once.
    public static void Configure(Material material, AudioClip[] sounds)
    {
        smacks = sounds;
        // Sounds are updated on every call, but a null or repeated material returns here, so
        // textures and meshes are built only once per material.
        if (material == null || blood == material) return;
        blood = material;
        splatMaterial = new Material(material) {
            name = "BloodSplat",
            mainTexture = PaintSplats(),
        };
        streakMaterial = new Material(material) {
            name = "BloodStreak",
            mainTexture = PaintStreak(),
        };
        // Quad i samples the sheet quarter at (i%2, i/2) halves, e.g. i=3 maps UVs 0.5 to 1 on
        // both axes, matching the cell offsets PaintSplats uses.
        for (int i = 0; i < 4; i++)
            splatMeshes[i] = Quad("BloodSplat" + i,
                new Rect(i % 2 * 0.5f, i / 2 * 0.5f, 0.5f, 0.5f));
    }

    // A splat where a bullet or a hit lands; rotated about the surface's own normal.
    public static void Splat(Vector3 point, Vector3 normal, float size)
    {
        if (smacks != null && smacks.Length > 0)
            AudioSource.PlayClipAtPoint(smacks[Random.Range(0, smacks.Length)],
                point, 1f);
        // The sound plays before this check, so hits still make noise when no material has been
        // configured.
        if (splatMaterial == null || !Root()) return;

        var go = new GameObject("BloodSplat");
        go.transform.SetParent(root, false);
        // LookRotation turns the quad's +Z face along the surface normal, and the random roll
        // spins it about that normal.
        go.transform.SetPositionAndRotation(point + normal * Lift,
            Quaternion.LookRotation(normal) * Quaternion.Euler(0, 0, Random.Range(0f, 360f)));
        go.transform.localScale = Vector3.one * size * Random.Range(0.85f, 1.2f);
        Show(go, splatMeshes[Random.Range(0, 4)], splatMaterial);
        Keep(go);
    }

    // Starts a streak trailing down a wall: the caller extends it with Reach.
    public static Streak BeginStreak(Vector3 point, Vector3 normal, Vector3 wallUp, float width)
    {
        if (streakMaterial == null || !Root()) return null;

        var go = new GameObject("BloodStreak");
        go.transform.SetParent(root, false);
        // Each streak gets its own mesh because Reach rewrites its vertices; Keep and Root destroy
        // it by the "BloodStreak" name.
        var mesh = Quad("BloodStreak", new Rect(0, 0, 1, 1));
        Show(go, mesh, streakMaterial);
        Keep(go);
        return new Streak(go.transform, mesh, point, normal, wallUp, width);
    }

    /// <summary>
    /// Always returns true. It rebuilds the parent when none exists or the maze seed has changed,
    /// and uses seed 0 when there is no MazeBuilder.
    /// </summary>
    private static bool Root()
    {
        if (builder == null)
            builder = Object.FindAnyObjectByType<MazeBuilder>();
        int seed = builder != null ? builder.Seed : 0;
        if (root != null && seed == rootSeed) return true;

        // Destroying the parent takes the decal objects with it, but streak meshes are assets and
        // must be destroyed one by one.
        if (root != null) Object.Destroy(root.gameObject);
        foreach (var old in marks)
            if (old != null && old.name == "BloodStreak") Object.Destroy(old.GetComponent<MeshFilter>().sharedMesh);
        marks.Clear();
        rootSeed = seed;
        root = new GameObject("Blood_" + seed).transform;
        if (builder != null) root.SetParent(builder.transform, false);
        return true;
    }

    private static void Show(GameObject go, Mesh mesh, Material material)
    {
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    private static void Keep(GameObject go)
    {
        marks.Enqueue(go);
        // Oldest decals go first. Entries may already be destroyed, so they are null-checked. Only
        // streak meshes are destroyed, because splat meshes are shared.
        while (marks.Count > Most)
        {
            var old = marks.Dequeue();
            if (old != null && old.name == "BloodStreak") Object.Destroy(old.GetComponent<MeshFilter>().sharedMesh);
            if (old != null) Object.Destroy(old);
        }
    }

    /// <summary>
    /// Unit square centred on the origin in the XY plane, facing +Z. Vertices run top-left,
    /// top-right, bottom-left, bottom-right, with uv corners in the same order.
    /// </summary>
    private static Mesh Quad(string name, Rect uv)
    {
        var mesh = new Mesh { name = name };
        mesh.vertices = new[] {
            new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0),
            new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
        };
        mesh.normals = new[] {
            Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward,
        };
        mesh.uv = new[] {
            new Vector2(uv.xMin, uv.yMax), new Vector2(uv.xMax, uv.yMax),
            new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMax, uv.yMin),
        };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        mesh.RecalculateBounds();
        return mesh;
    }

    // Clotted black at the heart of a pool; bright where it is thin and fresh.
    private static Color Red(float thick, float mottle)
    {
        // Blend weight is thick*0.6 + mottle*0.4, e.g. thick 1 and mottle 0.5 give 0.8, close to
        // the brighter second colour.
        return Color.Lerp(new Color(0.20f, 0.008f, 0.012f),
            new Color(0.46f, 0.025f, 0.03f), thick * 0.6f + mottle * 0.4f);
    }

    // Four splat shapes in a two-by-two sheet: star-edged pools fed by trickle
    // tendrils, each its own crinkle of petal lobes and jagged boundary.
    private static Texture2D PaintSplats()
    {
        int n = Cell * 2;
        var pixels = new Color[n * n];
        // A fixed seed makes the sheet the same on every run. One generator feeds all four cells,
        // so each cell differs.
        var random = new System.Random(66);
        for (int i = 0; i < 4; i++)
            PaintSplat(pixels, n, i % 2 * Cell, i / 2 * Cell, random);

        var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "BloodSplats" };
        t.wrapMode = TextureWrapMode.Clamp;
        t.SetPixels(pixels);
        t.Apply();
        return t;
    }

    private static void PaintSplat(Color[] pixels, int stride, int x0, int y0, System.Random random)
    {
        float R() { return (float)random.NextDouble(); }

        float cx = Cell * 0.5f;
        // About 41 to 54 pixels, which the petal terms then bend per angle.
        float reach = Cell * (0.16f + 0.05f * R());   // expected radius of the edge
        var petals = new (float, float, float)[5];    // lobe count, rotation, depth
        for (int i = 0; i < petals.Length; i++)
            petals[i] = (2 + random.Next(9), R() * 6.28f, 0.05f + 0.1f * R());

        // 9 to 16 tendrils, each 1.3 to 2.4 reach long, whose width shrinks linearly from 0.12 to
        // 0.28 reach at the base to zero at the tip.
        int n = 9 + random.Next(8);
        var lobes = new (Vector2 dir, float len, float width)[n];
        for (int i = 0; i < n; i++)
        {
            float a = R() * Mathf.PI * 2;
            lobes[i] = (new Vector2(Mathf.Cos(a), Mathf.Sin(a)),
                reach * (1.3f + 1.1f * R()), reach * (0.12f + 0.16f * R()));
        }

        // Droplets flung out past the body's perimeter.
        int m = 26 + random.Next(20);
        var drips = new (Vector2 end, float width)[m];
        for (int i = 0; i < m; i++)
        {
            float a = R() * Mathf.PI * 2;
            // R()*R() clusters droplets near the body; the radius spans 1.15 to 2.75 reach. Those
            // past the cell edge are cut off by the border fade.
            float r = reach * (1.15f + 1.6f * R() * R());
            drips[i] = (new Vector2(cx + Mathf.Cos(a) * r, cx + Mathf.Sin(a) * r),
                1.2f + 5 * R() * R());
        }

        float seed = R() * 100;
        for (int y = 0; y < Cell; y++)
        {
            for (int x = 0; x < Cell; x++)
            {
                var p = new Vector2(x + 0.5f - cx, y + 0.5f - cx);
                float radius = p.magnitude;
                float angle = Mathf.Atan2(p.y, p.x);

                float limit = reach;
                foreach (var (k, turn, depth) in petals)
                    limit *= 1 + depth * Mathf.Sin(k * angle + turn);

                // A 2.5-pixel soft edge: a pixel exactly on the limit gets 0.5, 1.25 pixels inside
                // gets 1, and 1.25 outside gets 0.
                float solid = Mathf.Clamp01((limit - radius) / 2.5f + 0.5f);
                // 1 at the centre, falling to 0 at the edge, which feeds the colour blend.
                float thick = Mathf.Clamp01(1 - radius / Mathf.Max(limit, 1));
                foreach (var (dir, len, width) in lobes)
                {
                    float along = Vector2.Dot(p, dir);
                    // Only pixels between the tendril's base and tip are tested; the cross product
                    // on the next line gives their perpendicular distance.
                    if (along < 0 || along > len) continue;
                    float across = Mathf.Abs(p.x * dir.y - p.y * dir.x);
                    float taper = width * (1 - along / len);
                    solid = Mathf.Max(solid, Mathf.Clamp01((taper - across) / 1.5f + 0.5f));
                }
                foreach (var (end, width) in drips)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), end);
                    solid = Mathf.Max(solid, Mathf.Clamp01((width - d) / 1.2f + 0.5f));
                }
                // Fades alpha to zero over the outer 4 pixels of each cell, e.g. x=0 gives 0 and
                // x=4 gives full, so filtering and mips don't bleed between neighbouring splats.
                solid *= Mathf.Clamp01(Mathf.Min(Mathf.Min(x, Cell - 1 - x),
                    Mathf.Min(y, Cell - 1 - y)) / 4f);

                float mottle = Mathf.PerlinNoise(
                    seed + x * 0.06f, seed + y * 0.06f);
                Color c = Red(thick, mottle);
                // Hard silhouette, slightly translucent: a fresh sticky pool.
                c.a = solid * 0.95f;
                // x0 and y0 place the cell within the shared sheet, whose row stride is 512.
                pixels[(y0 + y) * stride + x0 + x] = c;
            }
        }
    }

    // One streak texture, painted once, mipped and shared.
    private static Texture2D PaintStreak()
    {
        // Rows start at the bottom, and the quad's top vertices sample v=1, so high y is the top
        // of the streak.
        var pixels = new Color[128 * 512];
        var random = new System.Random(77);
        float R() { return (float)random.NextDouble(); }

        // A few thin threads run on below the body, each ending in a droplet.
        int trunks = 4 + random.Next(3);
        var threads = new (float x, float start, float length)[trunks];
        for (int i = 0; i < trunks; i++)
            threads[i] = (128 * (0.2f + 0.6f * R()), 512 * (0.02f + 0.2f * R()),
                2.5f + 3f * R());

        for (int y = 0; y < 512; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                float t = y / 512f;   // thick at the top, dying into droplets
                // Half-width of the body, from about 28 pixels near the bottom to 59 at the top,
                // then shaken by ±15% noise.
                float width = 128f * (0.22f + 0.24f * Mathf.SmoothStep(0.15f, 1f, t))
                    * (0.85f + 0.3f * Mathf.PerlinNoise(x * 0.01f + 3, y * 0.03f));
                float center = Mathf.Abs(x + 0.5f - 64f);
                // A 3-pixel edge, and the body is faded in between t=0.12 and t=0.45 (rows of
                // about 61 to 230), leaving only threads below.
                float solid = Mathf.Clamp01((width - center) / 3f)
                    * Mathf.SmoothStep(0.12f, 0.45f, t);
                // Noise that varies only in x, giving vertical bands of density.
                solid *= 0.65f + 0.35f * Mathf.PerlinNoise(x * 0.12f, 7);

                foreach (var (cx, start, length) in threads)
                {
                    if (y < start - length) continue;
                    float across = Mathf.Abs(x + 0.5f - cx);
                    float body = Mathf.Clamp01((length * 0.6f - across) / 1.2f + 0.5f);
                    float droplet = Mathf.Clamp01((length - Vector2.Distance(
                        new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, start))) / 1.2f + 0.5f);
                    // Above its start a thread is a strip of half-width 0.6*length; at or below
                    // the start it is a round droplet of radius length centred there.
                    solid = Mathf.Max(solid, y > start ? body : droplet);
                }
                // Fades the side 3 pixels so clamped edge texels stay transparent.
                solid *= Mathf.Clamp01(Mathf.Min(x, 127 - x) / 3f);

                var c = Red(Mathf.Clamp01(t), Mathf.PerlinNoise(x * 0.05f + 11, y * 0.02f));
                c.a = solid * 0.9f;
                pixels[y * 128 + x] = c;
            }
        }

        var tex = new Texture2D(128, 512, TextureFormat.RGBA32, true) { name = "BloodStreak" };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Filled by Configure; Splat picks one of them at random.
    /// </summary>
    private static readonly Mesh[] splatMeshes = new Mesh[4];
    /// <summary>
    /// No seed equals this at first, so the first Root call always creates the parent.
    /// </summary>
    private static int rootSeed = int.MinValue;
    /// <summary>
    /// Live decals, oldest first; shared by Keep and Root.
    /// </summary>
    private static readonly Queue<GameObject> marks = new Queue<GameObject>();

    // A streak in progress: the mesh is anchored at the first hit and stretched to each new one below.
    public sealed class Streak
    {
        private readonly Transform owner;
        private readonly Mesh mesh;
        private readonly Vector3 top;
        private readonly Vector3 down;
        private readonly Vector3 side;
        private readonly Vector3[] corners = new Vector3[4];

        public Streak(Transform streakOwner, Mesh streakMesh, Vector3 start,
            Vector3 wallNormal, Vector3 wallUp, float width)
        {
            owner = streakOwner;
            mesh = streakMesh;
            // The top is lifted off the wall and raised 0.3 width above the first hit, so the
            // blood starts above the impact.
            top = start + wallNormal * Lift + wallUp * width * 0.3f;
            down = -wallUp;
            // Half-width vector running across the wall.
            side = Vector3.Cross(wallNormal, wallUp).normalized * width * 0.5f;
            // Mesh data is in the owner's local space, so the world normal is converted before
            // use.
            var n = owner.InverseTransformDirection(wallNormal);
            mesh.normals = new[] { n, n, n, n };
            Reach(start);
        }

        public void Reach(Vector3 point)
        {
            // Once Keep or Root has destroyed the decal, further calls do nothing.
            if (owner == null) return;
            // Length is measured from the fixed top to the latest point, at least 0.3, e.g. top at
            // y=2 and point at y=0.5 give 1.5.
            float drop = Mathf.Max(Vector3.Dot(point - top, down), 0.3f);
            var bottom = top + down * drop;
            // Corner order matches Quad, so the triangles and UVs built there still apply.
            corners[0] = owner.InverseTransformPoint(top - side);
            corners[1] = owner.InverseTransformPoint(top + side);
            corners[2] = owner.InverseTransformPoint(bottom - side);
            corners[3] = owner.InverseTransformPoint(bottom + side);
            mesh.vertices = corners;
            mesh.RecalculateBounds();
        }
    }
}
