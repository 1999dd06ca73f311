/*
 * Builds procedural meshes for the maze's machinery, fungus and relics, and flat Lit materials to
 * go with them. Each public mesh method passes a key built from its parameters to Cached, which
 * runs the build lambda only the first time that key is seen or after the stored mesh has been
 * destroyed. The lambdas fill a Builder, which gives every face its own vertices and one face
 * normal, so shading is faceted. Materials are cached by name in the same way. Spawn then puts a
 * mesh and a material on a new GameObject by shared reference, so every spawned copy uses the same
 * cached objects.
 */
using System.Collections.Generic;
using UnityEngine;

// Shared meshes and materials for the labyrinth's machinery. They're generated once and cached
// so every copy placed in the maze shares the same data instead of carrying its own.
public static class MazeMeshes
{
    /// <summary>
    /// Keys carry the parameters as formatted text, and a value destroyed by Unity compares equal
    /// to null, so Cached rebuilds it.
    /// </summary>
    static readonly Dictionary<string, Mesh> made = new();
    /// <summary>
    /// Keyed by name alone, so a later call with the same name but other colours gets the first
    /// material back unchanged.
    /// </summary>
    static readonly Dictionary<string, Material> materials = new();

    // A flat-shaded material from the URP Lit shader.
    public static Material Plain(string name, Color color, float smoothness = 0.25f,
        float metallic = 0f, Color emission = default)
    {
        // Unity's null check also catches a material that has been destroyed, which is then
        // rebuilt and replaced.
        if (materials.TryGetValue(name, out var cached) && cached != null) return cached;
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        // Nothing is cached on this path, so every later call looks for the shader again.
        if (shader == null) return null;
        var m = new Material(shader) { name = name };
        m.SetColor("_BaseColor", color);
        m.SetFloat("_Smoothness", smoothness);
        m.SetFloat("_Metallic", metallic);
        // The default emission is (0,0,0,0), whose max component is 0, so plain materials skip the
        // keyword. Fire and Glow pass values above 1 to get an HDR glow.
        if (emission.maxColorComponent > 0)
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
        }
        return materials[name] = m;
    }

    /// <summary>
    /// Read on every access, so a texture material assigned later is used from the next access on.
    /// </summary>
    public static Material Rust => RustTexture != null ? RustTexture : Plain("MazeRust", new Color(0.13f, 0.07f, 0.045f), 0.15f, 0.1f);
    public static Material Steel => Plain("MazeSteel", new Color(0.11f, 0.11f, 0.12f), 0.5f, 0.6f);
    public static Material Wood => WoodTexture != null ? WoodTexture : Plain("MazeWood", new Color(0.12f, 0.08f, 0.05f), 0.1f);
    public static Material Bone => Plain("MazeBone", new Color(0.46f, 0.43f, 0.36f), 0.15f);
    public static Material Cap => Plain("MazeMushroom", new Color(0.32f, 0.16f, 0.08f), 0.3f);
    public static Material Stem => Plain("MazeStem", new Color(0.5f, 0.48f, 0.42f), 0.15f);
    public static Material Rope => Plain("MazeRope", new Color(0.2f, 0.16f, 0.1f), 0.1f);
    public static Material Puffball => Plain("MazePuffball", new Color(0.42f, 0.4f, 0.3f), 0.2f);
    public static Material Fire => Plain("MazeFire", new Color(1f, 0.5f, 0.15f), 0.2f, 0f, new Color(4.0f, 1.6f, 0.4f));
    public static Material Glow => Plain("MazeGlow", new Color(0.2f, 0.2f, 0.2f), 0.2f, 0f, new Color(2.2f, 0.7f, 0.2f));

    // Real textures to use in place of the flat colours above, if any are assigned.
    public static Material RustTexture { get; set; }
    public static Material WoodTexture { get; set; }

    /// <summary>
    /// Floats in keys are rounded to fixed decimals, so Gear(1.001f, ...) and Gear(1.004f, ...)
    /// both map to "gear1.00/..." and share one mesh. Pendulum and Boulder round to one decimal.
    /// </summary>
    static Mesh Cached(string key, System.Func<Mesh> make)
        => made.TryGetValue(key, out var m) && m != null ? m : made[key] = make();

    // ---- Machinery ----

    // A flat ring of teeth in the XY plane, centred on the origin.
    public static Mesh Gear(float radius, float thickness, int teeth) => Cached(
        $"gear{radius:F2}/{thickness:F2}/{teeth}", () =>
    {
        // Maps an angle and radius to a point in the XY plane at depth z, which is the gear's
        // axis.
        Vector3 Rim(float a, float rr, float z) => new(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, z);

        var b = new Builder();
        float h = thickness * 0.5f;
        // With radius 1, tooth tips reach 1, the gaps between teeth stop at 0.86, and the ring's
        // bore is 0.7.
        float root = radius * 0.86f, inner = radius * 0.7f;
        // Slices alternate tooth and gap. For example, 12 teeth give 24 slices of 15 degrees each,
        // with even slices as teeth.
        int n = teeth * 2;
        for (int s = 0; s < n; s++)
        {
            float a0 = s * Mathf.PI * 2f / n, a1 = (s + 1) * Mathf.PI * 2f / n;
            bool tooth = s % 2 == 0;
            float rr = tooth ? radius : root;
            // Back face, front face, outer band and bore band of the slice. The vertex order of
            // each pair is reversed so that their normals point away from each other.
            b.Quad(Rim(a1, inner, -h), Rim(a1, rr, -h), Rim(a0, rr, -h), Rim(a0, inner, -h));
            b.Quad(Rim(a0, inner, h), Rim(a0, rr, h), Rim(a1, rr, h), Rim(a1, inner, h));
            b.Quad(Rim(a1, rr, -h), Rim(a1, rr, h), Rim(a0, rr, h), Rim(a0, rr, -h));
            b.Quad(Rim(a0, inner, -h), Rim(a0, inner, h), Rim(a1, inner, h), Rim(a1, inner, -h));
            // Only tooth slices need radial walls from root to tip. Gap slices already meet the
            // next tooth's flank at the shared angle.
            if (tooth)
            {
                // The flanks of each tooth.
                b.Quad(Rim(a0, root, -h), Rim(a0, radius, -h), Rim(a0, radius, h), Rim(a0, root, h));
                b.Quad(Rim(a1, root, h), Rim(a1, radius, h), Rim(a1, radius, -h), Rim(a1, root, -h));
            }
        }
        // Six spokes out to the rim, and a hub through the middle.
        for (int s = 0; s < 6; s++)
        {
            var rot = Quaternion.Euler(0, 0, s * 60f);
            // Each spoke is built in its own Builder so that its vertices and normals can be
            // rotated before they are merged into b.
            var small = new Builder();
            small.Box(new Vector3(-radius * 0.07f, 0f, -h * 0.7f), new Vector3(radius * 0.07f, inner, h * 0.7f));
            // The spoke's triangle indices start at 0, so they are shifted by the number of
            // vertices already in b.
            int o = b.v.Count;
            foreach (var p in small.v) b.v.Add(rot * p);
            foreach (var nn in small.n) b.n.Add(rot * nn);
            b.uv.AddRange(small.uv);
            foreach (int i in small.t) b.t.Add(o + i);
        }
        // The hub is 1.3 times the thickness, so it stands out past both faces of the ring.
        b.Box(new Vector3(-radius * 0.16f, -radius * 0.16f, -h * 1.3f),
              new Vector3(radius * 0.16f, radius * 0.16f, h * 1.3f));
        return b.Mesh("Gear");
    });

    // A toothed cutting disc.
    public static Mesh Saw(float radius) => Cached($"saw{radius:F2}", () =>
    {
        Vector3 Rim(float a, float r, float z) => new(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z);

        var b = new Builder();
        // The blade's thickness is fixed at 0.06 whatever the radius. The solid disc stops at 90%
        // of the radius, and only the tooth points reach the full radius.
        float h = 0.03f, rr = radius * 0.9f;
        int n = 28;
        for (int s = 0; s < n; s++)
        {
            float a0 = s * Mathf.PI * 2f / n, a1 = (s + 1) * Mathf.PI * 2f / n;
            // Both faces, so it has a front and a back whichever way it's facing.
            b.Tri(Vector3.back * h, Rim(a1, rr, -h), Rim(a0, rr, -h));
            b.Tri(Vector3.forward * h, Rim(a0, rr, h), Rim(a1, rr, h));
            // Each tooth point sits 30% of the way into its slice at z = 0, so the teeth are
            // raked. It joins the back and front rims with one triangle each.
            b.Tri(Rim(a1, rr, -h), Rim(Mathf.Lerp(a0, a1, 0.3f), radius, 0f), Rim(a0, rr, -h));
            b.Tri(Rim(a0, rr, h), Rim(Mathf.Lerp(a0, a1, 0.3f), radius, 0f), Rim(a1, rr, h));
            // The band along the disc's rim at rr, which fills the edge between the two faces.
            b.Quad(Rim(a0, rr, h), Rim(a0, rr, -h), Rim(a1, rr, -h), Rim(a1, rr, h));
        }
        return b.Mesh("Saw");
    });

    // A staff hanging down from the pivot with a curved blade at its foot.
    public static Mesh Pendulum(float length) => Cached($"pendulum{length:F1}", () =>
    {
        var b = new Builder();
        // The staff runs from the pivot at y = 0 down to y = -length.
        b.Box(new Vector3(-0.07f, -length, -0.07f), new Vector3(0.07f, 0f, 0.07f));
        // The blade is thick along its inner curve and tapers to an edge on the outer one.
        float inner = 1.25f, outer = 1.75f, edge = 0.05f;
        // At the middle of the sweep (a = 0), the inner curve reaches y = -length + 0.1 and the
        // sharp edge reaches y = -length - 0.4.
        var center = new Vector3(0f, -length + 1.35f, 0f);
        // The blade curves in the YZ plane. x spreads the inner curve to ±edge, and the outer
        // curve stays at x = 0, where the two sides meet in an edge.
        Vector3 Blade(float a, float r, float x) => center + new Vector3(x, -Mathf.Cos(a) * r, Mathf.Sin(a) * r);
        for (int s = 0; s < 12; s++)
        {
            // The blade sweeps from -60 to 60 degrees in 12 steps of 10 degrees.
            float a0 = Mathf.Lerp(-60f, 60f, s / 12f) * Mathf.Deg2Rad;
            float a1 = Mathf.Lerp(-60f, 60f, (s + 1) / 12f) * Mathf.Deg2Rad;
            b.Quad(Blade(a0, inner, -edge), Blade(a0, outer, 0f), Blade(a1, outer, 0f), Blade(a1, inner, -edge));
            b.Quad(Blade(a1, inner, edge), Blade(a1, outer, 0f), Blade(a0, outer, 0f), Blade(a0, inner, edge));
            // Only the thick inner curve needs a face of its own, because the outer curve is where
            // the two sides join.
            b.Quad(Blade(a0, inner, edge), Blade(a0, inner, -edge), Blade(a1, inner, -edge), Blade(a1, inner, edge));
        }
        return b.Mesh("Pendulum");
    });

    // An arrow with its head at the origin, pointing forward (+Z).
    public static Mesh Arrow() => Cached("arrow", () =>
    {
        var b = new Builder();
        // The shaft ends at -0.08, inside the head's base at -0.1, so no gap shows between them.
        b.Box(new Vector3(-0.012f, -0.012f, -0.9f), new Vector3(0.012f, 0.012f, -0.08f)); // shaft
        // Head.
        b.Tri(new Vector3(-0.03f, 0f, -0.1f), new Vector3(0f, 0f, 0f), new Vector3(0.03f, 0f, -0.1f));
        b.Tri(new Vector3(0.03f, 0f, -0.1f), new Vector3(0f, 0f, 0f), new Vector3(-0.03f, 0f, -0.1f));
        b.Tri(new Vector3(0f, -0.03f, -0.1f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0.03f, -0.1f));
        b.Tri(new Vector3(0f, 0.03f, -0.1f), new Vector3(0f, 0f, 0f), new Vector3(0f, -0.03f, -0.1f));
        // Fletching.
        b.Quad(new Vector3(0, 0, -0.9f), new Vector3(0, 0.05f, -0.86f), new Vector3(0, 0.05f, -0.72f), new Vector3(0, 0, -0.76f));
        b.Quad(new Vector3(0, 0, -0.76f), new Vector3(0, 0.05f, -0.72f), new Vector3(0, 0.05f, -0.86f), new Vector3(0, 0, -0.9f));
        return b.Mesh("Arrow");
    });

    public static Mesh Boulder(float radius) => Cached($"boulder{radius:F1}", () =>
    {
        // Lathed pole to pole rather than a cube's corners, then knobbed a little so it
        // isn't a marble ball.
        var b = new Builder();
        int rings = 10;
        // The profile is a unit half-circle from the bottom pole (y = -1) to the top pole, with
        // its radius kept at 0.001 or more at the poles.
        var prof = new Vector2[rings + 1];
        for (int r = 0; r <= rings; r++)
        {
            float v = Mathf.PI * r / rings;
            prof[r] = new Vector2(Mathf.Max(0.001f, Mathf.Sin(v)), -Mathf.Cos(v));
        }
        // 10 rings × 14 segments gives 140 quads, or 560 vertices.
        b.Lathe(prof, 14, Vector3.zero);
        for (int i = 0; i < b.v.Count; i++)
        {
            var dir = b.v[i].normalized;
            // The noise is scaled by 0.25 and offset by 0.88, so the surface sits at about 0.88 to
            // 1.13 times the radius. The noise depends only on direction, so duplicated vertices
            // at the same point move together and no cracks open.
            float k = Mathf.PerlinNoise(dir.x * 2.1f + 3f, dir.y * 2.1f + dir.z * 1.3f + 7f) * 0.25f + 0.88f;
            b.v[i] = dir * radius * k;
        }
        var m = b.Mesh("Boulder");
        // The Builder's normals were worked out before the displacement. No vertices are shared,
        // so the recalculated normals stay one per face.
        m.RecalculateNormals();
        return m;
    });

    // ---- Fungus ----

    public static Mesh MushroomStem() => Cached("mushroomstem", () =>
    {
        var b = new Builder();
        // Tapers from 0.03 to 0.02 over a height of 0.2, and both ends are open.
        b.Lathe(new[] { new Vector2(0.03f, 0f), new Vector2(0.025f, 0.12f), new Vector2(0.02f, 0.2f) }, 8, Vector3.zero);
        return b.Mesh("MushroomStem");
    });

    public static Mesh MushroomCap() => Cached("mushroomcap", () =>
    {
        var b = new Builder();
        // Starts at y = 0.18, just below the stem's top at 0.2, flares out to 0.11 and closes to a
        // point at 0.28.
        b.Lathe(new[] {
            new Vector2(0.01f, 0.18f), new Vector2(0.09f, 0.19f), new Vector2(0.11f, 0.22f),
            new Vector2(0.08f, 0.26f), new Vector2(0.001f, 0.28f) }, 10, Vector3.zero);
        return b.Mesh("MushroomCap");
    });

    public static Mesh Puffballs() => Cached("puffballs", () =>
    {
        var b = new Builder();
        // Each tuple is an x offset, a z offset and a radius. Each lump is a closed lathe whose
        // profile ends are pinched to 0.001.
        foreach (var (ox, oz, r) in new[] { (0f, 0f, 0.16f), (0.2f, 0.08f, 0.11f), (-0.15f, 0.14f, 0.09f),
            (0.05f, -0.2f, 0.12f), (-0.18f, -0.12f, 0.07f) })
            b.Lathe(new[] { new Vector2(0.001f, 0f), new Vector2(r * 0.8f, r * 0.2f), new Vector2(r, r * 0.7f),
                new Vector2(r * 0.6f, r * 1.25f), new Vector2(0.001f, r * 1.4f) }, 10, new Vector3(ox, 0, oz));
        return b.Mesh("Puffballs");
    });

    // ---- Relics ----

    public static Mesh Skull() => Cached("skull", () =>
    {
        var b = new Builder();
        // A lathed cranium shifted back 0.02 on z, with boxes added in front for the jaw.
        b.Lathe(new[] { new Vector2(0.001f, 0.02f), new Vector2(0.075f, 0.05f), new Vector2(0.085f, 0.11f),
            new Vector2(0.06f, 0.17f), new Vector2(0.001f, 0.19f) }, 12, new Vector3(0, 0, -0.02f));
        b.Box(new Vector3(-0.055f, 0f, 0.03f), new Vector3(0.055f, 0.09f, 0.10f)); // jaw
        b.Box(new Vector3(-0.045f, -0.035f, 0.02f), new Vector3(0.045f, 0.005f, 0.095f));
        return b.Mesh("Skull");
    });

    public static Mesh LongBone() => Cached("bone", () =>
    {
        var b = new Builder();
        // A thin shaft along X. The end boxes overlap it by 0.01 and stand taller and wider to
        // form the knuckles.
        b.Box(new Vector3(-0.18f, 0f, -0.015f), new Vector3(0.18f, 0.03f, 0.015f));
        b.Box(new Vector3(-0.21f, 0f, -0.035f), new Vector3(-0.17f, 0.045f, 0.035f));
        b.Box(new Vector3(0.17f, 0f, -0.035f), new Vector3(0.21f, 0.045f, 0.035f));
        return b.Mesh("Bone");
    });

    public static Mesh Box(Vector3 min, Vector3 max) => Cached($"box{min}{max}", () =>
    {
        var b = new Builder();
        b.Box(min, max);
        return b.Mesh("Box");
    });

    // A thick arc in the horizontal plane, angles in degrees.
    public static Mesh Arc(float a0, float a1, float r, float thickness, float height)
        => Cached($"arc{a0}/{a1}/{r}/{thickness}/{height}", () =>
    {
        // The arc lies in the XZ plane and rises along +Y up to height.
        Vector3 Ring(float a, float rr, float y) => new(Mathf.Cos(a) * rr, y, Mathf.Sin(a) * rr);

        var b = new Builder();
        // About one segment per 10 degrees, and never fewer than 2. For example, 0 to 45 degrees
        // gives ceil(4.5) = 5 segments of 9 degrees.
        int segs = Mathf.Max(2, Mathf.CeilToInt((a1 - a0) / 10f));
        // The thickness is centred on r, so the wall spans r ± thickness/2.
        float ri = r - thickness * 0.5f, ro = r + thickness * 0.5f;
        for (int s = 0; s < segs; s++)
        {
            float t0 = Mathf.Lerp(a0, a1, s / (float)segs) * Mathf.Deg2Rad;
            float t1 = Mathf.Lerp(a0, a1, (s + 1) / (float)segs) * Mathf.Deg2Rad;
            // Outer, inner and top faces.
            b.Quad(Ring(t0, ro, 0), Ring(t0, ro, height), Ring(t1, ro, height), Ring(t1, ro, 0));
            b.Quad(Ring(t1, ri, 0), Ring(t1, ri, height), Ring(t0, ri, height), Ring(t0, ri, 0));
            b.Quad(Ring(t0, ri, height), Ring(t1, ri, height), Ring(t1, ro, height), Ring(t0, ro, height));
        }
        // Ends capped.
        foreach (float end in new[] { a0 * Mathf.Deg2Rad, a1 * Mathf.Deg2Rad })
        {
            Vector3 AtEnd(float rr, float y) => new(Mathf.Cos(end) * rr, y, Mathf.Sin(end) * rr);
            // Each end cap is emitted with both windings, so it shows from either side.
            b.Quad(AtEnd(ri, 0), AtEnd(ri, height), AtEnd(ro, height), AtEnd(ro, 0));
            b.Quad(AtEnd(ro, 0), AtEnd(ro, height), AtEnd(ri, height), AtEnd(ri, 0));
        }
        return b.Mesh("Arc");
    });

    // Collects vertices, normals, UVs and triangles and turns them into a mesh.
    class Builder
    {
        /// <summary>
        /// v, n and uv stay index-aligned, one entry per vertex, and each entry in t is an index
        /// into v.
        /// </summary>
        public readonly List<Vector3> v = new(), n = new();
        public readonly List<Vector2> uv = new();
        public readonly List<int> t = new();

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Uses one face normal from the first three corners, so the four corners are assumed
            // to lie in a plane.
            var nm = Vector3.Cross(b - a, c - a).normalized;
            int i = v.Count;
            v.AddRange(new[] { a, b, c, d });
            for (int k = 0; k < 4; k++) n.Add(nm);
            uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            // Splits the quad into the triangles a-b-c and a-c-d.
            t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        public void Tri(Vector3 a, Vector3 b, Vector3 c)
        {
            var nm = Vector3.Cross(b - a, c - a).normalized;
            int i = v.Count;
            v.AddRange(new[] { a, b, c });
            for (int k = 0; k < 3; k++) n.Add(nm);
            uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 1) });
            t.AddRange(new[] { i, i + 1, i + 2 });
        }

        public void Box(Vector3 min, Vector3 max)
        {
            var a = min; var b = max;
            var c = new Vector3(max.x, min.y, min.z);
            var d = new Vector3(min.x, max.y, min.z);
            var e = new Vector3(min.x, min.y, max.z);
            var f = new Vector3(max.x, max.y, min.z);
            var g = new Vector3(max.x, min.y, max.z);
            var h = new Vector3(min.x, max.y, max.z);
            // Each face's corner order gives an outward normal. For example, the z = min face
            // a-d-f-c yields a normal of (0, 0, -1).
            Quad(a, d, f, c); Quad(g, b, h, e); Quad(e, h, d, a);
            Quad(c, f, b, g); Quad(d, h, b, f); Quad(a, c, g, e);
        }

        // Revolves a 2D profile (x = radius, y = height) about a vertical axis.
        public void Lathe(Vector2[] profile, int segments, Vector3 center)
        {
            Vector3 P(Vector2 p, float a)
                => center + new Vector3(Mathf.Cos(a) * p.x, p.y, Mathf.Sin(a) * p.x);
            // A profile of k points gives (k - 1) × segments quads.
            for (int s = 0; s < segments; s++)
            {
                float a0 = s * Mathf.PI * 2f / segments;
                float a1 = (s + 1) * Mathf.PI * 2f / segments;
                for (int r = 0; r + 1 < profile.Length; r++)
                    Quad(P(profile[r], a0), P(profile[r + 1], a0), P(profile[r + 1], a1), P(profile[r], a1));
            }
        }

        public Mesh Mesh(string name)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            // Sets the bounds from the finished vertices, which camera culling uses.
            m.RecalculateBounds();
            return m;
        }
    }

    public static GameObject Spawn(string name, Mesh mesh, Material material, Transform parent,
        Vector3 position, Quaternion rotation, float scale = 1f)
    {
        var o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        // Because worldPositionStays is false, the object starts at its parent's origin. The next
        // line then sets position and rotation in world space, not relative to the parent.
        o.transform.SetParent(parent, false);
        o.transform.SetPositionAndRotation(position, rotation);
        o.transform.localScale = Vector3.one * scale;
        // The shared mesh and material are assigned, not copied, so a change to either shows on
        // every object spawned with it.
        o.GetComponent<MeshFilter>().sharedMesh = mesh;
        o.GetComponent<MeshRenderer>().sharedMaterial = material;
        return o;
    }
}
