/*
 * Builds Unity sprites at runtime from procedural alpha, all white or black with the shape carried
 * in the alpha channel. Make samples an alpha function at the pixel centers of a 128×128 texture.
 * The sketch methods instead turn UV polylines into a list of round dabs through Scribble, then
 * Stamp rasterizes those dabs. ScopeMask fills its own 1024×1024 texture directly. Each sketch
 * seeds its own System.Random, so repeated calls give the same drawing. WaveSpan and BarSpan
 * report where parts of those drawings sit in UV.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runtime generated UI textures: simple soft-edged shapes, and hand-drawn
/// sketches made of wobbly scribbles with a fixed seed.
/// </summary>
public static class UiSprites
{
    /// <summary>
    /// Edge length of every Make texture; the shape functions hard-code 64 as its center.
    /// </summary>
    const int Size = 128;
    const int SketchSize = 256;

    public static Sprite Circle(float width)
    {
        // Clamp01(radius - distance + 0.5) gives a one-pixel antialiased rim: full alpha at
        // distance 62.5, half at 63, clear at 63.5. A positive width cuts a hole of radius
        // radius*(1-width). For example, width 0.25 gives an inner edge at 47.25, so a pixel at
        // distance 40 is clear; width 0 or less leaves a solid disc.
        var radius = 63f;
        return Make((x, y) =>
        {
            var distance = Vector2.Distance(new Vector2(x, y), Vector2.one * 64);
            var alpha = Mathf.Clamp01(radius - distance + 0.5f);
            if (width > 0) alpha *= Mathf.Clamp01(distance - radius * (1 - width) + 0.5f);
            return alpha;
        });
    }

    public static Sprite Crescent()
    {
        var radius = 53.76f;
        var center = Vector2.one * 64;
        // The bite circle sits at (112.64, 92.16), up and to the right. The mask clears everything
        // within 0.92·radius of that point, so only a crescent of the main disc remains.
        var bite = center + new Vector2(0.38f, 0.22f) * Size;
        return Make((x, y) =>
        {
            var p = new Vector2(x, y);
            var lens = Mathf.Clamp01(radius - Vector2.Distance(p, center) + 0.5f);
            var mask = Mathf.Clamp01(Vector2.Distance(p, bite) - radius * 0.92f + 0.5f);
            return lens * mask;
        });
    }

    /// <summary>Opaque toward the corners, clear in the middle.</summary>
    public static Sprite Vignette()
    {
        return Make((x, y) =>
        {
            // ax and ay run from 0 at the center to 1 at each edge. The fourth-power norm t traces
            // rounded-square contours, so the darkening follows the frame. t is 1 at edge
            // midpoints, which gives about 0.97 alpha, and about 1.19 at the corners, which is
            // fully opaque; t of 0.55 or less is clear.
            var ax = Mathf.Abs(x / Size * 2 - 1);
            var ay = Mathf.Abs(y / Size * 2 - 1);
            var t = Mathf.Pow(Mathf.Pow(ax, 4) + Mathf.Pow(ay, 4), 0.25f);
            return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.55f, 1.05f, t));
        });
    }

    /// <summary>White disc that fades to the edge.</summary>
    public static Sprite Soft()
    {
        return Make((x, y) =>
        {
            // d is 0 at the center and 1 at the edge midpoints; SmoothStep clamps, so the corners
            // are clear. Squaring the smoothstep tightens the glow: at d = 0.5 alpha is 0.25, not
            // 0.5.
            var d = Vector2.Distance(new Vector2(x, y), Vector2.one * 64) / 64;
            return Mathf.SmoothStep(0, 1, 1 - d) * Mathf.SmoothStep(0, 1, 1 - d);
        });
    }

    /// <summary>Signal broadcast: a speaker block with its waves, normalized 0..1.</summary>
    const float WaveSpread = 50f;
    /// <summary>
    /// Stroke width in pixels for the wave arcs. WaveSpan divides it by SketchSize to express it in
    /// UV.
    /// </summary>
    const float WaveWidth = 10f;
    /// <summary>
    /// Pixel size of the bar sketches, which are passed to Scribble as BarSize so their UV maps
    /// onto this wide canvas.
    /// </summary>
    const int BarWidth = 512;
    const int BarHeight = 96;

    public static Sprite SketchSpeaker()
    {
        var random = new System.Random(3);
        var stamps = new List<Vector4>();
        // Speaker body outline; the last point stops just past the first so the outline closes
        // with a slight overlap.
        Scribble(stamps, new Vector2[]
        {
            new Vector2(0.14f, 0.40f), new Vector2(0.28f, 0.40f), new Vector2(0.50f, 0.20f),
            new Vector2(0.50f, 0.80f), new Vector2(0.28f, 0.60f), new Vector2(0.14f, 0.60f),
            new Vector2(0.14f, 0.39f),
        }, 7, random);
        Scribble(stamps, new Vector2[] { new Vector2(0.28f, 0.41f), new Vector2(0.28f, 0.59f) }, 5, random);
        return Stamp(SketchSize, SketchSize, stamps);
    }

    public static Sprite SketchWaves(int wave)
    {
        // The seed depends on wave, so each single-arc sprite wobbles differently from the others
        // and from the all-arcs version.
        var random = new System.Random(11 + wave);
        var stamps = new List<Vector4>();
        for (var index = 0; index < 4; index++)
        {
            // A negative wave draws all four arcs, and 0 to 3 draws just that arc. 4 or more
            // matches no index and gives a fully transparent sprite.
            if (wave >= 0 && index != wave) continue;
            var radius = WaveRadius(index);
            var points = new List<Vector2>();
            for (var step = 0; step <= 24; step++)
            {
                // Twenty-five points sweep ±50° around Mouth with cosine along x, so every arc
                // opens to the right of the speaker.
                var angle = Mathf.Lerp(-WaveSpread, WaveSpread, step / 24f) * Mathf.Deg2Rad;
                points.Add(Mouth + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
            }
            Scribble(stamps, points, WaveWidth, random);
        }
        return Stamp(SketchSize, SketchSize, stamps);
    }

    public static Vector2 WaveSpan(int wave)
    {
        // Half the arc's vertical reach plus the full stroke width in UV. For wave 0: 0.12·sin 50°
        // ≈ 0.092, plus 10/256 ≈ 0.039, gives half ≈ 0.131 and a span of about 0.369 to 0.631.
        var half = WaveRadius(wave) * Mathf.Sin(WaveSpread * Mathf.Deg2Rad) + WaveWidth / SketchSize;
        return new Vector2(Mouth.y - half, Mouth.y + half);
    }

    /// <summary>
    /// Radii 0.12, 0.215, 0.31 and 0.405 UV for waves 0 through 3.
    /// </summary>
    static float WaveRadius(int wave) { return 0.12f + wave * 0.095f; }

    /// <summary>A hand-drawn cross.</summary>
    public static Sprite SketchCross()
    {
        var random = new System.Random(5);
        var stamps = new List<Vector4>();
        Scribble(stamps, new Vector2[] { new Vector2(0.62f, 0.36f), new Vector2(0.88f, 0.64f) }, 8, random);
        Scribble(stamps, new Vector2[] { new Vector2(0.62f, 0.64f), new Vector2(0.88f, 0.36f) }, 8, random);
        return Stamp(SketchSize, SketchSize, stamps);
    }

    /// <summary>A hand-drawn heart.</summary>
    public static Sprite SketchHeart()
    {
        var random = new System.Random(17);
        var stamps = new List<Vector4>();
        var points = new List<Vector2>();
        // The standard parametric heart: x spans ±16 and y runs from −17 at the point to about 12.
        // Dividing by 40 fits it into roughly ±0.4 UV around (0.5, 0.54). Since t = 0 and t = 2π
        // coincide, the 73 points form a closed loop.
        for (var step = 0; step <= 72; step++)
        {
            var t = step / 72f * Mathf.PI * 2;
            var x = 16 * Mathf.Pow(Mathf.Sin(t), 3);
            var y = 13 * Mathf.Cos(t) - 5 * Mathf.Cos(2 * t) - 2 * Mathf.Cos(3 * t) - Mathf.Cos(4 * t);
            points.Add(new Vector2(0.5f + x / 40f, 0.54f + y / 40f));
        }
        Scribble(stamps, points, 9, random);
        return Stamp(SketchSize, SketchSize, stamps);
    }

    /// <summary>Power bar: an hand-drawn rectangle and a fill of vertical strokes, in bar UV.</summary>
    static Vector2 BarSize { get { return new Vector2(BarWidth, BarHeight); } }

    public static Sprite SketchBar()
    {
        var random = new System.Random(23);
        var stamps = new List<Vector4>();
        // Top and bottom strokes, then left and right strokes; the short overshoot at each corner
        // reads as hand drawn.
        Scribble(stamps, new Vector2[]
            { new Vector2(0.015f, 0.79f), new Vector2(0.50f, 0.81f), new Vector2(0.985f, 0.78f) }, 7, random, BarSize);
        Scribble(stamps, new Vector2[]
            { new Vector2(0.020f, 0.20f), new Vector2(0.50f, 0.19f), new Vector2(0.980f, 0.22f) }, 7, random, BarSize);
        Scribble(stamps, new Vector2[] { new Vector2(0.035f, 0.90f), new Vector2(0.030f, 0.10f) }, 7, random, BarSize);
        Scribble(stamps, new Vector2[] { new Vector2(0.968f, 0.88f), new Vector2(0.972f, 0.12f) }, 7, random, BarSize);
        return Stamp(BarWidth, BarHeight, stamps);
    }

    public static Sprite SketchBarFill()
    {
        var random = new System.Random(29);
        var stamps = new List<Vector4>();
        // About 34 slanted strokes, 0.027 UV (about 14 px) apart, each leaning right by 0.035. The
        // exact count depends on float accumulation of x.
        for (var x = 0.045f; x < 0.94f; x += 0.027f)
            Scribble(stamps, new Vector2[] { new Vector2(x, 0.28f), new Vector2(x + 0.035f, 0.72f) }, 5.5f, random, BarSize);
        return Stamp(BarWidth, BarHeight, stamps);
    }

    /// <summary>How far along the fill is over, in bar UV.</summary>
    public static Vector2 BarSpan { get { return new Vector2(0.04f, 0.975f); } }

    /// <summary>Two overlapping frames: a square with the corner of another behind it.</summary>
    public static Sprite SketchDejaVu()
    {
        var random = new System.Random(31);
        var stamps = new List<Vector4>();
        Scribble(stamps, new Vector2[]
        {
            new Vector2(0.16f, 0.18f), new Vector2(0.66f, 0.17f), new Vector2(0.67f, 0.67f),
            new Vector2(0.17f, 0.68f), new Vector2(0.16f, 0.16f),
        }, 11, random);
        Scribble(stamps, new Vector2[] { new Vector2(0.48f, 0.84f), new Vector2(0.84f, 0.85f), new Vector2(0.83f, 0.33f) }, 8, random);
        Scribble(stamps, new Vector2[] { new Vector2(0.33f, 0.84f), new Vector2(0.33f, 0.74f) }, 8, random);
        return Stamp(SketchSize, SketchSize, stamps);
    }

    /// <summary>A hand-drawn skull.</summary>
    public static Sprite SketchSkull()
    {
        var random = new System.Random(41);
        var stamps = new List<Vector4>();
        var dome = new List<Vector2>();
        for (var step = 0; step <= 60; step++)
        {
            // The angle sweeps −45° to 225°, an arc over the top that leaves the bottom open. It
            // ends near (0.274, 0.348), from where the next point drops to the jaw corner.
            var angle = Mathf.Lerp(-0.25f, 1.25f, step / 60f) * Mathf.PI;
            dome.Add(new Vector2(0.5f + Mathf.Cos(angle) * 0.32f, 0.56f + Mathf.Sin(angle) * 0.30f));
        }
        dome.Add(new Vector2(0.36f, 0.24f));
        Scribble(stamps, dome, 11, random);
        // Right cheek, joining the dome's start near (0.726, 0.348) to the jaw.
        Scribble(stamps, new Vector2[] { new Vector2(0.73f, 0.36f), new Vector2(0.64f, 0.24f) }, 11, random);
        Scribble(stamps, new Vector2[] { new Vector2(0.34f, 0.24f), new Vector2(0.36f, 0.12f), new Vector2(0.64f, 0.12f), new Vector2(0.66f, 0.24f), new Vector2(0.34f, 0.24f) }, 9, random);
        // Teeth at x = 0.43, 0.50 and 0.57; the next value, 0.64, fails the bound.
        for (var x = 0.43f; x < 0.6f; x += 0.07f)
            Scribble(stamps, new Vector2[] { new Vector2(x, 0.24f), new Vector2(x, 0.13f) }, 6, random);
        // Two dark eye sockets, drawn as rings of scribble.
        foreach (var center in new[] { 0.38f, 0.62f })
        {
            var eye = new List<Vector2>();
            for (var step = 0; step <= 30; step++)
            {
                // 2.2π is 1.1 turns, so each ring passes its start again and leaves no gap.
                var angle = step / 30f * Mathf.PI * 2.2f;
                eye.Add(new Vector2(center + Mathf.Cos(angle) * 0.075f, 0.5f + Mathf.Sin(angle) * 0.065f));
            }
            Scribble(stamps, eye, 12, random);
        }
        Scribble(stamps, new Vector2[] { new Vector2(0.5f, 0.40f), new Vector2(0.46f, 0.31f), new Vector2(0.54f, 0.31f), new Vector2(0.5f, 0.40f) }, 7, random);
        return Stamp(SketchSize, SketchSize, stamps);
    }

    /// <summary>High resolution so the drawn edge stays crisp at any screen size.</summary>
    const int MaskSize = 1024;

    /// <summary>Dark outside a scope circle, with a crosshair.</summary>
    public static Sprite ScopeMask()
    {
        var pixels = new Color32[MaskSize * MaskSize];
        // Radius leaves a two-pixel margin inside the texture edge.
        const float radius = MaskSize / 2f - 2;
        const float center = MaskSize / 2f;
        for (var y = 0; y < MaskSize; y++)
            for (var x = 0; x < MaskSize; x++)
            {
                var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), Vector2.one * center) / radius;
                // Clear within 0.86 of the radius, ramping to opaque at the rim; beyond the rim,
                // including the corners, it is fully dark. The 0.7 power lifts the ramp: at 0.93
                // it is 0.5^0.7 ≈ 0.62.
                var alpha = Mathf.Pow(
                    Mathf.Clamp01((distance - 0.86f) / 0.14f), 0.7f);
                var horizontal = Mathf.Abs(x + 0.5f - center);
                var vertical = Mathf.Abs(y + 0.5f - center);
                // The crosshair lines have a half-thickness of 5 px outside 0.32 of the radius and
                // 2 px nearer the center. The line is capped at 0.9 alpha.
                var thickness = distance > 0.32f ? 5f : 2f;
                var cross = Mathf.Max(Mathf.Clamp01(thickness + 0.5f - horizontal), Mathf.Clamp01(thickness + 0.5f - vertical));
                alpha = Mathf.Max(alpha, cross * 0.9f);
                pixels[y * MaskSize + x] = new Color32(0, 0, 0, (byte)(alpha * 255));
            }
        var texture = new Texture2D(MaskSize, MaskSize, TextureFormat.RGBA32, true);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixels32(pixels);
        // Builds mipmaps, then drops the CPU copy, so the texture can no longer be read or written
        // from script.
        texture.Apply(true, true);
        return Sprite.Create(texture, new Rect(0, 0, MaskSize, MaskSize), Vector2.one * 0.5f);
    }

    /// <summary>A hand-drawn spiral, wound outward from the middle.</summary>
    public static Sprite SketchSpiral()
    {
        var random = new System.Random(37);
        var stamps = new List<Vector4>();
        var points = new List<Vector2>();
        const int steps = 120;
        const float turns = 2.6f;
        for (var step = 0; step <= steps; step++)
        {
            var t = step / (float)steps;
            var angle = t * Mathf.PI * 2 * turns;
            // The radius grows linearly from 0.04 to 0.40 over 2.6 turns, so the turns are evenly
            // spaced.
            var radius = Mathf.Lerp(0.04f, 0.40f, t);
            points.Add(new Vector2(0.5f + Mathf.Cos(angle) * radius, 0.5f + Mathf.Sin(angle) * radius));
        }
        Scribble(stamps, points, 9, random);
        return Stamp(SketchSize, SketchSize, stamps);
    }

    /// <summary>
    /// Wiggly line through <paramref name="points"/> in UV space: sine sway plus slow
    /// drift, varying in width and tapering at both ends.
    /// </summary>
    static void Scribble(List<Vector4> stamps, IList<Vector2> points, float width, System.Random random)
    {
        // Square SketchSize canvas, so UV 0 to 1 maps to 0 to 256 px.
        Scribble(stamps, points, width, random, Vector2.one * SketchSize);
    }

    /// <summary>
    /// Each stamp is (x px, y px, radius px, strength). The first pass measures the polyline's
    /// length in pixels; the second walks each segment in steps of about one pixel, with along as
    /// the fraction walked. Every call draws two random values, so reordering Scribble calls in a
    /// sketch changes the wobble of later strokes. Fewer than two points add no stamps.
    /// </summary>
    static void Scribble(List<Vector4> stamps, IList<Vector2> points, float width, System.Random random, Vector2 size)
    {
        var phase = (float)random.NextDouble() * 6.28f;
        var drift = (float)random.NextDouble() * 6.28f;
        float total = 0;
        for (var index = 1; index < points.Count; index++)
            total += Vector2.Distance(Vector2.Scale(points[index - 1], size), Vector2.Scale(points[index], size));
        float walked = 0;
        for (var index = 1; index < points.Count; index++)
        {
            var a = Vector2.Scale(points[index - 1], size);
            var b = Vector2.Scale(points[index], size);
            var normal = new Vector2(a.y - b.y, b.x - a.x).normalized;
            // Each segment's end point is stamped as the next segment's first step; the polyline's
            // final point gets no stamp of its own.
            var steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b)));
            for (var step = 0; step < steps; step++)
            {
                float along = walked / total;
                var point = Vector2.Lerp(a, b, step / (float)steps)
                    + normal * (Mathf.Sin(along * 9 + phase) * 1.2f + Mathf.Sin(along * 23 + drift) * 0.6f);
                float taper = Mathf.Min(1, Mathf.Min(along * 10, (1 - along) * 10));
                // The taper ramps over the first and last 10% of the length. For example, width 8
                // at along 0.05 gives taper 0.5, a radius of 4·(0.8 to 1.0)·0.75, about 2.4 to 3
                // px, and strength 0.8.
                var stamp = width * 0.5f * (0.8f + 0.2f * Mathf.Sin(along * 13 + drift)) * Mathf.Lerp(0.5f, 1, taper);
                stamps.Add(new Vector4(point.x, point.y, stamp, Mathf.Lerp(0.6f, 1f, taper)));
                walked += Vector2.Distance(a, b) / steps;
            }
        }
    }

    /// <summary>
    /// Stamps combine by maximum, not sum, so overlapping dabs do not build up
    /// darker spots along the line.
    /// </summary>
    static Sprite Stamp(int width, int height, List<Vector4> stamps)
    {
        var coverage = new float[width * height];
        foreach (var stamp in stamps)
        {
            // Pixels within radius + 1 of the dab, clipped to the texture, so dabs near or past an
            // edge are cut off rather than wrapped.
            var lo = Mathf.Max(0, Mathf.FloorToInt(stamp.x - stamp.z - 1));
            var hi = Mathf.Min(width - 1, Mathf.CeilToInt(stamp.x + stamp.z + 1));
            var bottom = Mathf.Max(0, Mathf.FloorToInt(stamp.y - stamp.z - 1));
            var top = Mathf.Min(height - 1, Mathf.CeilToInt(stamp.y + stamp.z + 1));
            for (var y = bottom; y <= top; y++)
                for (var x = lo; x <= hi; x++)
                {
                    var distance = Mathf.Sqrt((x + 0.5f - stamp.x) * (x + 0.5f - stamp.x) + (y + 0.5f - stamp.y) * (y + 0.5f - stamp.y));
                    // The same half-pixel rim as Circle, scaled by the stamp's strength.
                    var alpha = Mathf.Clamp01(stamp.z - distance + 0.5f) * stamp.w;
                    if (alpha > coverage[y * width + x]) coverage[y * width + x] = alpha;
                }
        }
        var pixels = new Color32[width * height];
        for (var index = 0; index < pixels.Length; index++)
            pixels[index] = new Color32(255, 255, 255, (byte)(coverage[index] * 255));
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, true);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixels32(pixels);
        // Default Apply updates the mipmaps and leaves the texture readable.
        texture.Apply();
        return Sprite.Create(texture, new Rect(0, 0, width, height), Vector2.one * 0.5f, 100);
    }

    /// <summary>
    /// Samples at pixel centers; every alpha function here keeps its result in 0 to 1 before the
    /// byte conversion.
    /// </summary>
    static Sprite Make(Func<float, float, float> alphaAt)
    {
        var pixels = new Color32[Size * Size];
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
                pixels[y * Size + x] = new Color32(255, 255, 255, (byte)(alphaAt(x + 0.5f, y + 0.5f) * 255));

        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixels32(pixels);
        // No mipmaps, and the CPU copy is released after upload.
        texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0, 0, Size, Size), Vector2.one * 0.5f);
    }

    /// <summary>
    /// Center of every wave arc, shared by SketchWaves and WaveSpan so the reported span matches
    /// the drawing.
    /// </summary>
    static readonly Vector2 Mouth = new Vector2(0.5f, 0.5f);
}
