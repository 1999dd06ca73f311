using System.Collections.Generic;
using UnityEngine;

// The scythe at work: clears the terrain's detail grass and the
// Mowable patches in a disc, throws the cut blades and chaff as
// particles, and plays a swish.
public class Mowing : MonoBehaviour
{
    // Sweep angles, in degrees around the swinger's forward.
    public const float SwathRight = 70f;
    public const float SwathLeft = -60f;
    // How far ahead of the feet the cutting disc sits.
    const float SwathRadius = 1.35f;
    // The cutting disc's radius.
    const float CutRadius = 0.75f;
    // Angle between cuts along a sweep.
    const float StepDegrees = 8f;

    const float Reach = 1.5f; // the blade's arc covers this far up and down

    [SerializeField] Material clippingsMaterial;
    [SerializeField] Material chaffMaterial;
    [SerializeField] AudioClip[] swishes;

    static Mowing instance;

    ParticleSystem clippings, chaff;
    AudioSource swish;
    float lastSwish = -1f;
    readonly List<Vector3> felled = new List<Vector3>();
    /// <summary>
    /// Evaluate fills an array, so this holds the single sample taken toward Side.
    /// </summary>
    readonly Color[] ambient = new Color[1];
    Color light = Color.white; // the moment's light, for the blades' tips
    readonly Dictionary<Terrain, int> detailLayers = new Dictionary<Terrain, int>();
    // Tones for blades thrown from terrain grass.
    static readonly Color[] TerrainTones =
    {
        new Color(0.34f, 0.43f, 0.15f),
        new Color(0.44f, 0.5f, 0.19f),
        new Color(0.60f, 0.55f, 0.29f),
    };
    static readonly Vector3[] Side = { Vector3.right };

    void Awake()
    {
        // The last Mowing to wake serves every Swath call.
        instance = this;
        clippings = BuildParticles("Clippings", clippingsMaterial, true);
        chaff = BuildParticles("Chaff", chaffMaterial, false);
        var go = new GameObject("Swish");
        go.transform.SetParent(transform, false);
        swish = go.AddComponent<AudioSource>();
        swish.playOnAwake = false;
        swish.spatialBlend = 1f;
        swish.minDistance = 2f;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Sweeps the disc around the feet from angle from to angle to
    // about the level forward, one cut per StepDegrees, tossing the
    // clippings sideways in the direction of the swing.
    public static void Swath(Vector3 feet, Vector3 forward, float from, float to)
    {
        // Flattening comes before the length test, so a forward pointing straight up or down cuts
        // nothing.
        forward = Vector3.ProjectOnPlane(forward, Vector3.up);
        if (instance == null || Mathf.Approximately(from, to) || forward.sqrMagnitude < 1e-4f) return;
        forward.Normalize();
        // The toss is a quarter turn toward the swing: rightward when to is greater than from,
        // leftward otherwise.
        var toss = Quaternion.Euler(0f, 90f * Mathf.Sign(to - from), 0f);
        // Cuts start at i = 1, so the from angle itself is never cut and the last cut lands on to;
        // for SwathLeft to SwathRight, 130 / 8 = 16.25 rounds up to 17 cuts.
        int steps = Mathf.CeilToInt(Mathf.Abs(to - from) / StepDegrees);
        for (int i = 1; i <= steps; i++)
        {
            var facing = Quaternion.Euler(0f, Mathf.Lerp(from, to, (float)i / steps), 0f) * forward;
            instance.Cut(feet + facing * SwathRadius, toss * facing);
        }
    }

    void Cut(Vector3 center, Vector3 toss)
    {
        // Thrown blades are lit by the ambient probe seen from the
        // side plus a share of the sun.
        RenderSettings.ambientProbe.Evaluate(Side, ambient);
        var sun = RenderSettings.sun;
        light = ambient[0] + (sun != null ? sun.color * (sun.intensity * 0.4f) : Color.black);
        int n = 0;
        foreach (var terrain in Terrain.activeTerrains) n += CutTerrain(terrain, center, toss);
        // Backwards: a patch without a mesh switches itself off when cut
        // and leaves the list.
        for (int i = Mowable.All.Count - 1; i >= 0; i--)
        {
            var patch = Mowable.All[i];
            // The list is reused, so it is cleared for each patch.
            felled.Clear();
            patch.Cut(center, CutRadius, Reach, felled);
            foreach (var point in felled) Throw(point, patch.Tone, toss, 6);
            n += felled.Count;
        }
        // The swish plays at most once per 0.3 s. Volume is 0.45 + 0.04 per blade, so it reaches
        // full at 14 blades.
        if (n == 0 || swishes.Length == 0 || Time.time - lastSwish < 0.3f) return;
        lastSwish = Time.time;
        swish.transform.position = center;
        swish.pitch = Random.Range(0.9f, 1.1f);
        swish.PlayOneShot(swishes[Random.Range(0, swishes.Length)], Mathf.Clamp01(0.45f + n * 0.04f));
    }

    // Clears the detail grass cells in the disc on one terrain and
    // throws a clipping per blade; returns the number of blades cut.
    int CutTerrain(Terrain terrain, Vector3 center, Vector3 toss)
    {
        var data = terrain.terrainData;

        // The layer count is read once per terrain.
        if (!detailLayers.TryGetValue(terrain, out int layers))
            detailLayers[terrain] = layers = data.detailPrototypes.Length;
        var origin = terrain.transform.position;
        var size = data.size;
        var local = center - origin;
        // The terrain's bounds are widened by CutRadius so a disc hanging over an edge still cuts.
        if (layers == 0 || local.x < -CutRadius || local.z < -CutRadius
            || local.x > size.x + CutRadius || local.z > size.z + CutRadius) return 0;
        // A terrain whose ground is out of the blade's reach is skipped.
        if (Mathf.Abs(terrain.SampleHeight(center) + origin.y - center.y) > Reach) return 0;

        int resolution = data.detailResolution;
        float dx = size.x / resolution, dz = size.z / resolution;
        // Each bound is clamped into the grid. With size.x 100 and resolution 512, dx is about
        // 0.195, so the disc spans about 8 cells across.
        int i0 = Mathf.Clamp(Mathf.FloorToInt((local.x - CutRadius) / dx), 0, resolution - 1);
        int i1 = Mathf.Clamp(Mathf.FloorToInt((local.x + CutRadius) / dx), 0, resolution - 1);
        int j0 = Mathf.Clamp(Mathf.FloorToInt((local.z - CutRadius) / dz), 0, resolution - 1);
        int j1 = Mathf.Clamp(Mathf.FloorToInt((local.z + CutRadius) / dz), 0, resolution - 1);
        int felledHere = 0;
        for (int layer = 0; layer < layers; layer++)
        {
            // GetDetailLayer returns the block indexed [z, x], so density rows follow j and
            // columns follow i.
            var density = data.GetDetailLayer(i0, j0, i1 - i0 + 1, j1 - j0 + 1, layer);
            bool touched = false;
            for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++)
            {
                int blades = density[j - j0, i - i0];
                // The cell is tested at its centre, on x and z only; its height is sampled only
                // once it is cut.
                var spot = origin + new Vector3((i + 0.5f) * dx, 0f, (j + 0.5f) * dz);
                float ex = spot.x - center.x, ez = spot.z - center.z;
                // Empty cells are skipped, so touched stays false for a layer with no grass in the
                // disc.
                if (blades == 0 || ex * ex + ez * ez > CutRadius * CutRadius) continue;
                density[j - j0, i - i0] = 0;
                touched = true;
                felledHere += blades;
                spot.y = terrain.SampleHeight(spot) + origin.y;
                for (int b = 0; b < blades; b++)
                    Throw(spot, TerrainTones[Random.Range(0, TerrainTones.Length)], toss, 4);
            }
            // Only layers that lost grass are written back.
            if (touched) data.SetDetailLayer(i0, j0, layer, density);
        }
        return felledHere;
    }

    // Emits the given number of blade clippings, and half as many
    // chaff specks, at a cut spot, tinted by the current light.
    void Throw(Vector3 at, Color tone, Vector3 toss, int blades)
    {
        for (int i = 0; i < blades; i++)
        {
            // Brightens the tone by up to 30%. Alpha is reset because multiplying by light also
            // scales alpha.
            var blade = Color.Lerp(tone, tone * 1.3f, Random.value) * light;
            blade.a = 1f;
            clippings.Emit(new ParticleSystem.EmitParams
            {
                position = at + new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(0.05f, 0.4f), Random.Range(-0.3f, 0.3f)),
                velocity = toss * Random.Range(0.6f, 2.6f) + Vector3.up * Random.Range(1.4f, 3.6f) + Random.insideUnitSphere * 0.7f,
                startColor = blade,
                startSize3D = new Vector3(Random.Range(0.016f, 0.03f), Random.Range(0.07f, 0.16f), 1f),
                rotation3D = new Vector3(Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f)),
                startLifetime = Random.Range(2.2f, 3.4f),
            }, 1);
        }
        // Integer halving: terrain blades throw 4 clippings and 2 specks, patch points throw 6 and
        // 3.
        for (int i = 0; i < blades / 2; i++)
        {
            var speck = Color.Lerp(tone, new Color(0.7f, 0.66f, 0.45f), Random.value * 0.6f) * light;
            speck.a = 0.8f;
            chaff.Emit(new ParticleSystem.EmitParams
            {
                position = at + new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(0.1f, 0.5f), Random.Range(-0.3f, 0.3f)),
                velocity = toss * Random.Range(0.3f, 1.4f) + Vector3.up * Random.Range(0.6f, 2f) + Random.insideUnitSphere * 0.5f,
                startColor = speck,
                startSize = Random.Range(0.012f, 0.03f),
                startLifetime = Random.Range(0.9f, 1.8f),
            }, 1);
        }
    }

    // Builds one emit-only world-space system: drag, noise and a fade
    // for both; the blades also tumble, pick a frame from a 2x2 sheet
    // and collide with the world.
    ParticleSystem BuildParticles(string name, Material material, bool blades)
    {
        var go = new GameObject(name, typeof(ParticleSystem));
        go.transform.SetParent(transform, false);
        var ps = go.GetComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.playOnAwake = false;
        main.loop = false;
        main.startSpeed = 0f;
        // Per-axis size and rotation are switched on only for blades, matching the startSize3D and
        // rotation3D they are emitted with.
        main.startSize3D = blades;
        main.startRotation3D = blades;
        main.gravityModifier = blades ? 0.55f : 0.2f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = blades ? 900 : 450;

        var emission = ps.emission;
        // Emission is off, so particles come only from Emit calls.
        emission.enabled = false;
        var shape = ps.shape;
        shape.enabled = false;
        var lifetime = ps.limitVelocityOverLifetime;
        lifetime.enabled = true;
        // The limit is set high so that, in practice, only the drag acts.
        lifetime.limit = 100f;
        lifetime.drag = blades ? 2.4f : 3.2f;
        lifetime.multiplyDragByParticleSize = false;
        lifetime.multiplyDragByParticleVelocity = false;

        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = blades ? 0.5f : 0.35f;
        noise.frequency = 0.9f;
        noise.scrollSpeed = 0.4f;

        var color = ps.colorOverLifetime;
        color.enabled = true;
        var fade = new Gradient();
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
        color.color = fade;

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;

        if (!blades) return ps;

        // Grass tumbles as it flies, each axis at its own rate.
        var rotation = ps.rotationBySpeed;
        rotation.enabled = true;
        rotation.separateAxes = true;
        rotation.range = new Vector2(0f, 3f);
        var rising = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        var falling = AnimationCurve.Linear(0f, 0f, 1f, -1f);
        // Spin grows with speed over the 0 to 3 range, from none at rest to a random rate within
        // ±9 (±6 on y).
        rotation.x = new ParticleSystem.MinMaxCurve(9f, falling, rising);
        rotation.y = new ParticleSystem.MinMaxCurve(6f, falling, rising);
        rotation.z = new ParticleSystem.MinMaxCurve(9f, falling, rising);

        // The sheet is 2x2 blades: each particle keeps one random frame.
        var sheet = ps.textureSheetAnimation;
        sheet.enabled = true;
        sheet.numTilesX = 2;
        sheet.numTilesY = 2;
        // The upper bound is 3.99 so the frame stays within 0 to 3.
        sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);
        // A zero frame rate keeps each blade on its start frame.
        sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);

        // Blades settle on the world's static colliders.
        var collision = ps.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.mode = ParticleSystemCollisionMode.Collision3D;
        collision.quality = ParticleSystemCollisionQuality.Low;
        collision.enableDynamicColliders = false;
        collision.dampen = 0.9f;
        collision.bounce = 0.1f;
        collision.radiusScale = 0.3f;  // a blade's quad, not its bounding square

        renderer.alignment = ParticleSystemRenderSpace.World;

        return ps;
    }
}
