using UnityEngine;

// The maze's sliding gates: they open at the start of each day cycle and shut
// again at its end, with grinding sound, a thud, camera shake, falling stones
// and dust.

public class MazeGates : MonoBehaviour
{
    public static MazeGates Instance { get; private set; }

    /// <summary>
    /// 0 is shut and 1 fully open.
    /// </summary>
    public float Openness { get; private set; }
    public bool Closed => Openness <= 0f;
    /// True while the two halves of the seam are actually in motion.
    public bool Moving => Openness > 0f && Openness < 1f;

    // Each gate: the wall it sits in, its two doors and the two seal edges that
    // slide with them, the blocker that seals the seam, and the seam core/glow.
    class Gate
    {
        public Transform wall;
        public Transform doorA, doorB, edgeA, edgeB;
        public Vector3 doorAHome, doorBHome, edgeAHome, edgeBHome;
        public Collider block;
        public Renderer core, glow;
        // Three sound sources per gate.
        public AudioSource grind, boom, rubble;
        // Where the gate is, in the world.
        public Vector3 center;
        public float stonesDue, dustDue;
        public float nextRubble;
    }

    // Seconds a full open or close takes.
    [SerializeField] float moveSeconds = 30f;
    // How far each half slides to open fully.
    [SerializeField] float slideDistance = 3.4f;
    [SerializeField] Transform[] walls;
    [SerializeField] AudioClip grindLoop, thud;
    [SerializeField] AudioClip[] debris;
    [SerializeField] Material dustMaterial, stoneMaterial;
    // The local player's head: where the listener is, and what gets shaken.
    [SerializeField] HeadBob headBob;
    // Camera shake while the doors move, near and far.
    [SerializeField] float shakeNear = 0.05f, shakeFar = 0.012f, shakeRange = 70f;
    // Camera jolt when the doors stop, near and far.
    [SerializeField] float joltNear = 0.12f, joltFar = 0.035f;
    Gate[] gates;
    float line;
    // Openness last frame; below zero until the first Update.
    float previous = -1f;
    float jolt;

    static readonly Color DustTone  = new Color(0.6f, 0.56f, 0.5f);
    static readonly Color StoneDark = new Color(0.62f, 0.6f, 0.57f);
    static readonly Color StoneLight = new Color(0.92f, 0.89f, 0.84f);

    const float StonesPerSecond = 12f;
    const float DustPerSecond = 13f;
    const float ShedRange = 190f;
    ParticleSystem stones, dust;

    // Scratch: the sight-line raycasts must not allocate.
    static readonly RaycastHit[] hits = new RaycastHit[8];

    void Awake()
    {
        // If more than one exists, the last to wake is the one held here.
        Instance = this;
        gates = new Gate[walls.Length];
        for (int i = 0; i < walls.Length; i++)
        {
            // Each wall carries its doors, seal edges, blocker and seam by name.
            Transform wall = walls[i], doorA = wall.Find("GateDoor_A"), doorB = wall.Find("GateDoor_B"),
                edgeA = wall.Find("GateEdge_A"), edgeB = wall.Find("GateEdge_B");
            gates[i] = new Gate {
                wall = wall, doorA = doorA, doorB = doorB, edgeA = edgeA, edgeB = edgeB,
                block = wall.Find("GateBlock").GetComponent<Collider>(),
                core = wall.Find("SeamCore").GetComponent<Renderer>(),
                glow = wall.Find("SeamGlow").GetComponent<Renderer>() };
            Gate g = gates[i];
            g.doorAHome = g.doorA.localPosition; g.doorBHome = g.doorB.localPosition;
            g.edgeAHome = g.edgeA.localPosition; g.edgeBHome = g.edgeB.localPosition;
            // Every gate shares this one value, taken from the last wall in the array, so all
            // walls must place door A at the same local z. It has to be set before the centre
            // below is computed from it.
            line = g.doorAHome.z;
            // Where the gate is, in the world — before anything slides.
            g.center = wall.TransformPoint(new Vector3(0f, 3f, line));
            // Sources are placed at g.center, so this must come after it is set.
            g.grind = Source(g, "GateGrind", grindLoop, true);
            g.boom = Source(g, "GateBoom", thud, false);
            g.rubble = Source(g, "GateRubble", null, false);
            // Rubble carries a shorter range than the grind and the thud.
            g.rubble.minDistance = 6f;
            g.rubble.maxDistance = 120f;
        }
        // With a material missing, its particles are never built, and every emitter checks for
        // that.
        if (stoneMaterial != null) { stones = BuildStones(); }
        if (dustMaterial != null) { dust = BuildDust(); }
    }

    AudioSource Source(Gate g, string name, AudioClip clip, bool loop)
    {
        // A fully 3D source at the gate's centre.
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.position = g.center;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = loop;
        source.playOnAwake = false;
        // Fully 3D, with no Doppler, so the listener's motion does not bend the pitch.
        source.spatialBlend = 1f;
        source.minDistance = 14f;
        source.maxDistance = 220f;
        source.dopplerLevel = 0f;
        return source;
    }

    /// <summary>True when this eye has a clear line to an open gate's seam: at its middle
    /// or at either edge of the opening, low and high.</summary>
    public bool SeenThrough(Vector3 eye)
    {
        if (gates == null || Openness <= 0f) { return false; }
        // The opening reaches 0.3 m short of the doors' travel either side.
        float slot = Mathf.Max(0f, Openness * slideDistance - 0.3f);
        foreach (Gate g in gates)
        {
            foreach (float side in new[] { 0f, -slot, slot })
            {
                foreach (float height in new[] { -1.5f, 2.5f })
                {
                    if (Clear(eye, g.center + g.wall.right * side + Vector3.up * height))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    // Any hit that is not a rigidbody or a character blocks the line.
    static bool Clear(Vector3 from, Vector3 to)
    {
        Vector3 ray = to - from;
        // Trigger hits and the Ignore Raycast layer are skipped. Only the first 8 hits are read,
        // and since every one is checked, their order does not matter.
        int n = Physics.RaycastNonAlloc(from, ray.normalized, hits, ray.magnitude, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider c = hits[i].collider;
            // Loose bodies and characters, players among them, do not hide a gate.
            if (c.attachedRigidbody == null && !(c is CharacterController)) { return false; }
        }
        return true;
    }

    public bool IsInside(Vector3 position)
    {
        foreach (Gate g in gates)
        {
            // A position on or past the line of any wall counts as outside. With no gates it is
            // always inside.
            if (g.wall.InverseTransformPoint(position).z >= line) { return false; }
        }
        return true;
    }

    /// <summary>Moves a body standing in a gate's doorway back to just short of the line.
    /// True if one was moved.</summary>
    public bool PullOutOfDoorway(Transform body)
    {
        foreach (Gate g in gates)
        {
            Vector3 position = g.wall.InverseTransformPoint(body.position);
            // The doorway spans the door's home x plus 0.5 m, and 2.2 m either side of the line.
            // Placing the body at 2.6 m keeps it out of that band, so it is not caught again. Only
            // the first matching gate moves it.
            if (Mathf.Abs(position.x) >= Mathf.Abs(g.doorAHome.x) + 0.5f || Mathf.Abs(position.z - line) >= 2.2f) { continue; }
            position.z = line - 2.6f;
            body.position = g.wall.TransformPoint(position);
            return true;
        }
        return false;
    }

    void Update()
    {
        if (DayNightCycle.Instance == null) { return; }
        // For example, with a 600 s cycle: at t = 15 s Openness is 0.5, from 30 s to 570 s it is
        // 1, and at t = 585 s it is 0.5 again. A cycle shorter than 2 × moveSeconds never reaches
        // 1.
        float t = DayNightCycle.Instance.CycleTime, cycle = DayNightCycle.Instance.DaySeconds;
        // Opens over the first moveSeconds of the cycle and shuts over the last.
        Openness = t >= cycle ? 0f : Mathf.Min(Mathf.Clamp01(t / moveSeconds), Mathf.Clamp01((cycle - t) / moveSeconds));
        // Pure data: server and client run it from the same clock, not the network.
        float along = Mathf.SmoothStep(0f, 1f, Openness) * slideDistance;
        // Fastest through the middle of the slide, whatever direction.
        float fast = Moving ? Mathf.Sin(Openness * Mathf.PI) : 0f;

        // True only on the first frame after the doors stop, at either end. Because previous
        // starts at -1, the first Update never counts as a stop. A frame that jumps straight from
        // 0 to 1 never counts as one either.
        bool stopped = previous > 0f && previous < 1f && !Moving;

        // Without headBob, the ear sits at the world origin for the distance checks.
        Vector3 ear = headBob != null ? headBob.transform.position : Vector3.zero;
        float felt = 0f;
        foreach (Gate g in gates)
        {
            // Each edge moves with its door, so the seal stays on the door's moving front. A
            // slides toward +x and B toward −x.
            g.doorA.localPosition = g.doorAHome + Vector3.right * along;
            g.edgeA.localPosition = g.edgeAHome + Vector3.right * along;
            g.doorB.localPosition = g.doorBHome - Vector3.right * along;
            g.edgeB.localPosition = g.edgeBHome - Vector3.right * along;
            // The blocker holds until the doors are 12% open, and again once
            // they are that close to shut.
            g.block.enabled = Openness < 0.12f;
            // The seam only shows while the gate is shut.
            g.core.enabled = g.glow.enabled = Closed;

            // The grinding only sounds while the doors are moving.
            if (Moving && !g.grind.isPlaying) { g.grind.Play(); }
            else if (!Moving && g.grind.isPlaying) { g.grind.Stop(); }
            // Louder and higher as the doors speed up.
            g.grind.volume = Mathf.Lerp(0.35f, 1f, fast);
            g.grind.pitch = Mathf.Lerp(0.85f, 1.05f, fast);

            if (stopped) { g.boom.Play(); }

            // Only clients within 190 m shed stones and dust. The squared compare saves a root.
            bool near = !NetConfig.IsServer && (g.center - ear).sqrMagnitude < ShedRange * ShedRange;
            if (Moving && near) { Shed(g, along, fast); }
            if (stopped && near) { SlamHome(g); }
            // The falloff is quadratic: a gate 35 m away with a 70 m range gives 0.5² = 0.25.
            // Taking the max over gates means the nearest one decides.
            float closeness = 1f - Mathf.Clamp01(Vector3.Distance(ear, g.center) / shakeRange);
            felt = Mathf.Max(felt, closeness * closeness);
        }

        // The jolt is set only on a stop, then decays with a 0.35 s time constant. From 0.12 it
        // falls below 0.002 after 0.35 × ln 60 ≈ 1.4 s.
        if (stopped) { jolt = Mathf.Lerp(joltFar, joltNear, felt); }

        if (headBob != null && Moving) { headBob.Shake(Mathf.Lerp(shakeFar, shakeNear, felt) * Mathf.Lerp(0.4f, 1f, fast)); }
        if (headBob != null && jolt > 0.002f) { headBob.Shake(jolt); }
        jolt *= Mathf.Exp(-Time.deltaTime / 0.35f);
        previous = Openness;
    }

    // The jamb on a side, and the seal edge the same side sweeps across:
    // local to the wall.
    static float Jamb(Gate g, int side) { return side <= 0 ? g.doorBHome.x : g.doorAHome.x; }
    /// <summary>
    /// The edge on side +1 is A's, which slides toward +x, so side × slide follows it in either
    /// direction.
    /// </summary>
    static float Edge(Gate g, int side, float slide) { return (side > 0 ? g.edgeAHome.x : g.edgeBHome.x) + side * slide; }
    static int AnySide() { return Random.value < 0.5f ? 1 : -1; }

    // The shed while the doors move: stones off the jambs and the seal edges,
    // dust around them, and the occasional rubble sound. Rates are per second,
    // emitted as whole particles as they accrue.
    void Shed(Gate g, float slide, float speed)
    {
        // Rates run from 35% at the ends of the slide to 100% at its middle: 12 stones/s at most,
        // 4.2/s at the start. Fractions carry over in stonesDue, so a low frame rate loses none.
        float share = Mathf.Lerp(0.35f, 1f, speed) * Time.deltaTime;
        g.stonesDue += StonesPerSecond * share;
        while (stones != null && g.stonesDue >= 1f)
        {
            g.stonesDue -= 1f;
            int side = AnySide();
            float depth = AnySide(); // which face of the wall
            // Some off the moving seal edge, the rest off the jambs.
            bool head = Random.value < 0.3f;
            Vector3 at = head
                ? new Vector3(Edge(g, side, slide) - side * Random.Range(0.2f, 1.2f), 0f, line + Random.Range(-1.4f, 1.4f))
                : new Vector3(Jamb(g, side) - side * Random.Range(0.03f, 0.3f), 0f, line + depth * Random.Range(1.65f, 1.95f));
            // The power of 1.8 biases the height low. A median roll gives 1.5 + 0.5^1.8 × 30 ≈ 10
            // m.
            at.y = 1.5f + Mathf.Pow(Random.value, 1.8f) * 30f;
            Vector3 heave = new Vector3(-side * Random.Range(0f, 0.6f), Random.Range(-1.2f, 0.2f),
                head ? (at.z - line) * 0.3f : depth * Random.Range(0.3f, 1.1f));
            // Every sixth or seventh stone is 1.8× larger, up to about 0.58.
            Stone(g, at, heave, Random.Range(0.1f, 0.32f) * (Random.value < 0.15f ? 1.8f : 1f));
            if (dust != null && Random.value < 0.5f)
            {
                Puff(g, at, heave * 0.5f + Vector3.down * Random.Range(2f, 4f), Random.Range(0.6f, 1.3f), 0.6f);
            }
        }
        g.dustDue += DustPerSecond * share;
        while (dust != null && g.dustDue >= 1f)
        {
            g.dustDue -= 1f;
            int side = AnySide();
            int depth = AnySide();
            // Mostly off the jambs, else anywhere across the opening.
            float at = Random.value < 0.6f ? Jamb(g, side) - side * Random.Range(0f, 0.6f) : Mathf.Lerp(Edge(g, side, slide), Jamb(g, side), Random.value);
            Puff(g, new Vector3(at, Random.Range(0.3f, 1.4f), line + depth * Random.Range(2.2f, 2.9f)),
                new Vector3(-side * Random.Range(0f, 0.5f), Random.Range(0.3f, 1f), depth * Random.Range(0.8f, 2f)), Random.Range(2.2f, 4.2f), 0.95f);
        }
        // nextRubble starts at 0, so the first rubble sound plays as soon as shedding begins.
        // After that it plays every 1.2 to 3.2 s.
        if (debris != null && debris.Length > 0 && Time.time >= g.nextRubble)
        {
            g.nextRubble = Time.time + Random.Range(1.2f, 3.2f);
            // The one rubble source hops to a random jamb and face for each sound.
            g.rubble.transform.position = g.wall.TransformPoint(new Vector3(
                Jamb(g, AnySide()), 1f, line + AnySide() * 2.2f));
            g.rubble.pitch = Random.Range(0.85f, 1.15f);
            g.rubble.PlayOneShot(debris[Random.Range(0, debris.Length)], Mathf.Lerp(0.5f, 1f, speed));
        }
    }

    // When the doors stop: a last fall of stones and a cloud of dust — off the
    // seam if shut, off the jambs if open.
    void SlamHome(Gate g)
    {
        for (int i = 0; stones != null && i < 64; i++)
        {
            // Alternating sides gives 32 stones per jamb when open.
            int side = i % 2 == 0 ? 1 : -1; // alternate jambs
            float depth = AnySide();
            // Closed is read at the stop. Fully open it is false, so the stones come off the
            // jambs.
            Vector3 at = Closed
                ? new Vector3(Random.Range(-0.8f, 0.8f), 0f, line + depth * Random.Range(2.05f, 2.4f))
                : new Vector3(Jamb(g, side) - side * Random.Range(0.03f, 0.4f), 0f, line + depth * Random.Range(1.65f, 1.95f));
            at.y = 1.5f + Mathf.Pow(Random.value, 1.6f) * 30f;
            Vector3 heave = new Vector3(Random.Range(-0.8f, 0.8f), Random.Range(-1f, 1f), depth * Random.Range(0.6f, 2.2f));
            Stone(g, at, heave, Random.Range(0.12f, 0.45f));
            if (dust != null && i % 2 == 0) { Puff(g, at, heave * 0.5f, Random.Range(0.8f, 1.8f), 0.6f); }
        }
        for (int i = 0; dust != null && i < 40; i++)
        {
            int side = AnySide();
            int depth = AnySide();
            float at = Closed
                ? Random.Range(-1.5f, 1.5f)
                : Jamb(g, side) + side * Random.Range(-1.2f, 0.2f);
            Puff(g, new Vector3(at, Random.Range(0.3f, 2f), line + depth * Random.Range(2.05f, 2.6f)),
                new Vector3(Random.Range(-1.5f, 1.5f), Random.Range(0.3f, 1.2f), depth * Random.Range(1.5f, 3.5f)), Random.Range(2.5f, 5f), 1f);
        }
    }

    void Stone(Gate g, Vector3 at, Vector3 velocity, float size)
    {
        // One stone chunk, placed in the wall's local frame.
        stones.Emit(new ParticleSystem.EmitParams {
            position = g.wall.TransformPoint(at), velocity = g.wall.TransformDirection(velocity),
            // Slabs, not cubes: a chunk torn off a wall is not the same size in all
            // three directions.
            startSize3D = new Vector3(Random.Range(0.7f, 1.3f), Random.Range(0.5f, 1f), Random.Range(0.7f, 1.3f)) * size,
            rotation3D = new Vector3(Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f)),
            startLifetime = Random.Range(5f, 8f), startColor = StoneDark + (StoneLight - StoneDark) * Random.value}, 1);
    }

    void Puff(Gate g, Vector3 at, Vector3 velocity, float size, float alpha)
    {
        Color tone = DustTone * Random.Range(0.9f, 1.1f);
        // Multiplying the colour also scaled its alpha, so alpha is set after the multiply.
        tone.a = alpha;
        dust.Emit(new ParticleSystem.EmitParams {
            position = g.wall.TransformPoint(at), velocity = g.wall.TransformDirection(velocity),
            startSize = size, rotation = Random.Range(0f, 360f),
            startLifetime = Random.Range(3f, 6f), startColor = tone}, 1);
    }

    // Falling stones: gravity, tumbling, bouncing on a floor plane and
    // shrinking away at the end of their life.
    ParticleSystem BuildStones()
    {
        ParticleSystem ps = Particles("GateStones", stoneMaterial, 700);
        ParticleSystem.MainModule main = ps.main;
        main.gravityModifier = 1f;
        // Per-axis size and rotation, as Stone() hands them.
        main.startSize3D = true; main.startRotation3D = true;
        // Spin by speed: they tumble while falling and settle when they stop.
        ParticleSystem.RotationBySpeedModule r = ps.rotationBySpeed;
        r.enabled = true; r.separateAxes = true; r.range = new Vector2(0f, 6f);
        AnimationCurve one = AnimationCurve.Linear(0f, 0f, 1f, 1f),
            back = AnimationCurve.Linear(0f, 0f, 1f, -1f);
        // Each stone gets a random spin between −back and +one, times 8, 5 and 8 rad/s, scaled by
        // its speed across 0 to 6 m/s. A stone at rest does not turn.
        r.x = new ParticleSystem.MinMaxCurve(8f, back, one); r.y = new ParticleSystem.MinMaxCurve(5f, back, one); r.z = new ParticleSystem.MinMaxCurve(8f, back, one);
        // Shrink away at the end rather than pile up for good.
        ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
        size.enabled = true;
        // Full size holds for 85% of the life, so with 5 to 8 s lifetimes the shrink lasts the
        // last 0.75 to 1.2 s.
        size.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.85f, 1f), new Keyframe(1f, 0f)));
        Transform floor = new GameObject("GateFloor").transform;
        floor.SetParent(ps.transform, false);
        // Placed in world space, so the bounce plane is world y = 0 whatever the parent is.
        floor.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        ParticleSystem.CollisionModule c = ps.collision;
        c.enabled = true; c.type = ParticleSystemCollisionType.Planes;
        c.SetPlane(0, floor);
        c.bounce = 0.3f; c.dampen = 0.45f; c.radiusScale = 0.5f;
        // Mesh, or there is no rotation to show at all.
        ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();
        rend.renderMode = ParticleSystemRenderMode.Mesh;
        rend.SetMeshes(new[] { Chunk(11), Chunk(23), Chunk(37) });
        rend.alignment = ParticleSystemRenderSpace.World;
        return ps;
    }

    // Dust: rises slightly, slows, drifts, grows and fades out.
    ParticleSystem BuildDust()
    {
        ParticleSystem ps = Particles("GateDust", dustMaterial, 900);
        ParticleSystem.MainModule main = ps.main;
        main.gravityModifier = -0.015f;
        ParticleSystem.LimitVelocityOverLifetimeModule drag = ps.limitVelocityOverLifetime;
        // The limit of 100 sits far above any speed given here, so only the drag slows dust.
        drag.enabled = true; drag.limit = 100f; drag.drag = 1.1f;
        drag.multiplyDragByParticleSize = false; drag.multiplyDragByParticleVelocity = false;
        ParticleSystem.NoiseModule noise = ps.noise;
        noise.enabled = true; noise.strength = 0.35f; noise.frequency = 0.25f; noise.scrollSpeed = 0.2f;
        ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(1f, 1.6f)));
        ParticleSystem.RotationOverLifetimeModule spin = ps.rotationOverLifetime;
        spin.enabled = true; spin.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
        // Each puff picks one of the four frames of a 2x2 sheet and keeps it.
        ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
        sheet.enabled = true; sheet.numTilesX = 2; sheet.numTilesY = 2;
        sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);
        sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
        ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
        fade.enabled = true;
        Gradient g = new Gradient();
        // This fade multiplies each puff's own alpha, so a 0.6 puff peaks at 0.6 at 12% of its
        // life.
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                new GradientAlphaKey(0.6f, 0.55f), new GradientAlphaKey(0f, 1f) });
        fade.color = g;
        // Sorted back to front by distance.
        ps.GetComponent<ParticleSystemRenderer>().sortMode = ParticleSystemSortMode.Distance;
        return ps;
    }

    ParticleSystem Particles(string name, Material material, int max)
    {
        // A child of the gates, simulated in world space so particles stay where they go.
        GameObject go = new GameObject(name, typeof(ParticleSystem));
        go.transform.SetParent(transform, false);
        ParticleSystem ps = go.GetComponent<ParticleSystem>();
        // Emitted by hand only: no auto play, no emission, no shape.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        main.playOnAwake = false; main.loop = false;
        main.startSpeed = 0f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // SlamHome emits 64 stones and 40 puffs per gate in a single frame, so these caps bound a
        // stop at many gates at once.
        main.maxParticles = max;
        ParticleSystem.EmissionModule emission = ps.emission; emission.enabled = false;
        ParticleSystem.ShapeModule shape = ps.shape; shape.enabled = false;
        ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = material;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return ps;
    }

    // A rough stone chunk: a unit cube with its eight corners jittered, every
    // triangle its own (flat-shaded) and wound to face outward.
    static Mesh Chunk(int seed)
    {
        // Fixed seeds give the same three chunk shapes every run.
        System.Random random = new System.Random(seed);
        // Jitter is ±0.26, so each corner stays 0.24 to 0.76 from the centre on every axis and no
        // face folds through it.
        float Jitter() { return (float)random.NextDouble() * 0.52f - 0.26f; }
        Vector3[] p = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z.
            p[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f)
                + new Vector3(Jitter(), Jitter(), Jitter());
        }
        // All six faces, two triangles apiece.
        int[][] faces = {
            new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 },
            new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 },
            new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 } };
        Vector3[] vertices = new Vector3[36]; Vector2[] uvs = new Vector2[36]; int[] indices = new int[36];
        int at = 0;
        foreach (int[] face in faces)
        {
            // A random offset into the texture for each face.
            Vector2 image = new Vector2((float)random.NextDouble(), (float)random.NextDouble());
            foreach ((int a, int b, int c) in new[] { (face[0], face[1], face[2]), (face[0], face[2], face[3]) })
            {
                Vector3[] t = { p[a], p[b], p[c] };
                // If the face normal points back toward the cube's centre, the winding is swapped
                // so the face points outward. The centre is the origin, and the dot uses three
                // times the triangle's centroid.
                if (Vector3.Dot(Vector3.Cross(t[1] - t[0], t[2] - t[0]), t[0] + t[1] + t[2]) < 0f)
                {
                    Vector3 tmp = t[1]; t[1] = t[2]; t[2] = tmp;
                }
                Vector3 normal = Vector3.Cross(t[1] - t[0], t[2] - t[0]);
                // Near-vertical normals cross with right instead of up, so the cross product never
                // comes out zero.
                Vector3 up = Vector3.Cross(normal, Mathf.Abs(normal.y) > 0.7f ? Vector3.right : Vector3.up).normalized;
                Vector3 along = Vector3.Cross(normal.normalized, up);
                for (int i = 0; i < 3; i++)
                {
                    vertices[at] = t[i];
                    // Planar mapping in the triangle's own plane.
                    uvs[at] = image + new Vector2(Vector3.Dot(t[i], up), Vector3.Dot(t[i], along)) * 0.12f;
                    // No vertex is shared between triangles, so RecalculateNormals gives each
                    // triangle its own flat normal. That is 6 faces × 2 triangles × 3 vertices =
                    // 36.
                    indices[at] = at++;
                }
            }
        }
        // Vertices must be assigned before triangles. The initializer runs in the written order,
        // so that order must stay.
        Mesh mesh = new Mesh { name = "GateChunk", vertices = vertices, uv = uvs, triangles = indices };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
}
