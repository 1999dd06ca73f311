/*
 * Produces the visual and audio effects of gunfire as a scene-wide singleton. It covers muzzle
 * flashes, short-lived muzzle lights, animated tracer lines, ejected brass shells, impact debris,
 * blood sprays and gun sounds, and it also builds held copies of gun models. Awake creates every
 * particle system, light, the shell mesh and the brass physics material once, unless running in
 * batch mode. In batch mode those stay null, and the effect methods return early on their null
 * checks. Callers fire Flash, Tracer, Eject, Impact and Boom, and LateUpdate then animates the
 * lights and tracers each frame from the start times those calls stored.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class GunFx : MonoBehaviour
{
    /// <summary>
    /// Clip groups set in the inspector; array fields are sampled at random per play, while
    /// slideRack and ammoOpen are single clips.
    /// </summary>
    [System.Serializable]
    public class Sounds
    {
        public AudioClip[] pistol;
        public AudioClip[] rifle;
        public AudioClip[] sniper;
        public AudioClip[] shellStone;
        public AudioClip[] shellDirt;
        public AudioClip[] shellBig;
        public AudioClip[] magOut;
        public AudioClip[] magIn;
        public AudioClip[] boltCycle;
        public AudioClip[] dryFire;
        public AudioClip[] grab;
        public AudioClip slideRack;
        public AudioClip[] hitFlesh;
        public AudioClip[] hitStone;
        public AudioClip[] hitWood;
        public AudioClip[] hitDirt;
        public AudioClip ammoOpen;
        public AudioClip[] ammoGrab;
    }

    /// <summary>
    /// What a shot struck. Nothing makes Impact do nothing, and Flesh routes Impact to Bleed
    /// instead of debris.
    /// </summary>
    public enum Struck : byte
    {
        Nothing = 0,
        Stone = 1,
        Wood = 2,
        Dirt = 3,
        Flesh = 4,
    }

    [SerializeField] private GameObject[] models;
    [SerializeField] private Material flashMaterial;
    [SerializeField] private Material tracerMaterial;
    [SerializeField] private Material smokeMaterial;
    [SerializeField] private Material sparkMaterial;
    [SerializeField] private Material dustMaterial;
    [SerializeField] private Material bloodMaterial;
    [SerializeField] private Material brassMaterial;
    [SerializeField] private Sounds sounds;

    /// <summary>
    /// Shells and Tracers cap how many pooled objects are created before the oldest ones are reused
    /// round-robin; Lights is a fixed ring. TracerSpeed is how far the tracer head advances per
    /// second.
    /// </summary>
    private const int Shells = 48;
    private const int Tracers = 24;
    private const int Lights = 3;
    private const float TracerSpeed = 420f;
    public const float ShellLife = 8f;

    /// <summary>
    /// All created in Awake; flash doubles as the marker that setup ran, checked by LateUpdate and
    /// Flash.
    /// </summary>
    private ParticleSystem flash;
    private ParticleSystem fire;
    private ParticleSystem smoke;
    private ParticleSystem sparks;
    private ParticleSystem chips;
    private ParticleSystem blood;
    private ParticleSystem mist;

    private readonly List<GunShell> shells = new List<GunShell>();
    /// <summary>
    /// Each entry holds the tracer's endpoints, the time it was fired and its width. LateUpdate
    /// derives the head and tail positions from these every frame.
    /// </summary>
    private readonly List<(LineRenderer line, Vector3 from, Vector3 to, float start, float width)> tracers =
        new List<(LineRenderer line, Vector3 from, Vector3 to, float start, float width)>();
    private readonly Light[] lights = new Light[Lights];
    /// <summary>
    /// Parallel to lights: lightAt is when each light was switched on, lightPower its peak
    /// intensity.
    /// </summary>
    private readonly float[] lightAt = new float[Lights];
    private readonly float[] lightPower = new float[Lights];

    private int nextShell;
    private int nextTracer;
    private int nextLight;
    private Mesh shellMesh;
    private PhysicsMaterial bounce;
    /// <summary>
    /// Non-spatial source (spatialBlend 0) for the local shooter's own sounds; surfaces is looked
    /// up lazily the first time a surface is needed.
    /// </summary>
    private AudioSource near;
    private PlayerAudio surfaces;

    /// <summary>
    /// Set by every Awake, so the last one to wake wins.
    /// </summary>
    public static GunFx Instance { get; private set; }

    public Sounds Clips => sounds;

    private void Awake()
    {
        Instance = this;
        // Instance is still registered in batch mode, but nothing else is built.
        if (Application.isBatchMode)
        {
            return;
        }

        near = gameObject.AddComponent<AudioSource>();
        near.playOnAwake = false;
        near.spatialBlend = 0f;

        // The last argument is the gravity modifier: smoke is slightly negative so it drifts
        // upward, while sparks, chips and blood fall.
        flash = Particles("Flash", flashMaterial, 16, ParticleSystemRenderMode.Billboard, 0f);
        fire = Particles("Fire", flashMaterial, 64, ParticleSystemRenderMode.Stretch, 0f);
        smoke = Particles("Smoke", smokeMaterial, 160, ParticleSystemRenderMode.Billboard, -0.05f);
        sparks = Particles("Sparks", sparkMaterial, 200, ParticleSystemRenderMode.Stretch, 1.2f);
        chips = Particles("Chips", dustMaterial, 200, ParticleSystemRenderMode.Billboard, 1.4f);
        blood = Particles("Blood", bloodMaterial, 300, ParticleSystemRenderMode.Billboard, 1.6f);
        mist = Particles("Mist", bloodMaterial, 120, ParticleSystemRenderMode.Billboard, 0.1f);

        // Flash, fire, smoke and mist fade to transparent over their life; smoke grows from 1 to
        // 3.5 and mist from 0.6 to 2.2 times their start size.
        Fade(flash, 1f, 0f);
        Fade(fire, 1f, 0f);
        Fade(smoke, 0.35f, 0f);
        Fade(mist, 0.7f, 0f);
        Grow(smoke, 1f, 3.5f);
        Grow(mist, 0.6f, 2.2f);

        // Three warm point lights parented here, kept disabled until Flash claims one.
        for (int i = 0; i < Lights; i++)
        {
            GameObject holder = new GameObject("MuzzleLight");
            holder.transform.SetParent(transform, false);
            lights[i] = holder.AddComponent<Light>();
            lights[i].type = LightType.Point;
            lights[i].color = new Color(1f, 0.72f, 0.38f);
            lights[i].shadows = LightShadows.None;
            lights[i].enabled = false;
        }

        // One mesh and one physics material are shared by every pooled shell.
        shellMesh = ShellMesh();
        bounce = new PhysicsMaterial("Brass")
        {
            bounciness = 0.45f,
            dynamicFriction = 0.5f,
            staticFriction = 0.6f
        };
    }

    private void OnDestroy()
    {
        // Cleared only if this object is still the registered one, so destroying an older
        // duplicate leaves the live instance in place.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void LateUpdate()
    {
        if (flash == null)
        {
            return;
        }

        float now = Time.time;
        for (int i = 0; i < Lights; i++)
        {
            if (!lights[i].enabled)
            {
                continue;
            }
            // Each light fades out over 0.07 s with a quadratic falloff. For example, 0.035 s
            // after the flash left is 0.5, so intensity is a quarter of the stored peak; the light
            // turns off once left reaches 0.
            float left = 1f - (now - lightAt[i]) / 0.07f;
            if (left <= 0f)
            {
                lights[i].enabled = false;
            }
            else
            {
                lights[i].intensity = lightPower[i] * left * left;
            }
        }

        // The head moves at 420 units/s and the tail trails by max(4, width×160). Width 0.05 gives
        // an 8-unit streak; on a 100-unit shot the head arrives at about 0.238 s and the line
        // disables at about 0.257 s, once the tail reaches the end.
        for (int i = 0; i < tracers.Count; i++)
        {
            var (line, from, to, start, width) = tracers[i];
            if (!line.enabled)
            {
                continue;
            }
            float length = Vector3.Distance(from, to);
            float head = (now - start) * TracerSpeed;
            float tail = head - Mathf.Max(4f, width * 160f);
            if (tail >= length)
            {
                line.enabled = false;
            }
            else
            {
                // Max avoids dividing by zero on a zero-length shot. Clamping keeps both ends on
                // the segment, so the streak grows out of from and shrinks into to.
                Vector3 direction = (to - from) / Mathf.Max(length, 0.001f);
                line.SetPosition(0, from + direction * Mathf.Clamp(tail, 0f, length));
                line.SetPosition(1, from + direction * Mathf.Clamp(head, 0f, length));
            }
        }
    }

    /// <summary>
    /// Returns null when no models are assigned or the kind's value is past the end of the array;
    /// the enum value is used directly as the index.
    /// </summary>
    public GameObject Model(Gun.Kind kind)
    {
        if (models == null || (int)kind >= models.Length)
        {
            return null;
        }
        return models[(int)kind];
    }

    /// <summary>
    /// The holder's local scale is the inverse of the parent's lossy scale, so the copy keeps its
    /// authored size under a scaled parent. Without a model, an empty holder is still returned.
    /// </summary>
    public GameObject MakeCopy(Gun.Kind kind, Transform parent)
    {
        GameObject model = Model(kind);
        GameObject holder = new GameObject(Gun.For(kind).name + "_Held");
        holder.transform.SetParent(parent, false);
        Vector3 scale = parent.lossyScale;
        holder.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
        if (model == null)
        {
            return holder;
        }

        GameObject copy = Instantiate(model, holder.transform, false);
        copy.name = "Model";
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        // Colliders are removed so the held copy takes no part in physics. Destroy takes effect at
        // the end of the frame.
        foreach (Collider collider in copy.GetComponentsInChildren<Collider>())
        {
            Destroy(collider);
        }
        // Shadows are switched off on every renderer of the copy.
        foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>())
        {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
        return holder;
    }

    /// <summary>
    /// Searches the copy and all its descendants, root included, and returns the first exact name
    /// match. If nothing matches it falls back to the copy's root rather than null, so a non-null
    /// copy always yields a transform.
    /// </summary>
    public static Transform Node(GameObject copy, string node)
    {
        if (copy == null)
        {
            return null;
        }
        foreach (Transform child in copy.GetComponentsInChildren<Transform>())
        {
            if (child.name == node)
            {
                return child;
            }
        }
        return copy.transform;
    }

    /// <summary>
    /// Automatic guns get an extra ±3% pitch jitter on top of the ±6% every shot gets. The
    /// shooter's own shot plays flat through near, with volume rising from 0.7 to 1 with spec.size.
    /// Other shots go positional through MazeSound.At with values scaled by the same size.
    /// </summary>
    public void Boom(Gun.Kind kind, Vector3 at, bool mine)
    {
        AudioClip[] clips = BoomClips(kind);
        if (clips == null || clips.Length == 0 || MazeSound.Silent)
        {
            return;
        }

        Gun.Spec spec = Gun.For(kind);
        AudioClip clip = clips[Random.Range(0, clips.Length)];
        float pitch = Random.Range(0.94f, 1.06f) * (spec.type == Gun.Class.Automatic ? Random.Range(0.97f, 1.03f) : 1f);
        if (mine)
        {
            near.pitch = pitch;
            near.PlayOneShot(clip, Mathf.Lerp(0.7f, 1f, spec.size));
            return;
        }
        MazeSound.At(clip, at, Mathf.Lerp(0.75f, 1f, spec.size), Mathf.Lerp(5f, 12f, spec.size), Mathf.Lerp(90f, 220f, spec.size), pitch);
    }

    /// <summary>
    /// Any kind other than Pistol or Rifle uses the sniper clips.
    /// </summary>
    private AudioClip[] BoomClips(Gun.Kind kind)
    {
        if (sounds == null)
        {
            return null;
        }
        switch (kind)
        {
            case Gun.Kind.Pistol:
                return sounds.pistol;
            case Gun.Kind.Rifle:
                return sounds.rifle;
            default:
                return sounds.sniper;
        }
    }

    /// <summary>
    /// Everything scales with size: the flash scale runs from 0.18 to 0.7. Two overlapping stars
    /// are emitted, a warm full-size one and then a white core at 60% size.
    /// </summary>
    public void Flash(Vector3 at, Vector3 forward, float size)
    {
        if (flash == null)
        {
            return;
        }

        float scale = Mathf.Lerp(0.18f, 0.7f, size);

        ParticleSystem.EmitParams star = new ParticleSystem.EmitParams
        {
            position = at + forward * scale * 0.25f,
            startSize = scale * Random.Range(0.8f, 1.2f),
            startLifetime = 0.05f,
            rotation = Random.Range(0f, 360f),
            startColor = new Color(1f, 0.85f, 0.55f),
            velocity = Vector3.zero,
            applyShapeToPosition = false
        };
        flash.Emit(star, 1);
        star.startSize *= 0.6f;
        star.startColor = Color.white;
        flash.Emit(star, 1);

        // Flame count is 3 plus round(size×5), so 3 at size 0 and 8 at size 1. The first flame
        // stays nearly on the barrel axis; the rest spread wider.
        int flames = 3 + Mathf.RoundToInt(size * 5f);
        for (int i = 0; i < flames; i++)
        {
            Vector3 direction = (forward + Random.insideUnitSphere * (i == 0 ? 0.05f : 0.35f)).normalized;
            fire.Emit(new ParticleSystem.EmitParams
            {
                position = at,
                velocity = direction * Random.Range(6f, 14f) * Mathf.Lerp(0.6f, 1.4f, size),
                startSize = scale * Random.Range(0.25f, 0.45f),
                startLifetime = Random.Range(0.035f, 0.07f),
                startColor = Color.Lerp(new Color(1f, 0.55f, 0.15f), new Color(1f, 0.9f, 0.6f), Random.value)
            }, 1);
        }

        // One to five smoke puffs, drifting forward and slightly upward, that last longer for
        // larger guns.
        int puffs = 1 + Mathf.RoundToInt(size * 4f);
        for (int i = 0; i < puffs; i++)
        {
            smoke.Emit(new ParticleSystem.EmitParams
            {
                position = at + forward * Random.Range(0.02f, 0.2f),
                velocity = forward * Random.Range(0.4f, 1.6f) + Random.insideUnitSphere * 0.3f + Vector3.up * 0.25f,
                startSize = scale * Random.Range(0.6f, 1.1f),
                startLifetime = Random.Range(0.5f, 1.1f) * Mathf.Lerp(0.8f, 1.6f, size),
                startColor = new Color(0.75f, 0.74f, 0.72f, 1f),
                rotation = Random.Range(0f, 360f)
            }, 1);
        }

        // Claims the next light in the ring, so with three lights the oldest of three rapid shots
        // is reused.
        Light light = lights[nextLight];
        lightAt[nextLight] = Time.time;
        lightPower[nextLight] = Mathf.Lerp(1.2f, 4.5f, size);
        nextLight = (nextLight + 1) % Lights;
        light.transform.position = at + forward * 0.1f;
        light.range = Mathf.Lerp(4f, 9f, size);
        // nextLight has already advanced, so stepping back one slot reads the peak just stored.
        // For example, writing slot 2 advances nextLight to 0, and (0 + 3 − 1) % 3 is 2 again.
        light.intensity = lightPower[(nextLight + Lights - 1) % Lights];
        light.enabled = true;
    }

    /// <summary>
    /// Creates line renderers until there are 24, then reuses them in order. A reused tracer still
    /// in flight restarts from the new shot.
    /// </summary>
    public void Tracer(Vector3 from, Vector3 to, float size)
    {
        if (tracerMaterial == null || MazeSound.Silent)
        {
            return;
        }

        float width = Mathf.Lerp(0.012f, 0.05f, size);
        // While the pool is growing, nextTracer equals the entry count before the Add, so index
        // points at the line just created.
        if (tracers.Count < Tracers)
        {
            GameObject holder = new GameObject("Tracer");
            holder.transform.SetParent(transform, false);
            LineRenderer created = holder.AddComponent<LineRenderer>();
            created.sharedMaterial = tracerMaterial;
            created.positionCount = 2;
            created.useWorldSpace = true;
            created.numCapVertices = 2;
            created.shadowCastingMode = ShadowCastingMode.Off;
            created.receiveShadows = false;
            tracers.Add((created, from, to, 0f, width));
        }

        int index = nextTracer;
        nextTracer = (nextTracer + 1) % Tracers;
        LineRenderer line = tracers[index].line;
        // Thin at the tail end and full width at the head; the start colour has zero alpha, so the
        // streak fades toward its tail.
        line.widthCurve = new AnimationCurve(new Keyframe(0f, width * 0.3f), new Keyframe(1f, width));
        line.startColor = new Color(1f, 0.7f, 0.35f, 0f);
        line.endColor = new Color(1f, 0.9f, 0.7f, 1f);
        // Both points start at from, so nothing shows until LateUpdate extends the head.
        line.SetPosition(0, from);
        line.SetPosition(1, from);
        line.enabled = true;
        tracers[index] = (line, from, to, Time.time, width);
    }

    /// <summary>
    /// Builds brass shells until 48 exist, then reuses the oldest. nextShell only advances in the
    /// reuse branch, so the first reuse takes index 0.
    /// </summary>
    public void Eject(Vector3 at, Quaternion gun, Vector3 carried, float size, Collider ignore)
    {
        if (shellMesh == null)
        {
            return;
        }

        GunShell shell;
        if (shells.Count < Shells)
        {
            GameObject holder = new GameObject("Shell", typeof(MeshFilter), typeof(MeshRenderer), typeof(CapsuleCollider), typeof(Rigidbody));
            holder.transform.SetParent(transform, false);
            holder.GetComponent<MeshFilter>().sharedMesh = shellMesh;
            MeshRenderer renderer = holder.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = brassMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            CapsuleCollider capsule = holder.GetComponent<CapsuleCollider>();
            // The capsule lies on the Z axis with radius 0.5 and height 2, matching the unit shell
            // mesh, so the transform scale sizes collider and mesh together.
            capsule.direction = 2;
            capsule.radius = 0.5f;
            capsule.height = 2f;
            capsule.sharedMaterial = bounce;
            Rigidbody body = holder.GetComponent<Rigidbody>();
            body.mass = 0.012f;
            body.linearDamping = 0.05f;
            body.angularDamping = 0.05f;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            shell = holder.AddComponent<GunShell>();
            shells.Add(shell);
        }
        else
        {
            shell = shells[nextShell];
            nextShell = (nextShell + 1) % Shells;
        }

        float thickness = Mathf.Lerp(0.009f, 0.02f, size);
        float length = Mathf.Lerp(0.02f, 0.085f, size);
        // The mesh is 2 units long, so halving length on Z makes the world length equal to length.
        // At size 1 the shell is 0.02 across and 0.085 long.
        shell.transform.localScale = new Vector3(thickness, thickness, length * 0.5f);

        Vector3 right = gun * Vector3.right;
        Vector3 up = gun * Vector3.up;
        // The shell inherits the carried velocity, then gets thrown to the gun's right and upward
        // with a small backward push.
        Vector3 velocity = carried + right * Random.Range(2.2f, 3.6f) + up * Random.Range(1.4f, 2.6f) - gun * Vector3.forward * Random.Range(0f, 0.6f);
        Vector3 spin = gun * new Vector3(Random.Range(-25f, 25f), Random.Range(-40f, 40f), Random.Range(-8f, 8f));
        // The yaw of 90 degrees turns the shell's long axis from the gun's forward onto its right
        // side. The ignore collider and size are passed on to the shell.
        shell.Throw(at, gun * Quaternion.Euler(0f, 90f, 0f), velocity, spin, size, ignore);
    }

    /// <summary>
    /// Sound of a shell landing; contacts slower than 0.6 make no sound.
    /// </summary>
    public void Clink(Vector3 at, float speed, float size)
    {
        if (sounds == null || speed < 0.6f)
        {
            return;
        }
        if (surfaces == null)
        {
            surfaces = FindAnyObjectByType<PlayerAudio>();
        }

        bool soft = false;
        // A short downward ray from just above the contact finds the ground. A surface at or below
        // Dirt in PlayerAudio's order counts as soft.
        if (surfaces != null && Physics.Raycast(at + Vector3.up * 0.15f, Vector3.down, out RaycastHit hit, 0.4f, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
        {
            PlayerAudio.Surface surface = surfaces.SurfaceAt(hit);
            soft = surface <= PlayerAudio.Surface.Dirt;
        }

        // Soft ground picks dirt clips. Otherwise shells with size above 0.5 use the big clips,
        // and the rest use stone clips.
        AudioClip[] clips = soft ? sounds.shellDirt : size > 0.5f ? sounds.shellBig : sounds.shellStone;
        if (clips == null || clips.Length == 0)
        {
            return;
        }
        // Volume grows with impact speed up to 4, capped at 0.55; for example, speed 2 gives
        // 0.275.
        MazeSound.At(clips[Random.Range(0, clips.Length)], at, Mathf.Clamp01(speed / 4f) * 0.55f, 0.6f, 14f, Random.Range(0.92f, 1.1f));
    }

    /// <summary>
    /// Maps PlayerAudio's surface to Struck. It falls back to Stone when no PlayerAudio exists,
    /// treats every surface other than Wood and Stone as Dirt, and never returns Nothing or Flesh.
    /// </summary>
    public Struck SurfaceOf(RaycastHit hit)
    {
        if (surfaces == null)
        {
            surfaces = FindAnyObjectByType<PlayerAudio>();
        }
        if (surfaces == null)
        {
            return Struck.Stone;
        }

        switch (surfaces.SurfaceAt(hit))
        {
            case PlayerAudio.Surface.Wood:
                return Struck.Wood;
            case PlayerAudio.Surface.Stone:
                return Struck.Stone;
            default:
                return Struck.Dirt;
        }
    }

    /// <summary>
    /// blood doubles as the setup marker here. A Flesh hit plays a louder sound (0.9 against 0.6)
    /// and hands off to Bleed, skipping debris.
    /// </summary>
    public void Impact(Vector3 at, Vector3 normal, Vector3 along, Struck what, float size)
    {
        if (blood == null || what == Struck.Nothing)
        {
            return;
        }

        AudioClip[] clips = null;
        if (sounds != null)
        {
            switch (what)
            {
                case Struck.Flesh:
                    clips = sounds.hitFlesh;
                    break;
                case Struck.Stone:
                    clips = sounds.hitStone;
                    break;
                case Struck.Wood:
                    clips = sounds.hitWood;
                    break;
                default:
                    clips = sounds.hitDirt;
                    break;
            }
        }
        if (clips != null && clips.Length != 0)
        {
            MazeSound.At(clips[Random.Range(0, clips.Length)], at, what == Struck.Flesh ? 0.9f : 0.6f, 1.5f, 30f, Random.Range(0.9f, 1.1f));
        }

        if (what == Struck.Flesh)
        {
            Bleed(at, along, size);
            return;
        }

        // Dust colour per material tints both the chips and the puff.
        Color dust;
        switch (what)
        {
            case Struck.Stone:
                dust = new Color(0.66f, 0.64f, 0.6f);
                break;
            case Struck.Wood:
                dust = new Color(0.62f, 0.48f, 0.32f);
                break;
            default:
                dust = new Color(0.45f, 0.38f, 0.28f);
                break;
        }

        // Chips fly mostly out along the surface normal, biased by half the reflected shot
        // direction. Their number runs from 5 at size 0 to 22 at size 1.
        Vector3 bounceOff = Vector3.Reflect(along, normal);
        int pieces = Mathf.RoundToInt(Mathf.Lerp(5f, 22f, size));
        for (int i = 0; i < pieces; i++)
        {
            chips.Emit(new ParticleSystem.EmitParams
            {
                position = at + normal * 0.02f,
                startColor = dust,
                velocity = (normal + bounceOff * 0.5f + Random.insideUnitSphere * 0.8f).normalized * Random.Range(1f, 4.5f),
                startSize = Random.Range(0.015f, 0.05f) * Mathf.Lerp(1f, 1.8f, size),
                startLifetime = Random.Range(0.4f, 0.9f)
            }, 1);
        }

        // A single dust puff using the material colour at 0.8 alpha.
        smoke.Emit(new ParticleSystem.EmitParams
        {
            position = at + normal * 0.05f,
            velocity = normal * 0.6f,
            startColor = new Color(dust.r, dust.g, dust.b, 0.8f),
            startSize = Mathf.Lerp(0.25f, 0.8f, size),
            startLifetime = Random.Range(0.6f, 1.2f),
            rotation = Random.Range(0f, 360f)
        }, 1);

        // Sparks are added only on stone: 6 to 18 of them, thrown mainly along the ricochet
        // direction.
        if (what != Struck.Stone)
        {
            return;
        }

        int count = Mathf.RoundToInt(Mathf.Lerp(6f, 18f, size));
        for (int i = 0; i < count; i++)
        {
            sparks.Emit(new ParticleSystem.EmitParams
            {
                position = at + normal * 0.02f,
                startColor = new Color(1f, Random.Range(0.6f, 0.85f), 0.35f),
                velocity = (bounceOff + normal * 0.4f + Random.insideUnitSphere * 0.6f).normalized * Random.Range(4f, 11f),
                startSize = Random.Range(0.012f, 0.025f),
                startLifetime = Random.Range(0.12f, 0.35f)
            }, 1);
        }
    }

    /// <summary>
    /// Two of every three drops (i % 3 != 0) exit along the shot at up to 9 units/s, while every
    /// third sprays back toward the shooter at up to 4. At size 0 there are 10 drops, and indices
    /// 0, 3, 6 and 9 go back, giving 4 back and 6 through.
    /// </summary>
    public void Bleed(Vector3 at, Vector3 along, float size)
    {
        if (blood == null)
        {
            return;
        }

        int drops = Mathf.RoundToInt(Mathf.Lerp(10f, 40f, size));
        for (int i = 0; i < drops; i++)
        {
            bool through = i % 3 != 0;
            Vector3 direction = ((through ? along : -along) + Random.insideUnitSphere * 0.7f + Vector3.up * 0.2f).normalized;
            blood.Emit(new ParticleSystem.EmitParams
            {
                position = at,
                velocity = direction * Random.Range(1.5f, through ? 9f : 4f) * Mathf.Lerp(0.8f, 1.5f, size),
                startColor = new Color(Random.Range(0.42f, 0.62f), 0.02f, 0.02f, 1f),
                startSize = Random.Range(0.025f, 0.07f),
                startLifetime = Random.Range(0.4f, 0.9f)
            }, 1);
        }

        // One mist puff just past the wound, drifting with the shot.
        mist.Emit(new ParticleSystem.EmitParams
        {
            position = at + along * 0.1f,
            velocity = along * 0.8f,
            startColor = new Color(0.45f, 0.02f, 0.02f, 0.75f),
            startSize = Mathf.Lerp(0.35f, 1f, size),
            startLifetime = Random.Range(0.35f, 0.6f),
            rotation = Random.Range(0f, 360f)
        }, 1);
    }

    /// <summary>
    /// With no position the clip plays flat through near. With a position it goes through
    /// MazeSound.At with ±4% pitch jitter.
    /// </summary>
    public void Play(AudioClip clip, Vector3? at, float volume = 0.8f)
    {
        if (clip == null || MazeSound.Silent)
        {
            return;
        }
        if (at.HasValue)
        {
            MazeSound.At(clip, at.Value, volume, 1f, 18f, Random.Range(0.96f, 1.04f));
            return;
        }
        near.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// Picks one clip at random; a null or empty array plays nothing.
    /// </summary>
    public void Play(AudioClip[] clips, Vector3? at, float volume = 0.8f)
    {
        if (clips != null && clips.Length != 0)
        {
            Play(clips[Random.Range(0, clips.Length)], at, volume);
        }
    }

    /// <summary>
    /// Builds a system that emits only through explicit Emit calls: looping, automatic emission and
    /// shape are all off, and start speed is 0. World simulation space keeps emitted particles in
    /// place when this object moves.
    /// </summary>
    private ParticleSystem Particles(string name, Material material, int max, ParticleSystemRenderMode mode, float gravity)
    {
        GameObject holder = new GameObject("Gun" + name, typeof(ParticleSystem));
        holder.transform.SetParent(transform, false);
        ParticleSystem system = holder.GetComponent<ParticleSystem>();
        // Clears anything the freshly added system might have started before its settings change.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = system.main;
        main.playOnAwake = false;
        main.loop = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = max;
        main.gravityModifier = gravity;
        main.startSpeed = 0f;

        ParticleSystem.EmissionModule emission = system.emission;
        emission.enabled = false;
        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = false;

        ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = mode;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        // Stretched systems elongate along their velocity, which streaks fire and sparks.
        if (mode == ParticleSystemRenderMode.Stretch)
        {
            renderer.velocityScale = 0.03f;
            renderer.lengthScale = 1f;
        }
        return system;
    }

    /// <summary>
    /// The colour keys stay white, so only the alpha ramps from from to to over each particle's
    /// life.
    /// </summary>
    private static void Fade(ParticleSystem system, float from, float to)
    {
        ParticleSystem.ColorOverLifetimeModule colors = system.colorOverLifetime;
        colors.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(from, 0f), new GradientAlphaKey(to, 1f) });
        colors.color = gradient;
    }

    /// <summary>
    /// The curve is normalised to the end size and scaled back by to. For smoke this is 1/3.5 ≈
    /// 0.286 rising to 1, times 3.5, giving 1 to 3.5.
    /// </summary>
    private static void Grow(ParticleSystem system, float from, float to)
    {
        ParticleSystem.SizeOverLifetimeModule sizes = system.sizeOverLifetime;
        sizes.enabled = true;
        sizes.size = new ParticleSystem.MinMaxCurve(to, new AnimationCurve(new Keyframe(0f, from / to), new Keyframe(1f, 1f)));
    }

    /// <summary>
    /// Builds a ten-sided cylinder of radius 0.5 running from z −1 to 1: a tube of 22 vertices plus
    /// two caps of 12 each, 46 in all.
    /// </summary>
    private static Mesh ShellMesh()
    {
        List<Vector3> vertices = new List<Vector3>();
        List<Vector3> normals = new List<Vector3>();
        List<int> triangles = new List<int>();

        // Running to 10 repeats the first angle at 2π, giving the seam its own vertices so the
        // last quad closes the ring.
        for (int i = 0; i <= 10; i++)
        {
            float angle = i * Mathf.PI * 2f / 10f;
            Vector3 ring = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            vertices.Add(ring * 0.5f + Vector3.back);
            vertices.Add(ring * 0.5f + Vector3.forward);
            normals.Add(ring);
            normals.Add(ring);
        }
        for (int i = 0; i < 10; i++)
        {
            int first = i * 2;
            // Two triangles per side join this ring pair to the next.
            triangles.AddRange(new[] { first, first + 2, first + 1, first + 1, first + 2, first + 3 });
        }

        // Caps get their own vertices so they can carry flat end normals instead of the tube's
        // radial ones.
        foreach (float end in new[] { -1f, 1f })
        {
            int center = vertices.Count;
            vertices.Add(new Vector3(0f, 0f, end));
            normals.Add(new Vector3(0f, 0f, end));
            for (int i = 0; i <= 10; i++)
            {
                float angle = i * Mathf.PI * 2f / 10f;
                vertices.Add(new Vector3(Mathf.Cos(angle) * 0.5f, Mathf.Sin(angle) * 0.5f, end));
                normals.Add(new Vector3(0f, 0f, end));
            }
            for (int i = 0; i < 10; i++)
            {
                // Winding is mirrored at the −1 end so both caps face outward.
                if (end > 0f)
                {
                    triangles.AddRange(new[] { center, center + 1 + i, center + 2 + i });
                }
                else
                {
                    triangles.AddRange(new[] { center, center + 2 + i, center + 1 + i });
                }
            }
        }

        Mesh mesh = new Mesh { name = "Shell" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetTriangles(triangles, 0);
        // Normals were set explicitly, so only the bounds are recalculated.
        mesh.RecalculateBounds();
        return mesh;
    }
}
