/*
 * Gathers monsters near a hero onto a spinning ring while active and throws them when released. On
 * attaches one component per hero, and Build creates its rings, motes and roar from the assets on
 * Whirlwind.Instance. Begin and Fling switch the active flag. Update then ramps spin, advances the
 * shared angle turn, scans for new monsters every 0.1 s through Gather, and lets Whirl place the
 * held ones, while the rings, motes and sound follow spin. Fling throws everything in caught and
 * Stop drops it; both empty the list.
 */
using System.Collections.Generic;
using UnityEngine;

// The whirlwind a hero raises around themselves.
//
// While it is active, nearby monsters are seized and eased onto a spinning ring around
// the hero, tumbling as they go. When it is released they are flung towards the aimed
// point. A Vortex is added to a hero on demand; remote heroes only gather monsters when
// CatchesForRemote is set on this machine.
public class Vortex : MonoBehaviour
{
    /// <summary>
    /// Horizontal radius in the XZ plane around Center; Gather also limits the vertical offset to 7
    /// separately.
    /// </summary>
    const float Reach = 10;
    /// <summary>
    /// Gather stops adding monsters once caught reaches this count.
    /// </summary>
    const int Most = 24;
    /// <summary>
    /// Spin climbs from 0 to 1 over this many seconds while active, and falls back over 0.5 s once
    /// inactive.
    /// </summary>
    const float GatherSeconds = 1.2f;
    /// <summary>
    /// Steepest upward angle, in degrees above horizontal, that a throw direction may keep.
    /// </summary>
    const float MaxClimb = 20;
    const int Rings = 5;

    /// <summary>
    /// Shared by every Vortex; it is built the first time Build runs and then reused.
    /// </summary>
    static Mesh ringMesh;

    bool local, active;
    /// <summary>
    /// spin runs from 0 to 1; turn is the accumulated ring angle in radians; nextScan is the
    /// Time.time of the next Gather.
    /// </summary>
    float spin, turn, nextScan;
    MazeBuilder builder;
    ParticleSystem motes;
    AudioSource roar;

    // Whether this machine also gathers monsters for the vortices of remote heroes.
    public static bool CatchesForRemote;

    static readonly int AlphaId = Shader.PropertyToID("_Alpha");
    static readonly int HueId = Shader.PropertyToID("_Hue");
    static readonly int WidthId = Shader.PropertyToID("_Width");
    static readonly int IntensityId = Shader.PropertyToID("_Intensity");
    static readonly int BillboardId = Shader.PropertyToID("_Billboard");
    static readonly int SparksId = Shader.PropertyToID("_Sparks");

    /// <summary>
    /// angle is stored relative to turn; radius eases towards ring; wobble is a phase for the
    /// bobbing; tumble is the accumulated roll in degrees.
    /// </summary>
    class Caught
    {
        public Monster monster;
        public float angle, radius, ring, height, wobble, tumble;
        public Vector3 tumbleAxis;
    }
    readonly List<Caught> caught = new List<Caught>();

    // The glowing rings of the column: transform, renderer, properties, tilt, spin speed and height.
    readonly List<(Transform t, Renderer r, MaterialPropertyBlock mat, float tilt, float speed, float height)> rings = new();

    public bool Active => active;
    public float Spin => spin;
    public int Holding => caught.Count;
    Vector3 Center => transform.position + Vector3.up * 1.1f;

    /// <summary>
    /// isLocal only takes effect when the component is first added; later calls return the existing
    /// one with its original flag.
    /// </summary>
    public static Vortex On(GameObject hero, bool isLocal)
    {
        var v = hero.GetComponent<Vortex>();
        if (v == null)
        {
            v = hero.AddComponent<Vortex>();
            v.local = isLocal;
            v.Build();
        }
        return v;
    }

    // Hold: the air wakes up and begins to pull.
    public void Begin()
    {
        // The guard keeps a repeated Begin from resetting nextScan.
        if (active) return;
        active = true;
        nextScan = 0;
        if (roar != null && !roar.isPlaying) roar.Play();
    }

    // Release: everyone the air is carrying is thrown towards the aimed point, faster the more it has spun up.
    public void Fling(Vector3 aim)
    {
        if (!active) return;
        active = false;

        // At spin 0 the speed is 24; at full spin it is 34.
        float speed = 24 + 10 * spin;
        foreach (var c in caught)
        {
            // Monsters that are gone or no longer seized are skipped and are not thrown.
            if (c.monster == null || !c.monster.Seized) continue;
            var from = c.monster.transform.position + Vector3.up * 0.6f;
            // Each target is scattered up to 2.2 units around the aim point.
            Vector3 toAim = aim + Random.insideUnitSphere * 2.2f - from;
            float distance = toAim.magnitude;
            var dir = toAim / Mathf.Max(distance, 0.01f);

            // Aim a little high to make up for the drop over the distance, but cap how steeply they climb.
            float t = distance / speed;
            // The lift term is 2.7 * t. For example, a target 34 units away at speed 34 gives t =
            // 1, so 2.7 of upward speed is added before normalizing.
            dir = (dir * speed + Vector3.up * 0.5f * 18f * 0.3f * t).normalized;
            var flat = new Vector3(dir.x, 0, dir.z);
            // The climb is capped only when the direction rises above 20 degrees. Then it is
            // rebuilt as the flat heading tilted up by exactly MaxClimb. The sqrMagnitude check
            // avoids normalizing a near-vertical direction.
            if (flat.sqrMagnitude > 1e-4f && Vector3.Angle(flat, dir) > MaxClimb && dir.y > 0)
                dir = Vector3.RotateTowards(flat.normalized, Vector3.up, MaxClimb * Mathf.Deg2Rad, 0).normalized;

            c.monster.Throw(dir * speed);
        }
        // Once cleared, Whirl no longer holds the thrown monsters.
        caught.Clear();

        // The release sound and a burst of motes.
        var wind = Whirlwind.Instance;
        if (wind != null && wind.ReleaseClip != null)
            AudioSource.PlayClipAtPoint(wind.ReleaseClip, Center, local ? 1f : 0.8f);
        // A fixed burst of motes is emitted, separate from the spin-driven rate that Update sets.
        if (motes != null) motes.Emit(60);
    }

    // Released without meaning to - being hurt, or dying.
    public void Stop()
    {
        // Unlike Fling, this runs even when inactive, and it releases the monsters in place
        // without throwing them or making a sound.
        active = false;
        foreach (var c in caught)
            if (c.monster != null) c.monster.Release();
        caught.Clear();
    }

    void OnDisable() => Stop();

    void Build()
    {
        builder = FindAnyObjectByType<MazeBuilder>();
        var wind = Whirlwind.Instance;
        // The mesh is created once, by whichever vortex is built first.
        if (ringMesh == null) ringMesh = DejaVuShard.Ring("VortexRing", 72);

        // Without a glow material the rings list stays empty, and ShowRings then does nothing.
        if (wind != null && wind.GlowMaterial != null)
        {
            for (int i = 0; i < Rings; i++)
            {
                var ring = new GameObject("VortexRing");
                ring.transform.SetParent(transform, false);
                ring.AddComponent<MeshFilter>().sharedMesh = ringMesh;
                var renderer = ring.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = wind.GlowMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The ring starts hidden; ShowRings enables it once alpha exceeds 0.01.
                renderer.enabled = false;

                var mat = new MaterialPropertyBlock();
                // Diameters run from 2.6 for ring 0 to 4.4 for ring 4. Width is set inversely to
                // the diameter, for example 0.03 / 2.6 * 1.4 ≈ 0.016 for the innermost ring.
                float diameter = 2.6f + i * 0.45f;
                ring.transform.localScale = Vector3.one * diameter;
                mat.SetFloat(WidthId, 0.03f / diameter * (i == 0 ? 1.4f : 1));
                mat.SetFloat(IntensityId, 1.3f);
                mat.SetFloat(BillboardId, 0);
                mat.SetFloat(HueId, i * 0.21f);
                mat.SetFloat(SparksId, 1);
                // The tilt is ±18 degrees. Even rings turn at 0.8–1.3 times turn, while odd rings
                // turn backwards at 0.48–0.78. Heights step from 0.3 to 2.5.
                rings.Add((ring.transform, renderer, mat,
                    Random.Range(-18f, 18f), Random.Range(0.8f, 1.3f) * (i % 2 == 0 ? 1 : -0.6f), 0.3f + i * 0.55f));
            }
        }

        if (wind != null && wind.MoteMaterial != null) BuildMotes(wind.MoteMaterial);

        // A looping roar whose volume and pitch follow the spin; only half spatial for the local hero.
        if (wind != null && wind.RoarClip != null)
        {
            roar = gameObject.AddComponent<AudioSource>();
            roar.clip = wind.RoarClip;
            roar.loop = true;
            roar.playOnAwake = false;
            roar.spatialBlend = local ? 0.5f : 1;
            roar.rolloffMode = AudioRolloffMode.Logarithmic;
            roar.minDistance = 4;
            roar.maxDistance = 60;
            roar.dopplerLevel = 0;
            // The roar starts silent; Update drives its volume and pitch from spin.
            roar.volume = 0;
        }
    }

    // Motes riding the wind, cyan to pink, orbiting up the column.
    void BuildMotes(Material material)
    {
        var host = new GameObject("VortexMotes", typeof(ParticleSystem));
        host.transform.SetParent(transform, false);
        host.transform.localPosition = Vector3.up * 0.2f;
        motes = host.GetComponent<ParticleSystem>();
        // The system is cleared before setup. Its emission rate is 0, so motes appear only from
        // Update's rate and Fling's burst.
        motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = motes.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2);
        main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.13f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.95f, 1), new Color(1f, 0.45f, 0.82f));
        // World simulation lets emitted motes stay where they were born as the hero moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 400;
        var emission = motes.emission;
        emission.rateOverTime = 0;

        var shape = motes.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 3.4f;
        shape.radiusThickness = 0.5f;
        // Rotating the circle by 90 degrees lays it flat around the hero.
        shape.rotation = new Vector3(90, 0, 0);

        var velocity = motes.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.orbitalY = 4;
        velocity.x = new ParticleSystem.MinMaxCurve(0, 0);
        velocity.y = new ParticleSystem.MinMaxCurve(0.4f, 2.2f);
        velocity.z = new ParticleSystem.MinMaxCurve(0, 0);

        var fade = motes.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                         new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.2f), new GradientAlphaKey(0, 1) });
        fade.color = gradient;

        var renderer = host.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        motes.Play();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        // With dt = 1/60 while active, each step is about 0.0139, so spin reaches 1 after 1.2 s.
        spin = Mathf.MoveTowards(spin, active ? 1 : 0, dt / (active ? GatherSeconds : 0.5f));
        // The angular speed is 1.4 rad/s at rest and 7.5 rad/s at full spin.
        float angular = Mathf.Lerp(1.4f, 7.5f, spin);
        turn += angular * dt;

        // A vortex that is not allowed to gather still whirls any monsters already in caught.
        if (active && (local || CatchesForRemote) && Time.time >= nextScan)
        {
            nextScan = Time.time + 0.1f;
            Gather();
        }
        Whirl(dt, angular);

        ShowRings();
        if (motes != null)
        {
            var em = motes.emission;
            em.rateOverTime = active ? 140 * spin : 0;
            var v = motes.velocityOverLifetime;
            v.orbitalY = angular * 0.9f;
        }

        if (roar != null)
        {
            roar.volume = 0.9f * spin;
            roar.pitch = 0.7f + 0.6f * spin;
            // The roar stops only once spin is back to 0, and Begin starts it again.
            if (spin <= 0 && roar.isPlaying) roar.Stop();
        }
    }

    void Gather()
    {
        Vector3 center = Center;
        foreach (var m in Monster.All)
        {
            if (caught.Count >= Most) return;
            if (m == null || m.Dead || m.Seized) continue;
            Vector3 offset = m.transform.position - center;
            Vector2 flat = new(offset.x, offset.z);
            // Seize is attempted only after the range checks pass. If it returns false, the
            // monster is skipped.
            if (flat.magnitude > Reach || Mathf.Abs(offset.y) > 7 || !m.Seize()) continue;

            // Subtracting turn starts the monster near its current bearing. The radius is at least
            // 1.5. The ring base cycles through 2.4, 2.9, 3.4 and 3.9, plus up to 0.3 more.
            caught.Add(new Caught
            {
                monster = m,
                angle = Mathf.Atan2(flat.y, flat.x) - turn,
                radius = Mathf.Max(flat.magnitude, 1.5f),
                ring = 2.4f + (caught.Count % 4) * 0.5f + Random.Range(0f, 0.3f),
                height = Random.Range(0.2f, 2.4f),
                wobble = Random.Range(0f, 6.3f),
                tumbleAxis = Random.onUnitSphere,
            });
        }
    }

    // Eases each of them towards its spot on the ring and turns them with it.
    void Whirl(float dt, float angular)
    {
        Vector3 center = Center;
        var layout = builder != null ? builder.Layout : null;
        // Walking backwards lets RemoveAt drop entries without skipping the next one.
        for (int i = caught.Count - 1; i >= 0; i--)
        {
            var c = caught[i];
            if (c.monster == null || c.monster.Dead || !c.monster.Seized) { caught.RemoveAt(i); continue; }

            // The radius closes on the monster's ring slot at 6 units per second.
            c.radius = Mathf.MoveTowards(c.radius, c.ring, 6 * dt);
            // The index mod 3 gives turn rates of 1, 1.08 or 1.16. This spreads the monsters
            // apart, but the rate changes when earlier entries are removed.
            float angle = c.angle + turn * (1 + 0.08f * (i % 3));
            var want = center + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * c.radius
                     + Vector3.up * (c.height - 0.6f + 0.35f * Mathf.Sin(Time.time * 3 + c.wobble));

            // The frame-rate-independent easing covers about 14% of the gap per frame at 60 fps,
            // since 1 − e^−0.15 ≈ 0.139.
            var held = Vector3.Lerp(c.monster.transform.position, want, 1 - Mathf.Exp(-9 * dt));
            if (layout != null) held = MazeSpace.Clamp(layout, held, 0.5f);
            // The monster is held at least 0.1 above the floor at its position.
            held.y = Mathf.Max(held.y, MazeGround.FloorAt(held) + 0.1f);

            // Tumbling runs at 200 degrees/s at rest and 700 degrees/s at full spin.
            c.tumble += (200 + 500 * spin) * dt;
            var tangent = new Vector3(-Mathf.Sin(angle), 0, Mathf.Cos(angle));
            // The monster faces along the circle's tangent, then rolls about its own random axis.
            var look = Quaternion.AngleAxis(c.tumble, c.tumbleAxis) * Quaternion.LookRotation(tangent);
            c.monster.Hold(held, look);
        }
    }

    void ShowRings()
    {
        // Squaring spin keeps the rings faint early: spin 0.5 gives alpha 0.25. Below a spin of
        // 0.1, the rings are hidden.
        float alpha = spin * spin;
        foreach (var (t, r, mat, tilt, speed, height) in rings)
        {
            r.enabled = alpha > 0.01f;
            if (!r.enabled) continue;
            t.localPosition = Vector3.up * height;
            // Yaw follows turn scaled by the ring's own speed, while pitch sways over time, offset
            // by height.
            t.rotation = Quaternion.Euler(tilt * Mathf.Sin(Time.time * 0.7f + height), turn * Mathf.Rad2Deg * speed, tilt);
            mat.SetFloat(AlphaId, alpha);
            r.SetPropertyBlock(mat);
        }
    }
}
