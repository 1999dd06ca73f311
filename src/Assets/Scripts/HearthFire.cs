/*
 * Builds four child particle emitters in code (flames, a smaller "licks" layer, a glow and sparks)
 * and then drives them every frame from one smoothed fuel value. The same value also drives an
 * authored smoke system, a light, two looping sounds and a bed of ember logs. Show sets the target
 * fuel. Update eases the displayed amount towards it, derives Height and Radius, and hands these
 * to Size, Smoke, Light, Sound and Bed, which all read the shared shown, flare and outFor state.
 * Land adds to a decaying flare that briefly swells everything, and it emits from the spark system
 * created in Awake, so Awake must have run first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The hub hearth, all puppetry and no combustion simulation. It has flipbook flames and licks sized
/// by the fuel shown, a soft glow billboard under them, and sparks. It also drives the smoke plume,
/// a flickering light, crackle and roar loops, and a bed of glowing logs that grows with the fuel.
/// </summary>
public class HearthFire : MonoBehaviour
{
    [SerializeField] private Material flameMaterial;
    [SerializeField] private Material glowMaterial;
    [SerializeField] private Material sparkMaterial;
    [SerializeField] private Material smokeMaterial;
    [SerializeField] private Material emberMaterial;
    /// <summary>
    /// Side length of the square flipbook grid; 8 gives 64 frames. A value of 1 or less leaves
    /// texture-sheet animation off.
    /// </summary>
    [SerializeField] private int flipbookTiles = 8;
    [SerializeField] private ParticleSystem smoke;
    /// <summary>
    /// Each non-null system listed here is stopped, cleared and has its emission disabled in Awake,
    /// so only the systems built here and the smoke show.
    /// </summary>
    [SerializeField] private ParticleSystem[] retired;
    [SerializeField] private Light fireLight;
    [SerializeField] private AudioSource crackle;
    [SerializeField] private AudioClip crackleClip;
    [SerializeField] private AudioClip roarClip;
    [SerializeField] private AudioClip outClip;
    /// <summary>
    /// One of these clips plays at random on every Land; a flare clip plays only on the landing
    /// that brings flare into the range from 4 up to but not including 5.
    /// </summary>
    [SerializeField] private AudioClip[] logClips;
    [SerializeField] private AudioClip[] flareClips;

    private ParticleSystem flames, licks, glow, sparks;
    private AudioSource roar;
    private MaterialPropertyBlock block;
    /// <summary>
    /// shown is the displayed fuel easing towards target. flare runs from 0 to 8 and decays at 1.4
    /// per second. seed offsets every Perlin lookup so separate hearths don't flicker in step.
    /// </summary>
    private float shown, target, flare, seed;
    /// <summary>
    /// Because the out clip only plays when outFor is exactly 0, starting at 999 means a hearth
    /// that starts unlit plays no out sound, and its smoke, light and ember fades are already
    /// finished.
    /// </summary>
    private float lightBase = 2f, lightRange = 8f, outFor = 999f;   // out for "ever" at start
    private Vector3 smokeHome;
    private float smokeRate = 7f, smokeSize = 1f;       // the stock puff's settings, as captured
    /// <summary>
    /// Each ember log's renderer with its own noise offset. The list only grows; logs beyond the
    /// current count are deactivated, not destroyed.
    /// </summary>
    private readonly List<(Renderer r, float off)> bed = new();
    private Mesh logMesh;

    public float Height { get; private set; }
    /// <summary>
    /// Radius never drops below 0.3, even when out, so smoke and sound distances keep a floor.
    /// </summary>
    public float Radius { get; private set; } = 0.3f;

    private void Awake()
    {
        seed = Random.value * 100f;
        block = new MaterialPropertyBlock();

        foreach (ParticleSystem r in retired)
        {
            if (r != null)
            {
                r.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule e = r.emission;
                e.enabled = false;
            }
        }

        if (fireLight != null)
        {
            // The inspector values act as bases, raised to at least 1.5 intensity and 7 range,
            // which the light code later scales up and down.
            lightBase = Mathf.Max(fireLight.intensity, 1.5f);
            lightRange = Mathf.Max(fireLight.range, 7f);
            if (fireLight.TryGetComponent(out LightFlicker f))
            {
                lightBase = Mathf.Max(lightBase, 1.5f);
                // Light() rewrites intensity, range, colour and position every frame, so the
                // LightFlicker on the light is switched off and this component drives it alone.
                f.enabled = false;
            }
        }
        if (smoke != null)
        {
            smokeHome = smoke.transform.position;
            // Smoke() later scales these captured values instead of replacing them, so the
            // authored look is kept at the middle of the range.
            smokeRate = smoke.emission.rateOverTime.constant;           // the settings it was authored with,
            smokeSize = smoke.main.startSizeMultiplier;                 // captured not invented
            if (smokeMaterial != null)
            {
                smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial = smokeMaterial;
                // The smoke only gets the flipbook at 20 fps when a replacement material is
                // assigned.
                Flipbook(smoke, 20f);
            }
        }

        if (crackle != null)
        {
            if (crackleClip != null) { crackle.clip = crackleClip; }
            crackle.loop = true;
            if (!crackle.isPlaying) { crackle.Play(); }

            // The roar exists only when there is a crackle source, so Sound's single check on
            // crackle also covers the roar.
            roar = gameObject.AddComponent<AudioSource>();  // same mixer group as the crackle
            roar.clip = roarClip;
            roar.loop = true;
            roar.spatialBlend = 1f;
            roar.rolloffMode = AudioRolloffMode.Logarithmic;
            roar.dopplerLevel = 0;
            // Starts silent; Sound raises it only for large fires.
            roar.volume = 0f;
            roar.outputAudioMixerGroup = crackle.outputAudioMixerGroup;
            // A random start point keeps the loop from always opening at the same spot.
            if (roarClip != null) { roar.time = Random.Range(0f, roarClip.length); roar.Play(); }
        }

        flames = Flames("Flames", 1f);
        // Same flame setup at 0.45 scale: weaker noise, smaller particles, shorter life, a wider
        // emitter and 1.5 times the birth rate (see Size).
        licks = Flames("Licks", 0.45f);
        glow = Glow();
        sparks = Sparks();
        // One mesh shared by every bed log.
        logMesh = Firewood.LogMesh(0.55f, 23);
    }

    /// <summary>Sets the fuel the fire moves towards; negative values count as none.</summary>
    public void Show(float fuel) { target = Mathf.Max(0f, fuel); }

    // Each log's landing is a small burst of sparks and a thud.
    public void Land() { flare = Mathf.Min(flare + 1f, 8f); sparks.Emit(18 + Mathf.RoundToInt(6f * Mathf.Sqrt(shown + 1))); Play(logClips, 0.9f); if (flare >= 4 && flare < 5) { Play(flareClips, 1f); } }


    private void Update()
    {
        float dt = Time.deltaTime;
        // Growing chases the target at a fixed rate; dying down is an exponential lag.
        shown = target > shown ? Mathf.MoveTowards(shown, target, dt * (1.2f + shown * 0.6f))
                               : Mathf.Lerp(shown, target, 1f - Mathf.Exp(-dt / 2.5f));
        // The exponential decay never reaches exactly 0, so without this snap burning would stay
        // true forever once the target is zero. For example, from 1 it takes about 2.5·ln(100) ≈
        // 11.5 s to fall below 0.01.
        if (shown < 0.01f && target <= 0f) { shown = 0f; }
        flare = Mathf.Max(0f, flare - dt * 1.4f);
        bool burning = shown > 0f;
        // outFor is held at 0 while burning. The first unlit frame then sees 0, plays the out clip
        // and starts counting, so the clip cannot repeat until the fire relights.
        if (burning) { outFor = 0f; }
        else
        {
            if (outFor == 0f) { Play(outClip == null ? null : new[] { outClip }, 0.8f); }   // exactly once
            outFor += dt;
        }
        // The flare adds 6% per unit to the effective fuel, e.g. shown 4 with flare 2 gives 4.48.
        float g = shown * (1f + flare * 0.06f);
        // Ramps smoothly from 0 to 1 over fuel 0 to 0.3 (0.15 gives 0.5), so tiny fires fade flame
        // births, sparks, light and crackle in rather than popping.
        float lit = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(shown / 0.3f));

        // g = 1 gives height 0.45 and radius 0.42; g = 10 gives about 1.34 and 0.73.
        Height = burning ? 0.1f + 0.35f * Mathf.Pow(g, 0.55f) : 0f;
        Radius = 0.3f + 0.12f * Mathf.Pow(Mathf.Max(g, 0f), 0.55f);
        Size(flames, Height, Radius, 1f, lit);
        Size(licks, Height, Radius, 0.45f, lit);

        ParticleSystem.MainModule gl = glow.main;
        // Tracks the flame footprint, e.g. radius 0.42 and height 0.45 give 0.9.
        gl.startSizeMultiplier = 1.6f * Radius + 0.5f * Height;
        ParticleSystem.EmissionModule ge = glow.emission;
        ge.rateOverTimeMultiplier = burning ? 7f : 0f;

        ParticleSystem.MainModule sm = sparks.main;
        sm.startSpeedMultiplier = 1f + 0.35f * Mathf.Sqrt(Height);
        sm.startLifetimeMultiplier = 1f + 0.15f * Mathf.Sqrt(Height);
        ParticleSystem.ShapeModule sh = sparks.shape;
        sh.radius = Radius * 0.6f;
        ParticleSystem.EmissionModule se = sparks.emission;
        // Shown 4 at full lit gives 16 per second; the 260 cap is only reached near shown 2580.
        se.rateOverTimeMultiplier = burning ? Mathf.Min(6f + 5f * Mathf.Sqrt(shown) * lit, 260f) : 0f;

        // These read Height, Radius and lit as set above, so they must stay after those
        // assignments.
        Smoke(burning, g);
        Light(burning, g, lit);
        Sound(burning, g, lit);
        Bed(burning, g);
    }

    // ---------------------------------------------------------------- the flames

    private ParticleSystem Flames(string name, float scale)
    {
        // The same builder serves both flame layers, so both draw with flameMaterial.
        ParticleSystem ps = System(name, flameMaterial, 600);
        ParticleSystem.MainModule m = ps.main;

        m.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 0.95f);
        m.startRotation = new ParticleSystem.MinMaxCurve(-0.12f, 0.12f);
        m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.92f, 0.85f), new Color(1f, 0.78f, 0.62f));

        ParticleSystem.ShapeModule sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Cone;
        sh.angle = 4f;
        sh.radius = 0.25f;

        ParticleSystem.SizeOverLifetimeModule so = ps.sizeOverLifetime;
        so.enabled = true;
        // Particles are born at 55% size, reach full size a quarter of the way through life and
        // shrink to 60% by the end.
        so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0.55f), new Keyframe(0.25f, 1f), new Keyframe(0.7f, 0.95f), new Keyframe(1f, 0.6f)));

        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        // Alpha starts at 0 and peaks at 18% of life, so new particles fade in instead of
        // appearing at full strength.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.85f, 0.75f), 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.18f),
                    new GradientAlphaKey(0.85f, 0.65f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        ParticleSystem.NoiseModule nm = ps.noise;
        nm.enabled = true;
        // Licks get 0.45 times the wobble of the main flames.
        nm.strength = 0.25f * scale;        // flame flicker
        nm.frequency = 0.8f;
        nm.scrollSpeed = 0.6f;

        Flipbook(ps, 26f);
        // Shifts the quad upward so its base, not its centre, sits at the emitter.
        ps.GetComponent<ParticleSystemRenderer>().pivot = new Vector3(0f, 0.38f, 0f);   // growing UP off the bed
        ps.Play();
        return ps;
    }

    // The sheet's frames played at a fixed rate, each particle starting on a random one.
    private void Flipbook(ParticleSystem ps, float fps)
    {
        // With no grid to step through, the module stays disabled and the material is drawn as a
        // single image.
        if (flipbookTiles <= 1) { return; }
        ParticleSystem.TextureSheetAnimationModule t = ps.textureSheetAnimation;
        t.enabled = true;
        t.mode = ParticleSystemAnimationMode.Grid;
        t.numTilesX = flipbookTiles;
        t.numTilesY = flipbookTiles;
        t.animation = ParticleSystemAnimationType.WholeSheet;
        t.timeMode = ParticleSystemAnimationTimeMode.FPS;
        t.fps = fps;
        // Any frame of the whole sheet can be the first: 0 to 63 for an 8 by 8 grid.
        t.startFrame = new ParticleSystem.MinMaxCurve(0f, flipbookTiles * flipbookTiles - 1f);
    }

    /// <summary>
    /// The emitter's particle size, speed, lifetime and birth rate for a flame of the given height and radius.
    /// </summary>
    private void Size(ParticleSystem ps, float height, float radius, float scale, float lit)
    {
        ParticleSystem.MainModule m = ps.main;
        ParticleSystem.EmissionModule e = ps.emission;
        // Only births stop; particles already alive finish their lives.
        if (height <= 0f) { e.rateOverTimeMultiplier = 0f; return; }

        // Height 0.45 gives s ≈ 0.78 for flames and 0.35 for licks; s never falls below 0.3 times
        // scale.
        float s = Mathf.Max(0.3f, height / 0.58f) * scale;
        m.startSize = new ParticleSystem.MinMaxCurve(s * 0.8f, s * 1.15f);
        m.startSpeed = new ParticleSystem.MinMaxCurve(0.15f * Mathf.Sqrt(height), 0.45f * Mathf.Sqrt(height) / Mathf.Max(scale, 0.5f));
        // Multiplies the authored 0.55 to 0.95 s range. Height 0.45 gives about 0.83; licks get
        // 0.65 of that, about 0.54.
        float life = Mathf.Pow(Mathf.Max(height, 0.4f) / 0.85f, 0.3f) * (scale < 1f ? 0.65f : 1f);
        m.startLifetimeMultiplier = life;

        ParticleSystem.ShapeModule sh = ps.shape;
        // Licks spread to 95% of the radius and flames to 65%, so licks fringe the outside of the
        // fire.
        sh.radius = radius * (scale < 1f ? 0.95f : 0.65f);

        // Birth = population / life, the population growing with the bed's area.
        float size = radius / (0.3f * s);
        // Worked example for the main flames at height 0.45 and radius 0.42: s = 0.78, size ≈ 1.8,
        // rate ≈ 42.5.
        float rate = Mathf.Clamp(10f + 10f * size * size, 8f, 160f) * (scale < 1f ? 1.5f : 1f);
        // Continuing the example: 42.5 / (0.75 × 0.83) ≈ 69 births per second at full lit.
        e.rateOverTimeMultiplier = rate / (0.75f * life) * lit;
    }

    // ---------------------------------------------------------------- the glow and the sparks

    private ParticleSystem Glow()
    {
        ParticleSystem ps = System("Glow", glowMaterial, 40);
        ParticleSystem.MainModule m = ps.main;
        m.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
        m.startSpeed = 0f;
        // Update overwrites startSizeMultiplier every frame, so this 1 only sets the base.
        m.startSize = 1f;                                   // grows with the flame
        // Low alpha, 0.22 to 0.30, keeps the glow a faint halo.
        m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.42f, 0.12f, 0.22f), new Color(1f, 0.55f, 0.2f, 0.30f));

        ParticleSystem.ShapeModule sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Sphere;
        sh.radius = 0.05f;

        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        var fade = new Gradient();
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.4f), new GradientAlphaKey(0f, 1f) });
        col.color = fade;

        ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
        r.pivot = new Vector3(0f, 0.15f, 0f);
        ps.Play();
        return ps;
    }

    private ParticleSystem Sparks()
    {
        // The high cap leaves room for Land's bursts of 18 + 6·√(shown+1) sparks, e.g. 36 at shown
        // 8, on top of the steady rate.
        ParticleSystem ps = System("Sparks", sparkMaterial, 1500);
        ParticleSystem.MainModule m = ps.main;
        m.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 2.6f);
        m.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 3.2f);
        m.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.030f);
        m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.45f), new Color(1f, 0.55f, 0.18f));
        m.gravityModifier = -0.05f;                                         // a gentle lift

        ParticleSystem.ShapeModule sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Cone;
        sh.angle = 16f;
        sh.radius = 0.3f;

        ParticleSystem.NoiseModule nz = ps.noise;
        nz.enabled = true;
        nz.strength = 1.1f;
        nz.frequency = 0.9f;
        nz.scrollSpeed = 0.8f;
        nz.octaveCount = 2;

        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(new Color(1f, 0.95f, 0.7f), 0f), new GradientColorKey(new Color(1f, 0.5f, 0.12f), 0.4f),
                    new GradientColorKey(new Color(0.6f, 0.08f, 0.02f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        ParticleSystem.SizeOverLifetimeModule so = ps.sizeOverLifetime;
        so.enabled = true;
        so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));

        ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Stretch;    // streaks along their own motion
        // Streak length grows with speed, so fast sparks look longer.
        r.velocityScale = 0.035f;
        r.lengthScale = 1.5f;
        ps.Play();
        return ps;
    }

    private ParticleSystem System(string name, Material material, int most)
    {
        // Each system lives on its own child object, so it moves with the hearth's transform.
        var go = new GameObject(name, typeof(ParticleSystem));
        go.transform.SetParent(transform, false);
        // Cone shapes emit along the local +z, which this rotation turns upward.
        go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);    // the emitter's +z up

        ParticleSystem ps = go.GetComponent<ParticleSystem>();
        // The new system starts empty and stopped while it is configured; each builder calls Play
        // once set up.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule m = ps.main;
        // Particles already emitted stay where they were born if the hearth moves.
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.maxParticles = most;
        // Transform scale affects the emitter shape only, not particle size.
        m.scalingMode = ParticleSystemScalingMode.Shape;

        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        // The glow sorts behind the flames and sparks.
        r.sortingFudge = name == "Glow" ? 10f : 0f;

        // The screen-fraction cap is raised so large flames close to the camera aren't clamped
        // smaller.
        r.maxParticleSize = 4f;
        return ps;
    }

    // ---------------------------------------------------------------- smoke, light, sound, embers

    private void Smoke(bool burning, float fuel)
    {
        if (smoke == null) { return; }
        // After the fire goes out, smoke trails off linearly over 150 s.
        float fade = burning ? 1f : Mathf.Clamp01(1f - outFor / 150f);
        smoke.transform.position = smokeHome + Vector3.up * (burning ? Height * 0.75f : 0f);
        ParticleSystem.EmissionModule e = smoke.emission;
        // Fuel 4 gives 1.3 times the authored rate. Once out, it starts at 0.35 times and fades to
        // nothing.
        e.rateOverTimeMultiplier = burning ? smokeRate * (0.6f + 0.35f * Mathf.Sqrt(fuel)) : smokeRate * 0.35f * fade;
        ParticleSystem.MainModule m = smoke.main;
        m.startSizeMultiplier = smokeSize * (burning ? 0.8f + 0.3f * Mathf.Sqrt(fuel) : 0.6f);
        ParticleSystem.ShapeModule s = smoke.shape;
        // The emitter never shrinks below 0.2 even for the smallest fire.
        s.radius = Mathf.Max(0.2f, Radius * 0.8f);
    }

    private void Light(bool burning, float fuel, float lit)
    {
        if (fireLight == null) { return; }
        float time = Time.time;
        // A flicker from three noise channels at different speeds.
        float noise = 1f + 0.16f * (Mathf.PerlinNoise(seed, time * 7f) - 0.5f) * 2f
                       + 0.07f * (Mathf.PerlinNoise(seed + 3f, time * 17f) - 0.5f) * 2f
                       + 0.10f * (Mathf.PerlinNoise(seed + 7f, time * 1.3f) - 0.5f) * 2f;
        if (burning)
        {
            // g is fuel over 4, with a floor of 0.0125. Fuel 4 gives g = 1, so with full lit and
            // no flare, intensity is lightBase times the noise.
            float g = Mathf.Max(fuel, 0.05f) / 4f;
            float size = Mathf.Sqrt(g);
            fireLight.enabled = true;
            fireLight.intensity = lightBase * Mathf.Lerp(0.35f, 1f, lit) * (0.5f + 0.5f * Mathf.Pow(g, 0.7f)) * (1f + flare * 0.05f) * noise;
            fireLight.range = lightRange * (0.7f + 0.3f * size) + 2.5f * Height;
            // Colour only reaches the yellower end when size is 4, i.e. at fuel 64.
            fireLight.color = Color.Lerp(new Color(1f, 0.5f, 0.2f), new Color(1f, 0.68f, 0.38f), Mathf.Clamp01(size / 4f));
            fireLight.transform.position = transform.position + Vector3.up * (0.35f + Height * 0.35f)
                + new Vector3(Mathf.PerlinNoise(seed + 10, time * 5f) - 0.5f, 0f, Mathf.PerlinNoise(seed + 20, time * 5f) - 0.5f) * 0.06f * (1f + Radius); // a moving source
            return;
        }
        else                             // the embers' fading glow once it is out
        {
            // Squaring the fade drops the glow faster: at 45 s the factor is 0.25, and the light
            // switches off after about 89 s.
            float fade = Mathf.Clamp01(1f - outFor / 90f);
            fireLight.enabled = fade > 0.01f;
            fireLight.intensity = lightBase * 0.22f * fade * fade * (0.9f + 0.1f * noise);
            fireLight.range = lightRange * 0.4f;
            fireLight.color = new Color(1f, 0.28f, 0.08f);
        }
    }

    private void Sound(bool burning, float fuel, float lit)
    {
        if (crackle == null) { return; }
        float g = Mathf.Sqrt(Mathf.Max(fuel, 0f));
        // Volume goes from 0.35 to 0.95 across fuel 0 to 8, scaled by lit.
        crackle.volume = burning ? Mathf.Lerp(0.35f, 0.95f, Mathf.Clamp01(fuel / 8f)) * lit : 0f;
        crackle.maxDistance = 22f + 4f * g;
        crackle.minDistance = 1.5f + Radius;
        if (roar != null)
        {
            // The roar only comes in on a big fire.
            float hot = burning ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5f, 70f, fuel)) : 0f;
            // Silent up to fuel 5, half at 37.5 and full from 70.
            roar.volume = hot;
            roar.maxDistance = 35f + 7f * g;
            roar.minDistance = 2f + Radius * 1.5f;
        }
    }

    private void Play(AudioClip[] clips, float volume)
    {
        // Every one-shot goes through the crackle source, sharing its position and mixer group, so
        // nothing plays without it.
        if (crackle == null || clips == null || clips.Length == 0) { return; }
        AudioClip clip = clips[Random.Range(0, clips.Length)];
        // A null entry picked at random just plays nothing.
        if (clip != null) { crackle.PlayOneShot(clip, volume); }
    }

    // The embers: one MaterialPropertyBlock set per log, flickering, and fading out after the fire does.
    private void Bed(bool burning, float fuel)
    {
        if (emberMaterial == null || logMesh == null) { return; }
        // Fuel 16 gives 3 + 8 = 11 logs. When out, the first three stay shown while they fade.
        int logs = burning ? Mathf.Clamp(Mathf.RoundToInt(3f + Mathf.Pow(fuel, 0.75f)), 3, 48) : 3;
        // Logs are built lazily on first need and reused after that.
        while (bed.Count < logs) { bed.Add(Log(bed.Count)); }
        for (int i = 0; i < bed.Count; i++)
        {
            if (bed[i].r != null) { bed[i].r.gameObject.SetActive(i < logs); }
        }

        // Fuel 4 gives 1.9. After going out, heat falls linearly from 1.4 to 0 over 120 s.
        float heat = burning ? 1.4f + 0.25f * Mathf.Sqrt(fuel) : 1.4f * Mathf.Clamp01(1f - outFor / 120f);
        float moment = Time.time;
        foreach (var (renderer, offset) in bed)
        {
            if (renderer == null || !renderer.gameObject.activeSelf) { continue; }
            // The two noise terms keep each log's brightness between 0.7 and 1.15 times.
            float flicker = 0.7f + 0.3f * Mathf.PerlinNoise(offset, moment * 1.7f) + 0.15f * Mathf.PerlinNoise(offset + 5f, moment * 6f);
            // Reading the renderer's current block first keeps any other overrides on it while the
            // emission is changed.
            renderer.GetPropertyBlock(block);
            block.SetColor(EmissionId, EmberColor * (heat * flicker));
            renderer.SetPropertyBlock(block);
        }
    }

    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    private static readonly Color EmberColor = new Color(1f, 0.32f, 0.07f);

    private (Renderer, float) Log(int i)
    {
        var go = new GameObject("BedLog");
        go.transform.SetParent(transform, false);
        // Seeded by index, so log i always gets the same jitter and noise offset.
        var rng = new System.Random(i * 97 + 5);
        float angle = i * 2.39996f;                  // the golden angle, so the logs spread out rather than band
        if (i < 6)
        {
            // The first logs lean in together around the centre.
            Vector3 where = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.24f;
            // The first six sit 0.12 from centre and 0.2 up, each pointed back inward and steeply
            // upward so they lean together like a tent.
            go.transform.localPosition = where * 0.5f + Vector3.up * 0.2f;
            go.transform.localRotation = Quaternion.LookRotation(-where.normalized + Vector3.up * 1.2f);
        }
        else
        {
            // Later ones lie around them in widening rings.
            int ring = i - 6;
            // Log 6 sits at radius 0.25 and log 10 at 0.39, growing with the square root of its
            // place in the rings.
            float radius = 0.25f + 0.070f * Mathf.Sqrt(ring);
            float height = 0.060f + 0.035f * Mathf.Sqrt(ring) + (float)rng.NextDouble() * 0.05f;
            go.transform.localPosition = new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
            // Yaw lays the log along the circle, ±20°, with a small pitch of ±8°.
            go.transform.localRotation = Quaternion.Euler(
                (float)rng.NextDouble() * 16f - 8f, angle * Mathf.Rad2Deg + 90f + (float)rng.NextDouble() * 40f - 20f, 0f);
        }
        go.AddComponent<MeshFilter>().sharedMesh = logMesh;
        var r = go.AddComponent<MeshRenderer>();
        // Both material slots get the ember material.
        r.sharedMaterials = new[] { emberMaterial, emberMaterial };
        // The offset runs from 0 to 50.
        return (r, (float)rng.NextDouble() * 50f);   // so their flickers desync
    }
}
