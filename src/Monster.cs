/*
 * Runs one maze creature as a state machine driven from Update. On the machine that runs it, Sense
 * picks a prey by distance and line of sight. The Roam, Hunt, Swing, Wall, Leap, Fall and Reel
 * steps then choose a goal and a speed, and Move turns them into motion clamped to the maze.
 * TakeHit, Seize, Hold, Throw and Splat push it into reeling, death or the seized states. On every
 * other machine Shadow is true: ShadowUpdate replays timestamped poses from Receive a little
 * behind a render clock, and Become repeats the state changes with their sounds and strikes.
 * TakeOver and Shade swap the two roles, and the static All list and the Killed and Unkilled
 * events are shared by every creature.
 */
using System.Collections.Generic;
using UnityEngine;

// A maze creature: roams, hunts, climbs walls and leaps, and can be seized and thrown. One machine runs it;
// the others follow copies of it.

public class Monster : MonoBehaviour
{
    /// <summary>
    /// Fixed tuning for one kind, built only by For. In the shown code, height below 1.2 lays the
    /// collider and head test along the body, reach and windup drive the melee swing, walk and run
    /// are speeds in units per second, climbs allows wall climbing and pitch scales every sound the
    /// creature makes.
    /// </summary>
    public readonly struct Stats
    {
        public readonly string name;
        public readonly int level;
        public readonly float health;
        public readonly float damage;
        public readonly float reach;
        public readonly float windup;
        public readonly float cooldown;
        public readonly float walk;
        public readonly float run;
        public readonly float height;
        public readonly float radius;
        public readonly float rarity;
        public readonly int ring;
        public readonly bool climbs;
        public readonly float pitch;

        public Stats(string name, int level, float health, float damage, float reach, float windup,
            float cooldown, float walk, float run, float height, float radius, float rarity,
            int ring, bool climbs, float pitch)
        {
            this.name = name; this.level = level; this.health = health; this.damage = damage;
            this.reach = reach; this.windup = windup; this.cooldown = cooldown; this.walk = walk;
            this.run = run; this.height = height; this.radius = radius; this.rarity = rarity;
            this.ring = ring; this.climbs = climbs; this.pitch = pitch;
        }
    }

    // The five kinds.
    public enum Kind { Crawler, Skullhead, Longneck, Slasher, Cyclops }

    /// <summary>
    /// Set once in Init. Update does nothing while layout is still null, so Init must run before
    /// the creature acts.
    /// </summary>
    private Kind kind;
    private Stats stats;
    private MazeLayout layout;
    private Prey target;
    /// <summary>
    /// The prey handed over at Init. Sense keeps favouring it over strangers even after the target
    /// has changed.
    /// </summary>
    private Prey quarry;
    /// <summary>
    /// Recomputed every Update on the running machine: true when any prey is within SleepDistance.
    /// A sleeping creature still flails if seized and can still leave if it is part of a horde.
    /// </summary>
    private bool awake = true;
    private bool shown = true;
    private Voice voice;
    private AudioSource mouth;
    private Transform body;
    private Ragdoll ragdoll;
    private CreatureAnimation motion;
    private Renderer[] renderers;
    private Collider[] colliders;

    /// <summary>
    /// Set from the night flag in Init. Such creatures run Leave every frame and are destroyed once
    /// nobody is hunted and none of the living prey can see them.
    /// </summary>
    private bool horde;
    /// <summary>
    /// Time at which a pending alert cry sounds. A value of -1 means no cry is waiting.
    /// </summary>
    private float cryAt = -1f;

    private Pack pack;
    /// <summary>
    /// A random sideways offset from the pack leader, 1.5 to 3.5 units long, so followers spread
    /// around the leader instead of stacking on it.
    /// </summary>
    private Vector3 packOffset;
    /// <summary>
    /// Starts far in the past so that the half-second "seen just now" tests in Hunt fail until a
    /// real sighting.
    /// </summary>
    private float lastSeen = -999f;
    private float chargeUntil;

    /// <summary>
    /// The numeric order is load-bearing. Hunting tests the range Hunt to Fall, and the integer
    /// value is sent as the wire code, so reordering or inserting values changes what other
    /// machines read.
    /// </summary>
    private enum State { Roam, Hunt, Swing, Reel, Wall, Leap, Fall, Dead,
        // Carried and flung about by the player.
        Held, Thrown, Smear, Landed }
    private State state;
    private float hp;
    /// <summary>
    /// Time spent in the current state. Enter resets it, and every timed step (swing windup, reel
    /// recovery, leaps, the splat slide) reads it.
    /// </summary>
    private float stateTime;
    private float nextSwing;
    /// <summary>
    /// Sense runs at most five times a second; this holds the time of the next check.
    /// </summary>
    private float senseTime;
    /// <summary>
    /// Throttles the maze path search in Hunt to once every 0.4 seconds.
    /// </summary>
    private float pathTime;
    private float pause;
    private float nextSound;
    private float nextClimb;
    private float hiddenFor;
    /// <summary>
    /// Whether the current swing has already dealt its blow. Enter clears it, so each swing strikes
    /// at most once.
    /// </summary>
    private bool struck;
    /// <summary>
    /// Set when a knocked body has hit a wall during this reel. Enter clears it for every state
    /// except Reel, which is why Slam sets it only after entering Reel.
    /// </summary>
    private bool slammed;
    /// <summary>
    /// A random value from -1 to 1 picked on each Reel; Animate turns it into a sideways roll while
    /// the body is tossed.
    /// </summary>
    private float lean;
    private Vector3 velocity;
    /// <summary>
    /// An outside push added on top of the walking velocity. Move fades it toward zero at KnockFade
    /// per second, so a knock of 8 dies out in half a second.
    /// </summary>
    private Vector3 knock;
    private Vector3 lastSeenAt;
    private Vector3 waypoint;
    /// <summary>
    /// Start, end and duration of a ballistic move. Leap, Fall, DropOff and Drop share these three
    /// fields.
    /// </summary>
    private Vector3 leapFrom;
    private Vector3 leapTo;
    private float leapTime;
    private Vector2Int previousCell;

    /// <summary>
    /// Wall position in the wall's own frame: the cell, the side index 0 to 3, wallAt.x along the
    /// face from the cell centre and wallAt.y as height, with wallDir as a unit heading in that
    /// plane.
    /// </summary>
    private Vector2Int wallCell;
    private int face;
    private Vector2 wallAt;
    private Vector2 wallDir = Vector2.up;

    /// <summary>
    /// Gun code for a bare melee hit. TakeHit passes it when no gun is given.
    /// </summary>
    public const int Melee = -1;
    /// <summary>
    /// Marks that no kill has been credited, so Revive raises Unkilled only after a real credit.
    /// </summary>
    private const int NoKill = -2;
    private const float Sight = 24f;
    /// <summary>
    /// Prey closer than this are sensed through walls. Beyond it, up to Sight, a clear ray is
    /// needed.
    /// </summary>
    private const float Hearing = 4f;
    private const float GiveUp = 7f;
    private const float SleepDistance = 60f;
    /// <summary>
    /// How long after a charge the hunt runs at ChargeSpeed times the run speed.
    /// </summary>
    private const float ChargeSeconds = 5f;
    private const float ChargeSpeed = 1.2f;
    /// <summary>
    /// At most this many creatures may be winding up against one prey at the same time, counted
    /// through the prey's Swinging value.
    /// </summary>
    private const int Swingers = 3;
    /// <summary>
    /// Heights on a wall: Cruise while the target is 10 or more units away, Perch when closer, from
    /// where a leap can follow.
    /// </summary>
    private const float Cruise = 6.5f;
    private const float Perch = 3.2f;
    private const float LeapRange = 6.5f;
    /// <summary>
    /// Used for drop times as sqrt(2h/g). A 3.2-unit drop takes sqrt(6.4/18), about 0.6 seconds.
    /// </summary>
    private const float Gravity = 18f;
    private const float SplatDamage = 120f;
    private const float LandDamage = 35f;
    private const float KnockFade = 16f;

    private float heldAt;
    private float slide;
    private Vector3 flight;
    private Vector3 tumbleAxis;
    private Vector3 restScale = Vector3.one;
    private Vector3 splatAt;
    private Vector3 splatNormal;
    private Vector3 wallUp;
    private bool onFloor;
    private BloodSmear.Streak streak;

    /// <summary>
    /// Shared by all creatures, so only one idle sound starts in any 0.6-second window across the
    /// whole maze.
    /// </summary>
    private static float nextIdleSlot;
    /// <summary>
    /// A noise position from Hear, followed while roaming until heardUntil passes or the creature
    /// reaches that cell.
    /// </summary>
    private Vector3? heard;
    private float heardUntil;
    private float yelpAt = -99f;

    /// <summary>
    /// The default arm covers Cyclops and any other value of Kind.
    /// </summary>
    public static Stats For(Kind kind) => kind switch
    {
        Kind.Crawler => new Stats("ползущий мутант", 1, 22f, 4f, 1.5f, 0.35f, 1.1f, 1.2f, 3.8f, 0.9f, .45f, 10f, 1, true, 1.3f),
        Kind.Skullhead => new Stats("черепоголовый", 2, 40f, 6f, 1.9f, 0.45f, 1.3f, 1f, 4.2f, 2.1f, .4f, 6f, 2, false, 1.1f),
        Kind.Longneck => new Stats("длинношей", 3, 64f, 9f, 2.5f, 0.55f, 1.5f, 0.9f, 4f, 2.4f, .45f, 3.5f, 3, false, .95f),
        Kind.Slasher => new Stats("мертвец с клинками", 4, 90f, 12f, 2.1f, 0.4f, 1.1f, 1.1f, 5f, 2f, .4f, 2f, 4, false, .85f),
        _ => new Stats("ночной циклоп", 5, 140f, 18f, 2.4f, 0.7f, 1.8f, 1f, 4.4f, 2.2f, .6f, 1.2f, 5, true, .7f),
    };

    /// <summary>
    /// Members are kept in join order, so Leader is the first one still alive and leadership passes
    /// down the list as members die.
    /// </summary>
    public class Pack
    {
        public readonly List<Monster> members = new();
        public Monster Leader => members.Find(m => m != null && !m.Dead);

        /// <summary>
        /// Every living member run on this machine takes the caller's target and charges at the
        /// caller's last sighting. The caller cries at once and the others 0.1 to 0.7 seconds
        /// later, so the cries come one after another.
        /// </summary>
        public void Rally(Monster from)
        {
            foreach (var member in members)
                if (member != null && !member.Dead && !member.Shadow)
                {
                    member.target = from.target;
                    member.Charge(from.lastSeenAt, member == from ? 0f : Random.Range(.1f, .7f));
                }
        }
    }

    /// <summary>
    /// Clip sets by mood. Any array may be null or empty; Say and Call then stay silent.
    /// </summary>
    [System.Serializable] public class Voice
    {
        public AudioClip[] growl, moan, alert, attack, hurt, death, chitter, pounce, bite;
    }

    /// <summary>
    /// One pose received from the running machine, stamped with the sender's clock.
    /// </summary>
    private struct Sample
    {
        public float time;
        public Vector3 position;
        public Quaternion rotation;
        public State state;
    }

    public Stats Info => stats;
    public Kind Type => kind;
    public bool Dead => state == State.Dead;
    public bool Horde => horde;
    /// <summary>
    /// True only for the local prey, and only in Hunt, Swing, Reel, Wall, Leap, Fall or Landed,
    /// which is why Landed is tested apart from the range.
    /// </summary>
    public bool Hunting => target != null && target.IsLocal &&
        (state >= State.Hunt && state <= State.Fall || state == State.Landed);
    public Prey Target => target;
    public int StateIndex => (int)state;
    public float Health => hp;
    public bool Swinging => state == State.Swing;

    // A creature's state is also its wire code.
    public static bool IsDead(int stateIndex) => stateIndex == (int)State.Dead;

    /// <summary>
    /// Matches the instance Seized property, but for a wire code.
    /// </summary>
    public static bool IsSeized(int stateIndex) => stateIndex == (int)State.Held ||
        stateIndex == (int)State.Thrown || stateIndex == (int)State.Smear;

    /// <summary>
    /// Holds every enabled creature. OnEnable and OnDisable keep it current.
    /// </summary>
    public static readonly List<Monster> All = new();

    /// <summary>
    /// Runs at subsystem registration, before a scene loads, so the list, the idle slot and the
    /// event subscribers do not carry over into a new play session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        All.Clear();
        nextIdleSlot = 0f;
        Killed = null;
        Unkilled = null;
    }

    // Told of a kill made here, and the gun that made it.
    public static event System.Action<Monster, int> Killed;

    // Told that a kill made here was taken back.
    public static event System.Action<Monster, int> Unkilled;

    /// <summary>
    /// Only live, roaming creatures run here that have no target react, and only strictly inside
    /// the radius. They hold the noise for 30 seconds and lose any pause, so Roam picks a path
    /// toward it on the same frame.
    /// </summary>
    public static void Hear(Vector3 at, float radius)
    {
        foreach (var monster in All)
        {
            if (monster == null || monster.Dead || monster.Shadow ||
                monster.state != State.Roam || monster.target != null) continue;
            if ((monster.transform.position - at).sqrMagnitude >= radius * radius) continue;

            // Only the sound: this creature must still go out and find it, so it wanders off
            // after a bit instead of standing at the spot.
            monster.heard = at;
            monster.heardUntil = Time.time + 30f;
            monster.pause = 0f;
        }
    }

    // Gives a sharp cry, if one is ready. Returns whether it spoke.
    public bool Call()
    {
        // Any sound already playing blocks the cry, so a cry never overlaps another sound from
        // this creature.
        if (mouth == null || voice == null || state == State.Dead || mouth.isPlaying) return false;
        // Uses the same clip choice as Mutter: moans for Skullhead and Slasher, chitter for
        // Crawler, growls for the rest.
        var clips = kind == Kind.Skullhead || kind == Kind.Slasher ? voice.moan : kind == Kind.Crawler ? voice.chitter : voice.growl;
        if (clips == null || clips.Length == 0) return false;

        // The cry carries far for a few seconds, then the range goes back where it was.
        float far = mouth.maxDistance;
        mouth.maxDistance = 140f;
        mouth.pitch = stats.pitch * Random.Range(0.85f, 1f);
        mouth.PlayOneShot(clips[Random.Range(0, clips.Length)]);
        // With the usual 45, the range goes to 140 and Unfocus puts 45 back after four seconds. A
        // second cry inside those seconds reads 140, starts no coroutine, and the first coroutine
        // still restores 45.
        if (far < 140f) StartCoroutine(Unfocus(far)); // a cry still carrying far leaves the earlier one to bring it back
        return true;
    }

    /// <summary>
    /// Restores the range saved before a cry, four seconds later.
    /// </summary>
    private System.Collections.IEnumerator Unfocus(float far)
    {
        yield return new WaitForSeconds(4f);
        mouth.maxDistance = far;
    }

    public int Id { get; private set; }
    public bool Shadow { get; private set; }
    public int Borrower { get; set; }
    public int Seed { get; private set; }

    // Places it where it was written down, with the health it had.
    public void Restore(Vector3 position, float yaw, float health)
    {
        transform.SetPositionAndRotation(position, Quaternion.Euler(0, yaw, 0));
        hp = Mathf.Clamp(health, 1, stats.health);
    }
    /// <summary>
    /// Wires the creature up: joins the pack, takes the kind's stats, builds the collider,
    /// rigidbody and audio, and registers with MonsterSync. It must come before Update can act, and
    /// the object needs a first child to serve as the animated body.
    /// </summary>
    public void Init(Kind monsterKind, int number, int day, MazeLayout mazeLayout, Voice voices, bool night, Pack group, Prey prey)
    {
        Id = number;
        Seed = day;
        pack = group;
        pack?.members.Add(this);
        var spread = Random.insideUnitCircle.normalized * Random.Range(1.5f, 3.5f);
        packOffset = new Vector3(spread.x, 0, spread.y);
        kind = monsterKind;
        stats = For(kind);
        layout = mazeLayout;
        // The target and the quarry both start as the given prey.
        quarry = target = prey;
        voice = voices;
        horde = night;
        hp = stats.health;
        body = transform.GetChild(0);
        motion = new CreatureAnimation(body.gameObject);
        renderers = GetComponentsInChildren<Renderer>();

        // Low bodies lie along their length; upright ones stand.
        var box = gameObject.AddComponent<CapsuleCollider>();
        // Low bodies get a capsule along their forward axis. Crawler at height 0.9 gets radius
        // 0.405 and length 1.98, raised by its radius so it rests on the ground. Skullhead gets
        // radius 0.4, height 2.1 and a centre at 1.05.
        if (stats.height < 1.2f)
        {
            box.direction = 2;
            box.radius = stats.height * 0.45f;
            box.height = stats.height * 2.2f;
            box.center = new Vector3(0, box.radius, 0);
        }
        else
        {
            box.radius = stats.radius;
            box.height = Mathf.Max(stats.height, stats.radius * 2f);
            box.center = Vector3.up * box.height * 0.5f;
        }
        var rigidbody = gameObject.AddComponent<Rigidbody>();
        // Kinematic, so the colliders follow transform changes while physics never pushes the
        // creature.
        rigidbody.isKinematic = true;
        // Gathered after the capsule is added so it is included. Seizing, death and release all
        // switch these on and off together.
        colliders = GetComponents<Collider>();

        mouth = gameObject.AddComponent<AudioSource>();
        mouth.playOnAwake = false;
        mouth.spatialBlend = 1f;
        mouth.rolloffMode = AudioRolloffMode.Logarithmic;
        mouth.minDistance = 3f;
        mouth.maxDistance = 45f;
        // Running across the map would otherwise whistle it through the doppler shift.
        mouth.dopplerLevel = 0f;
        // Batch mode runs without audio output, so the filter and MazeVoice are added only when
        // not in batch mode.
        if (!Application.isBatchMode)
        {
            gameObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = 22000f;
            gameObject.AddComponent<MazeVoice>();
        }

        // Seeds the no-backtracking rule in Roam.
        previousCell = MazeSpace.CellAt(layout, transform.position);
        waypoint = transform.position;
        pause = Random.Range(0f, 3f);
        nextSound = Time.time + Random.Range(1f, 6f);
        MonsterSync.Register(this);
    }

    // Places it flat against a named wall of the maze, already climbing down it.
    public void StartOnWall(Vector2Int cell, int side, float along, float height)
    {
        wallCell = cell;
        face = side;
        wallAt = new Vector2(along, height);
        wallDir = Vector2.down;
        Enter(State.Wall);
        PlaceOnWall(1f);
    }

    /// <summary>
    /// All follows enabled state, so a disabled creature is invisible to Hear, Sweep and the
    /// crowding in Move.
    /// </summary>
    private void OnEnable() => All.Add(this);

    private void OnDisable() => All.Remove(this);

    private void OnDestroy()
    {
        MonsterSync.Forget(this);
    }

    /// <summary>
    /// Frame time is capped at 0.1 seconds so a hitch cannot throw a creature across a wall. The
    /// order matters: visibility first, then copies, corpses, seized bodies and horde leaving, and
    /// only then the sleep check and the thinking.
    /// </summary>
    private void Update()
    {
        if (layout == null) return;
        float dt = Mathf.Min(Time.deltaTime, 0.1f);
        stateTime += dt;
        // Visibility follows only the local prey, apart from awake, which is measured against all
        // of them.
        Show(Near(Prey.Local));

        // A copy only follows what its owner sends.
        if (Shadow) { ShadowUpdate(dt); return; }
        if (state == State.Dead) { Corpse(); return; }

        awake = false;
        foreach (var prey in Prey.All) awake |= Near(prey);
        if (Seized) { Flail(dt); return; }
        if (horde && Leave(dt)) return;
        if (!awake) return;

        Sense();
        Mutter();

        // A pending cry set by Charge or Rally sounds here. With a delay of zero it sounds on the
        // same frame, because this check comes after Sense.
        if (cryAt > 0 && Time.time >= cryAt)
        {
            cryAt = -1f;
            Say(voice?.alert, true);
        }

        Vector3 goal = transform.position;
        float speed = 0f;
        switch (state)
        {
            case State.Roam: speed = Roam(ref goal); break;
            case State.Hunt: speed = Hunt(ref goal); break;
            case State.Swing:
                SwingAt();
                break;
            case State.Reel:
            case State.Landed:
                // Recovery needs 0.35 seconds, or 0.8 after a wall slam, and a knock below 1.5
                // units per second (2.25 is 1.5 squared).
                if (stateTime > (slammed ? 0.8f : 0.35f) && knock.sqrMagnitude < 2.25f) Enter(State.Hunt);
                break;
            // Wall, Leap and Fall place the transform themselves and return before Move, which
            // would otherwise clamp them back to the floor.
            case State.Wall:
                OnWall(dt);
                Animate(dt);
                return;
            case State.Leap:
                Leap(dt);
                Animate(dt);
                return;
            case State.Fall:
                Fall(dt);
                Animate(dt);
                return;
        }
        Move(goal, speed, dt);
        Animate(dt);
    }

    private int Level => MazeSpace.LevelOf(layout, transform.position);
    /// <summary>
    /// Counts as the same floor when less than 2.5 units apart vertically. Strikes need this, so
    /// nothing hits through a floor.
    /// </summary>
    private bool SameLevel(Vector3 at) => Mathf.Abs(at.y - transform.position.y) < 2.5f;

    private bool Near(Prey prey) =>
        prey != null && (prey.Position - transform.position).sqrMagnitude < SleepDistance * SleepDistance;

    /// <summary>
    /// Touches the renderers and animation only when visibility changes.
    /// </summary>
    private void Show(bool near)
    {
        if (near == shown) return;
        shown = near;
        foreach (var renderer in renderers) renderer.enabled = near;
        motion.Enabled = near;
    }

    private Vector3 PlayerEyes => target.Eyes;
    /// <summary>
    /// Measured along the creature's own up, so on a wall the head point leans out with the body.
    /// </summary>
    private Vector3 Head => transform.position + transform.up * stats.height * 0.85f;

    private bool PlayerReachable => target != null && target.Reachable;

    /// <summary>
    /// A prey counts if it is Hunted, within Hearing, or within Sight with a clear ray. The target
    /// and the quarry have their distance halved: a target at 10 scores 5 and beats a stranger at
    /// 6. The closest score wins, and if nobody counts the hunt either ends or times out.
    /// </summary>
    private void Sense()
    {
        if (Time.time < senseTime) return;
        senseTime = Time.time + 0.2f;

        Prey chosen = null;
        float best = float.MaxValue;
        foreach (var prey in Prey.All)
        {
            if (!prey.Reachable) continue;
            float distance = Vector3.Distance(Head, prey.Eyes);
            if (!prey.Hunted && distance >= Hearing && (distance >= Sight || !Clear(Head, prey.Eyes, prey))) continue;
            if (prey == target || prey == quarry) distance *= 0.5f;
            if (distance < best) { best = distance; chosen = prey; }
        }
        if (chosen != null)
        {
            target = chosen;
            lastSeen = Time.time;
            lastSeenAt = chosen.Position;
            if (state == State.Roam)
            {
                // A pack answers together. A lone creature charges with its cry due at once.
                if (pack != null) pack.Rally(this);
                else Charge(lastSeenAt, 0f);
            }
        }
        else if (!PlayerReachable)
        {
            // Nobody left to hunt.
            if (state == State.Hunt || state == State.Swing) Enter(State.Roam);
        }
        else if (state == State.Hunt && Time.time - lastSeen > GiveUp)
            // Lost it — goes back to wandering with what it knows.
            Enter(State.Roam);
    }

    /// <summary>
    /// The hits buffer is shared and holds 16 entries. Results are unordered, so every hit is
    /// checked: other creatures never block, and anything that is not part of the prey's body does.
    /// </summary>
    private bool Clear(Vector3 from, Vector3 to, Prey prey)
    {
        var delta = to - from;
        float distance = delta.magnitude;
        int count = Physics.RaycastNonAlloc(from, delta / distance, hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var collider = hits[i].collider;
            if (collider.GetComponentInParent<Monster>() != null) continue;
            if (!collider.transform.IsChildOf(prey.Body)) return false;
        }
        return true;
    }

    private void Enter(State next)
    {
        // The prey's swinger count goes up only when a running creature newly enters Swing, so
        // repeated Enter(Swing) calls do not count twice.
        if (next == State.Swing && state != State.Swing && !Shadow && target != null) target.Swinging++;
        state = next;
        stateTime = 0f;
        struck = false;
        // Every state other than Reel clears slammed. Callers that want it set must set it after
        // this call.
        if (next == State.Reel) lean = Random.Range(-1f, 1f);
        else slammed = false;
        // A new hunt forgets the old course — the waypoint would still be past it otherwise.
        if (next == State.Roam)
            waypoint = MazeSpace.Center(layout, MazeSpace.CellAt(layout, transform.position));
    }

    /// <summary>
    /// Updates the last sighting whatever the state, but only a roaming creature switches to Hunt.
    /// The charge boost lasts five seconds and the cry is scheduled cryDelay seconds from now.
    /// </summary>
    private void Charge(Vector3 at, float cryDelay)
    {
        lastSeen = Time.time;
        lastSeenAt = at;
        if (state == State.Roam) Enter(State.Hunt);
        chargeUntil = Time.time + ChargeSeconds;
        cryAt = Time.time + cryDelay;
    }

    // Important sounds always play; idle ones share a slot across all creatures.
    private void Say(AudioClip[] clips, bool important)
    {
        if (clips == null || clips.Length == 0 || mouth == null) return;
        if (!important)
        {
            if (Time.time < nextIdleSlot) return;
            nextIdleSlot = Time.time + 0.6f;
        }
        mouth.pitch = stats.pitch * Random.Range(0.93f, 1.07f);
        mouth.PlayOneShot(clips[Random.Range(0, clips.Length)], important ? 1f : 0.75f);
    }

    /// <summary>
    /// Every 3 to 8 seconds, and only while the local prey is within 35 units, so distant creatures
    /// stay silent.
    /// </summary>
    private void Mutter()
    {
        if (Time.time < nextSound) return;
        nextSound = Time.time + Random.Range(3f, 8f);
        var local = Prey.Local;
        if (local == null || (local.Position - transform.position).sqrMagnitude > 35f * 35f || voice == null) return;
        bool moans = kind == Kind.Skullhead || kind == Kind.Slasher;
        Say(state == State.Wall ? voice.chitter : moans ? voice.moan : voice.growl, false);
    }

    /// <summary>
    /// A follower steers to the leader plus its offset: it stops within 0.8, runs beyond 8, and
    /// otherwise walks at 1.2 times its walk speed. A leader or lone creature wanders from cell
    /// centre to cell centre.
    /// </summary>
    private float Roam(ref Vector3 goal)
    {
        // A pack stays together even when nothing is being hunted.
        var leader = pack?.Leader;
        if (leader != null && leader != this)
        {
            goal = MazeSpace.Clamp(layout, leader.transform.position + packOffset, stats.radius);
            float gap = Flat(goal - transform.position).magnitude;
            return gap < 0.8f ? 0f : gap > 8f ? stats.run : stats.walk * 1.2f;
        }

        if (pause > 0f)
        {
            // Counts down with the raw frame time, not the capped dt.
            pause -= Time.deltaTime;
            return 0f;
        }
        var toWaypoint = waypoint - transform.position;
        toWaypoint.y = 0;
        // On reaching the waypoint within 0.6 units flat, it picks a random open side on its own
        // level, other than the cell it came from. In a dead end it turns back.
        if (toWaypoint.magnitude < 0.6f)
        {
            var here = MazeSpace.CellAt(layout, transform.position);
            var openings = new List<Vector2Int>(4);
            int level = Level;
            for (int dir = 0; dir < 4; dir++)
                if (MazeSpace.Open(layout, here, dir, level) && here + MazeSpace.Step(dir) != previousCell)
                    openings.Add(here + MazeSpace.Step(dir));
            var step = openings.Count > 0 ? openings[Random.Range(0, openings.Count)] : previousCell;

            // What it heard overrules the wandering for a while.
            if (heard is { } noisy && Time.time < heardUntil)
            {
                var noiseCell = MazeSpace.CellAt(layout, noisy);
                // Entering the noise's cell clears it. Otherwise one step of a path found within
                // 220 search steps replaces the random choice, if one is found.
                if (noiseCell == here) heard = null;   // got there, found nothing
                else if (MazeSpace.NextStep(layout, here, noiseCell, 220, out var closer, level)) step = closer;
            }

            previousCell = here;
            // The new waypoint is jittered up to 1.5 units in x and z so walkers do not trace the
            // exact cell centres.
            waypoint = MazeSpace.Center(layout, step) + new Vector3(Random.Range(-1.5f, 1.5f), 0, Random.Range(-1.5f, 1.5f));
            if (Random.value < 0.3f) pause = Random.Range(1f, 4f);
        }
        goal = waypoint;
        // Heading for a noise it walks 1.35 times faster.
        return heard is { } && Time.time < heardUntil ? stats.walk * 1.35f : stats.walk;
    }

    /// <summary>
    /// It chases the live position only if the prey was sensed in the last half second, else the
    /// last known spot. It swings when close, paths around walls otherwise, and may climb.
    /// </summary>
    private float Hunt(ref Vector3 goal)
    {
        if (target == null) { Enter(State.Roam); return 0; }
        // The scent stops: steer for where it was last known.
        var aim = Time.time - lastSeen < 0.5f ? target.Position : lastSeenAt;
        float distance = Flat(aim - transform.position).magnitude;

        // A swing needs a fresh sighting, flat distance under reach, the same floor, the cooldown
        // over and fewer than three swingers already on the prey.
        if (Time.time - lastSeen < 0.5f && distance < stats.reach && SameLevel(aim)
            && Time.time >= nextSwing && target.Swinging < Swingers)
        {
            Enter(State.Swing);
            Say(voice?.attack, true);
            return 0;
        }

        var here = MazeSpace.CellAt(layout, transform.position);
        var there = MazeSpace.CellAt(layout, aim);
        int level = Level;
        // In the same cell or one directly open to it, it heads straight for the aim. Otherwise
        // the next path cell is searched with a limit of 160 steps, at most every 0.4 seconds.
        if (here == there || Next(here, there, level)) waypoint = aim;
        else if (Time.time >= pathTime)
        {
            pathTime = Time.time + 0.4f;
            if (MazeSpace.NextStep(layout, here, there, 160, out var next, level))
                waypoint = MazeSpace.Center(layout, next);
        }
        goal = waypoint;

        // Only climbers on level 0 and more than 4 units away try, and TryClimb sets its own
        // cooldown whether it succeeds or not.
        if (stats.climbs && level == 0 && distance > 4f && Time.time >= nextClimb &&
            TryClimb(here, Flat(waypoint - transform.position))) return 0f;

        // Slasher, with reach 2.1, stops within 1.47 units and swings within 2.1. Otherwise it
        // runs, 1.2 times faster while the charge lasts.
        return distance < stats.reach * 0.7f ? 0f : stats.run * (Time.time < chargeUntil ? ChargeSpeed : 1f);
    }

    /// <summary>
    /// True only when b is a direct neighbour of a through an open side on that level.
    /// </summary>
    private bool Next(Vector2Int a, Vector2Int b, int level)
    {
        for (int dir = 0; dir < 4; dir++)
            if (a + MazeSpace.Step(dir) == b) return MazeSpace.Open(layout, a, dir, level);
        return false;
    }

    /// <summary>
    /// The blow lands once the windup has passed and the swing ends 0.4 seconds later. Cyclops hits
    /// at 0.7 seconds, returns to Hunt at 1.1 and cannot swing again for another 1.8.
    /// </summary>
    private void SwingAt()
    {
        if (!struck && stateTime >= stats.windup)
        {
            struck = true;
            // The extra half unit of reach lets a prey that stepped back during the windup still
            // be hit.
            Strike(stats.reach + 0.5f, stats.damage, false);
        }
        if (stateTime >= stats.windup + 0.4f)
        {
            nextSwing = Time.time + stats.cooldown;
            Enter(State.Hunt);
        }
    }

    /// <summary>
    /// With a WorldServer present, damage for any prey goes through it. Without one, only a
    /// creature run here can hurt the local prey, through its Health. The bite sounds only when the
    /// blow connects.
    /// </summary>
    private void Strike(float within, float damage, bool pounce)
    {
        if (!PlayerReachable) return;
        var server = WorldServer.Instance;
        if (server == null && (!target.IsLocal || target.Health == null || Shadow)) return;
        if (Flat(target.Position - transform.position).magnitude >= within) return;
        if (!SameLevel(target.Position)) return;
        if (server != null) server.Hurt(target.Id, damage, this, pounce);
        else target.Health.Hurt(damage, this, pounce);
        Say(voice?.bite, true);
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);

    /// <summary>
    /// Velocity moves toward the wanted speed at 10 units per second squared. Overlapping creatures
    /// push each other apart in proportion to the overlap, and a strong knock into a wall turns
    /// into a slam.
    /// </summary>
    private void Move(Vector3 goal, float speed, float dt)
    {
        var toGoal = Flat(goal - transform.position);
        var intended = toGoal.magnitude > 0.05f ? toGoal.normalized * speed : Vector3.zero;
        velocity = Vector3.MoveTowards(velocity, intended, 10f * dt);

        foreach (var other in All)
        {
            // Climbers and seized bodies are not pushed, so nothing is shoved off a wall or out of
            // a hold.
            if (other == this || other.Dead || other.state == State.Wall || other.Seized) continue;
            var apart = Flat(transform.position - other.transform.position);
            float reach = stats.radius + other.stats.radius + 0.2f;
            if (apart.sqrMagnitude < reach * reach && apart.sqrMagnitude > 0.0001f)
                velocity += apart.normalized * (reach - apart.magnitude) * 6f * dt;
        }

        knock = Vector3.MoveTowards(knock, Vector3.zero, KnockFade * dt);
        var next = transform.position + (velocity + knock) * dt;
        var clamped = MazeSpace.Clamp(layout, next, stats.radius);
        // Pushed flat into a wall, it crumples against it rather than sliding down it.
        var over = Flat(next - clamped);
        // A slam needs a knock above 3 units per second (9 is 3 squared) and a clamp that cut
        // movement in the knock's own direction.
        if (knock.sqrMagnitude > 9f && over.sqrMagnitude > 1e-8f && Vector3.Dot(knock, over) > 0f)
            Slam(-over.normalized);
        next = clamped;
        next.y = MazeGround.WalkAt(next);
        transform.position = next;

        // This local face hides the wall side field of the same name. It faces the prey while
        // swinging or hunting within 3 units, otherwise along its own velocity.
        var face = target != null && (state == State.Swing || state == State.Hunt && toGoal.magnitude < 3f)
            ? Flat(target.Position - next) : velocity;
        if (face.sqrMagnitude < 0.01f) face = Flat(transform.forward);
        if (face.sqrMagnitude < 0.01f) face = Vector3.forward;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), 300f * dt);
    }

    // --- walls ---

    private bool TryClimb(Vector2Int cell, Vector3 heading)
    {
        nextClimb = Time.time + Random.Range(4f, 9f);
        if (heading.sqrMagnitude < .01f) return false;
        heading.Normalize();

        var center = MazeSpace.Center(layout, cell);
        int best = -1;
        float bestDistance = float.MaxValue;
        for (int dir = 0; dir < 4; dir++)
        {
            float high = MazeSpace.FaceHeight(layout, cell, dir);
            if (high < 20f) continue;                                   // nothing to reach for
            if (Mathf.Abs(Vector3.Dot(MazeSpace.Along(dir), heading)) < 0.7f) continue;
            float distance = 4f - Vector3.Dot(transform.position - center, MazeSpace.Outward(dir));
            if (distance < bestDistance) { bestDistance = distance; best = dir; }
        }
        if (best < 0) return false;

        wallCell = cell;
        face = best;
        float along = Vector3.Dot(transform.position - center, MazeSpace.Along(best));
        // It starts 0.4 up, at most 3.5 to either side of the face centre, heading up at 45
        // degrees toward the side it was moving.
        wallAt = new Vector2(Mathf.Clamp(along, -3.5f, 3.5f), 0.4f);
        wallDir = new Vector2(Mathf.Sign(Vector3.Dot(MazeSpace.Along(best), heading)), 1f).normalized;
        Enter(State.Wall);
        return true;
    }

    /// <summary>
    /// It leaves the wall when the prey is unreachable or unseen for GiveUp seconds. It leaps when
    /// within LeapRange, higher than 1.5 and off cooldown. Otherwise it tracks the prey's position
    /// along the face.
    /// </summary>
    private void OnWall(float dt)
    {
        if (!PlayerReachable || Time.time - lastSeen >= GiveUp)
        {
            DropOff();
            return;
        }
        var center = MazeSpace.Center(layout, wallCell);
        var outward = MazeSpace.Outward(face);
        var sideways = MazeSpace.Along(face);
        var playerAt = target.Position;
        var wallPoint = WallPoint();
        float flatDistance = Flat(playerAt - wallPoint).magnitude;
        float along = Vector3.Dot(playerAt - center, sideways);
        // Distance of the prey from the face plane into the cell: 0 at the face, 4 at the cell
        // centre, negative when behind it.
        float beyond = 4f - Vector3.Dot(playerAt - center, outward);

        if (flatDistance < LeapRange && wallAt.y > 1.5f && Time.time >= nextSwing)
        {
            StartLeap(wallPoint, playerAt);
            return;
        }

        float run = 3.5f;
        int side = along > 0 ? (face + 1) % 4 : (face + 3) % 4;
        // A corner is reached when the prey is past the 3.5 run, and the side toward it is closed
        // or the neighbouring face is not 0.5 higher than the creature.
        bool atCorner = Mathf.Abs(along) > run &&
            (!MazeSpace.Open(layout, wallCell, side, 0) ||
             MazeSpace.FaceHeight(layout, wallCell + MazeSpace.Step(side), face) <= wallAt.y + 0.5f);

        bool dropping = beyond > 9f || beyond < -0.5f || atCorner;
        // A creature that must come down and is already below 1.3 drops at once; higher up it
        // first climbs down toward 0.5.
        if (dropping && wallAt.y < 1.3f) { DropOff(); return; }

        float wantUp = dropping ? 0.5f : flatDistance < 10f ? Perch : Cruise;
        var want = new Vector2(along - wallAt.x, wantUp - wallAt.y);
        if (want.sqrMagnitude > .04f)
            wallDir = Vector2.Lerp(wallDir, want.normalized, 1f - Mathf.Exp(-6f * dt)).normalized;

        var moved = wallAt + wallDir * stats.run * 1.15f * dt;

        // Past 3.5 along, it goes round onto the neighbour's face only if the side is open and
        // that face stands taller than it by 0.5. Beyond 6 it changes cell: x of 6.2 becomes -5.8
        // in the neighbour's frame. Otherwise it is held at 3.5.
        if (Mathf.Abs(moved.x) > run)
        {
            int turning = moved.x > 0 ? (face + 1) % 4 : (face + 3) % 4;
            var around = wallCell + MazeSpace.Step(turning);
            if (MazeSpace.Open(layout, wallCell, turning, 0) && MazeSpace.FaceHeight(layout, around, face) > moved.y + 0.5f)
            {
                if (Mathf.Abs(moved.x) > 6f)
                {
                    wallCell = around;
                    moved.x -= Mathf.Sign(moved.x) * 12f;
                }
            }
            else
            {
                moved.x = Mathf.Sign(moved.x) * run;
            }
        }
        moved.y = Mathf.Clamp(moved.y, .3f, MazeSpace.FaceHeight(layout, wallCell, face) - .5f);

        // Velocity is rebuilt from the step, so Animate can pace the run clip while climbing.
        velocity = (sideways * (moved.x - wallAt.x) + Vector3.up * (moved.y - wallAt.y)) / Mathf.Max(dt, .0001f);
        wallAt = moved;
        PlaceOnWall(dt);
    }

    /// <summary>
    /// Placed 3.95 out from the cell centre, just short of the 4 the other wall steps use for the
    /// face.
    /// </summary>
    private Vector3 WallPoint()
    {
        var wallCenter = MazeSpace.Center(layout, wallCell);
        return wallCenter + MazeSpace.Outward(face) * 3.95f +
               MazeSpace.Along(face) * wallAt.x + Vector3.up * wallAt.y;
    }

    /// <summary>
    /// The forward axis follows the climbing heading and the up axis points back into the corridor,
    /// so the belly lies against the wall.
    /// </summary>
    private void PlaceOnWall(float dt)
    {
        transform.position = WallPoint();
        var inward = -MazeSpace.Outward(face);
        var heading = MazeSpace.Along(face) * wallDir.x + Vector3.up * wallDir.y;
        if (heading.sqrMagnitude < .01f) heading = Vector3.up;
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(heading, inward),
            1f - Mathf.Exp(-12f * dt));
    }

    /// <summary>
    /// It lands at the foot of the face, its radius plus 0.3 in from it, at the same place along
    /// the face. Falling 3.2 units takes about 0.6 seconds, and at least 0.2 units of height are
    /// assumed, giving about 0.15 seconds.
    /// </summary>
    private void DropOff()
    {
        var center = MazeSpace.Center(layout, wallCell);
        leapFrom = WallPoint();
        leapTo = MazeSpace.Clamp(layout, center + MazeSpace.Outward(face) * (4f - stats.radius - .3f) +
                                 MazeSpace.Along(face) * wallAt.x, stats.radius);
        leapTo.y = MazeGround.WalkAt(leapTo);
        leapTime = Mathf.Sqrt(2f * Mathf.Max(leapFrom.y - leapTo.y, .2f) / Gravity);
        nextClimb = Time.time + Random.Range(3f, 7f);
        Enter(State.Fall);
    }

    private void Fall(float dt)
    {
        // Horizontal motion is linear while height follows t squared, so the fall starts slowly
        // and speeds up.
        float t = Mathf.Clamp01(stateTime / leapTime);
        var position = Vector3.Lerp(leapFrom, leapTo, t);
        position.y = Mathf.Lerp(leapFrom.y, leapTo.y, t * t);
        transform.position = position;
        var toward = target != null ? Flat(target.Position - position) : Vector3.zero;
        if (toward.sqrMagnitude > .01f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(toward),
                1f - Mathf.Exp(-10f * dt));
        if (t >= 1f)
        {
            velocity = Vector3.zero;
            Enter(State.Hunt);
        }
    }

    /// <summary>
    /// It aims 0.3 seconds ahead along the prey's flat velocity. The flight lasts distance/10,
    /// clamped to 0.4 to 0.8 seconds, so 5 units take 0.5. Swinging is blocked for the cooldown
    /// plus one second.
    /// </summary>
    private void StartLeap(Vector3 from, Vector3 at)
    {
        leapFrom = from;
        var ahead = Flat(target.Velocity) * 0.3f;
        leapTo = MazeSpace.Clamp(layout, at + ahead, stats.radius);
        leapTo.y = MazeGround.WalkAt(leapTo);
        leapTime = Mathf.Clamp(Vector3.Distance(leapFrom, leapTo) / 10f, .4f, .8f);
        nextSwing = Time.time + stats.cooldown + 1f;
        Enter(State.Leap);
        Say(voice?.pounce, true);
    }

    private void Leap(float dt)
    {
        float t = Mathf.Clamp01(stateTime / leapTime);
        // 4t(1-t) peaks at 1 halfway, so the arc rises 1.2 units above the straight line at
        // mid-flight.
        var position = Vector3.Lerp(leapFrom, leapTo, t) + Vector3.up * 1.2f * 4f * t * (1f - t);
        var direction = Flat(leapTo - leapFrom);
        if (direction.sqrMagnitude > .01f)
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(direction) * Quaternion.Euler(25f * (1f - t), 0, 0),
                1f - Mathf.Exp(-12f * dt));
        transform.position = position;
        if (t >= 1f)
        {
            // Landing strikes within 1.8 units for 1.5 times the normal damage, as a pounce,
            // whether or not the prey is still there.
            Strike(1.8f, stats.damage * 1.5f, true);
            velocity = Vector3.zero;
            Enter(State.Landed);
        }
    }

    // --- the body that walks ---

    // Clips where the creature has them; a procedural bob and tilt where it does not.
    private void Animate(float dt)
    {
        float pace = velocity.magnitude;
        var offset = Vector3.zero;
        float pitch = 0f, roll = 0f;
        switch (state)
        {
            case State.Swing:
                // A deliberate wind-up then a downward strike that dies away before the next one can start.
                motion.Play(CreatureAnimation.Role.Attack, 1f, stateTime < dt * 1.5f);
                if (!motion.Owns(CreatureAnimation.Role.Attack))
                {
                    float cycle = stateTime / stats.windup;
                    // The arm first pulls back up to -0.15, then springs to 0.45 at the windup and
                    // fades as e^-6x. At the moment of the blow a 2-unit-tall creature leans 0.36
                    // forward and pitches 11.25 degrees.
                    float arm = cycle < 1f ? -0.15f * cycle : 0.45f * Mathf.Exp(-(cycle - 1f) * 6f);
                    offset.z = arm * stats.height * 0.4f;
                    pitch = arm * 25f;
                }
                break;
            case State.Reel:
            case State.Landed:
            {
                motion.Play(CreatureAnimation.Role.Hurt, 1f, stateTime < dt * 1.5f);
                if (!motion.Owns(CreatureAnimation.Role.Hurt))
                    pitch = -14f * Mathf.Sin(Mathf.Clamp01(stateTime / 0.35f) * Mathf.PI);
                // Moving fast — tossed by a blast or a hit, rather than stumbling.
                float tossed = Mathf.Clamp01((velocity + knock).magnitude / 10f);
                offset.y = tossed * 0.18f * stats.height;
                pitch -= tossed * 30f;
                roll = lean * tossed * 25f;
                break;
            }
            case State.Leap:
            case State.Fall:
                motion.Play(CreatureAnimation.Role.Run, 1.6f);
                break;
            default:
                if (pace < 0.15f) motion.Play(CreatureAnimation.Role.Idle);
                else if (state == State.Hunt || state == State.Wall) motion.Play(CreatureAnimation.Role.Run, Mathf.Clamp(pace / stats.run, .5f, 1.6f));
                else motion.Play(CreatureAnimation.Role.Walk, Mathf.Clamp(pace / stats.walk, .5f, 1.5f));
                // No clip to play it — bob what is there.
                if (!motion.Owns(CreatureAnimation.Role.Walk) && pace > 0.15f)
                {
                    offset.y = Mathf.Abs(Mathf.Sin(Time.time * (4f + pace * 2f))) * 0.06f * stats.height;
                    pitch = pace / stats.run * 10f;
                }
                break;
        }

        // The flinch stands over whichever state it lands in — reeling already shows its own.
        if (state != State.Reel && state != State.Landed && Time.time - flinchAt < 0.35f)
            pitch = -14f * Mathf.Sin((Time.time - flinchAt) / 0.35f * Mathf.PI);

        body.localPosition = Vector3.Lerp(body.localPosition, offset, 1f - Mathf.Exp(-20f * dt));
        body.localRotation = Quaternion.Slerp(body.localRotation, Quaternion.Euler(pitch, 0, roll), 1f - Mathf.Exp(-20f * dt));
    }

    /// <summary>
    /// Weight 0.5 at power 1 gives 12 + 16.5 = 28.5, the blow Struck uses for a copy's death fling.
    /// </summary>
    public static float ToolDamage(float weight, float power) => (12f + 33f * weight) * power;

    // Strikes every monster in a wedge in front of the eye; several can share a stroke.
    public static int Sweep(Vector3 eye, Vector3 forward, float reach, float halfAngle, float damage)
    {
        int hit = 0;
        var flatForward = Flat(forward);
        foreach (var monster in All.ToArray())
        {
            if (monster.Dead) continue;
            var torso = monster.transform.position + monster.transform.up * monster.stats.height * 0.5f;
            var toTorso = torso - eye;
            if (toTorso.magnitude > reach + monster.stats.radius) continue;
            var flatTo = Flat(toTorso);
            if (flatTo.sqrMagnitude > .04f && flatForward.sqrMagnitude > .0001f &&
                Vector3.Angle(flatForward, flatTo) > halfAngle) continue;
            // Pushed mostly away from the striker, with a little of the swing's own way and a slight random turn.
            var shove = flatForward.sqrMagnitude > .0001f ? flatForward.normalized : Vector3.zero;
            // Pushed 65 percent away from the eye and 35 percent along the swing, turned up to 12
            // degrees either way.
            if (flatTo.sqrMagnitude > .04f) shove = (Quaternion.Euler(0, Random.Range(-12f, 12f), 0) * ((flatTo.normalized) * 0.65f + shove * 0.35f)).normalized;
            monster.TakeHit(damage, shove.sqrMagnitude > .01f ? shove : forward);
            hit++;
        }
        return hit;
    }

    private float flinchAt = -99f;

    /// <summary>
    /// Treats the hit as a melee blow from the local prey.
    /// </summary>
    public void TakeHit(float damage, Vector3 direction) => TakeHit(damage, direction, Prey.Local, Melee);

    // A hit from a player. On a copy run elsewhere the hit is sent on, and a kill is only guessed here.
    public bool TakeHit(float damage, Vector3 direction, Prey from, int gun = Melee)
    {
        if (state == State.Dead) return false;
        hp -= damage;
        // With no flat hit direction, it is pushed backward from its own facing.
        var way = Flat(direction).sqrMagnitude > 1e-6f ? Flat(direction).normalized : -Flat(transform.forward).normalized;
        bool automatic = Gun.Valid(gun) && Gun.ClassOf((Gun.Kind)gun) == Gun.Class.Automatic;

        if (Shadow)
        {
            MonsterSync.SendHit(this, damage, direction, gun);
            // A guessed death is stamped so Become can take it back if the sender disagrees within
            // a second.
            if (hp <= 0f && !Seized)
            {
                predictedAt = Time.time;
                Die(Fling(way, damage, gun));
                Credit(from, gun);
                return true;
            }
            flinchAt = Time.time;
            Yelp(automatic);
            return false;
        }

        if (Seized)
        {
            Yelp(automatic);
            return false;
        }

        lastSeen = Time.time;
        if (from != null)
        {
            target = from;
            lastSeenAt = from.Position;
        }
        if (hp <= 0f)
        {
            Die(Fling(way, damage, gun));
            Credit(from, gun);
            return true;
        }

        // Automatic rounds add to the knock without leaving the state, capped at 7/sqrt(level): 7
        // for Crawler, 3.5 for Slasher. Climbing and airborne bodies are not pushed.
        if (automatic)
        {
            if (state != State.Wall && state != State.Leap && state != State.Fall)
                knock = Vector3.ClampMagnitude(knock + way * Push(damage) * Gun.For((Gun.Kind)gun).push * 0.5f,
                    7f / Mathf.Sqrt(stats.level));
            flinchAt = Time.time;
            Yelp(true);
            return false;
        }

        // A hit on the wall drops it; the Fall it enters is kept, so it does not reel in the air.
        if (state == State.Wall) DropOff();
        else if (state != State.Leap && state != State.Fall)
        {
            // Gun pushes are clamped to 4..22. The squared push sets how far Steer looks for a
            // wall: push 16 looks 8 units ahead.
            float push = Gun.Valid(gun) ? Mathf.Clamp(Push(damage) * Gun.For((Gun.Kind)gun).push, 4f, 22f) : Push(damage);
            knock = Steer(way, push * push / 32f) * push;
        }
        Yelp(false);
        if (state != State.Fall)
        {
            slammed = false;
            Enter(State.Reel);
        }
        return false;
    }

    // A rapid stream of hits yelps only now and then.
    private void Yelp(bool sparing)
    {
        if (sparing && Time.time - yelpAt < 0.45f) return;
        yelpAt = Time.time;
        Say(voice?.hurt, true);
    }

    private int killedWith = NoKill;

    /// <summary>
    /// Only kills by the local prey are credited, and the gun is kept for Revive to withdraw.
    /// </summary>
    private void Credit(Prey from, int gun)
    {
        if (from == null || !from.IsLocal) return;
        killedWith = gun;
        Killed?.Invoke(this, gun);
    }

    // How hard a blow is felt as a push, before one gun's force-pushback is applied.
    private float Push(float damage) => Mathf.Clamp(damage * .45f / Mathf.Sqrt(stats.level), 4f, 16f);

    // How far one blow throws it: a bare hit by its push, an automatic's rounds only a little, every other gun
    // by its own fling.
    private Vector3 Fling(Vector3 way, float damage, int gun = Melee)
    {
        if (!Gun.Valid(gun))
        {
            float thrown = Push(damage) * 1.3f + 2f;
            return Steer(way, thrown * 0.55f) * thrown + Vector3.up * Random.Range(3f, 5f);
        }
        var round = Gun.For((Gun.Kind)gun);
        if (round.type == Gun.Class.Automatic)
            return way * Random.Range(2.5f, 4f) * round.fling * 2f + Vector3.up * Random.Range(1f, 2f);
        bool sniper = round.type == Gun.Class.Sniper;
        float distance = Mathf.Clamp((6f + damage * .12f) * round.fling / Mathf.Sqrt(stats.level),
            5f, sniper ? 36f : 28f) * Random.Range(.85f, 1.15f);
        return Steer(way, distance * .5f) * distance + Vector3.up *
            Random.Range(3f, 5.5f) * (sniper ? 1.5f : 1.2f);
    }

    // Turns tried, nearest first, to aim a flung body at a wall it can strike.
    private static readonly float[] Turns = { 0f, 15f, -15f, 30f, -30f, 45f, -45f };
    /// <summary>
    /// Shared by Clear and FlightHit and refilled on each call, with room for 16 hits.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[16];

    /// <summary>
    /// Returns the first turn whose 0.2-radius sweep meets a near-vertical surface (|normal.y|
    /// below 0.5) within the distance. If none does, the direction is unchanged.
    /// </summary>
    private Vector3 Steer(Vector3 way, float distance)
    {
        foreach (float turn in Turns)
        {
            var turned = Quaternion.Euler(0, turn, 0) * way;
            if (FlightHit(Middle, turned * distance, 0.2f, out _, out var normal) && Mathf.Abs(normal.y) < 0.5f)
                return turned;
        }
        return way;
    }

    // Knocked into a wall: the push dies there and the wall is marked once.
    private void Slam(Vector3 normal)
    {
        float speed = knock.magnitude;
        knock = normal * speed * 0.15f;
        if (slammed) return;
        Smack(normal, speed);
        Say(voice?.hurt, true);
        Enter(State.Reel);
        slammed = true;
    }

    /// <summary>
    /// Blood size grows with speed between 3 and 14: at 8.5, half-way, it adds 0.25 to half the
    /// height plus 0.4.
    /// </summary>
    private void Smack(Vector3 normal, float speed)
    {
        if (FlightHit(Middle, -normal * (stats.radius + 0.8f), 0.05f, out var point, out var surface))
            BloodSmear.Splat(point, surface, stats.height * 0.5f + 0.4f + 0.5f * Mathf.InverseLerp(3f, 14f, speed));
    }

    /// <summary>
    /// Colliders go off so the corpse blocks nothing. The ragdoll tumbles about a flat axis across
    /// the fling, plus a random turn of up to 3 about the vertical.
    /// </summary>
    private void Die(Vector3 fling)
    {
        Enter(State.Dead);
        foreach (var collider in colliders) collider.enabled = false;
        velocity = knock = Vector3.zero;
        motion.Stop();
        var flat = Flat(fling);
        var spin = (flat.sqrMagnitude > 0.01f ? Vector3.Cross(Vector3.up, flat.normalized) * Random.Range(4f, 9f) : Vector3.zero) +
                   Vector3.up * Random.Range(-3f, 3f);
        ragdoll = Ragdoll.Fall(body.gameObject, fling, spin);
        Say(voice?.death, true);
    }

    /// <summary>
    /// Last health sent by the running machine. Revive restores it.
    /// </summary>
    private float reported;

    /// <summary>
    /// Held, Thrown and Smear, the same set as IsSeized.
    /// </summary>
    public bool Seized => state == State.Held || state == State.Thrown || state == State.Smear;

    // Taken up by the player, if this machine runs it or can borrow it.
    public bool Seize()
    {
        if (state == State.Dead || Seized) return false;
        if (!MonsterSync.Runs(this) && !MonsterSync.Borrow(this)) return false;
        Enter(State.Held);
        heldAt = Time.time;
        velocity = knock = Vector3.zero;
        cryAt = -1f;
        restScale = transform.localScale;
        tumbleAxis = Random.onUnitSphere;
        foreach (var collider in colliders) collider.enabled = false;
        Say(voice?.hurt, true);
        return true;
    }

    /// <summary>
    /// Each call renews heldAt. Without one for half a second, Flail lets go.
    /// </summary>
    public void Hold(Vector3 position, Quaternion rotation)
    {
        if (state != State.Held || Shadow) return;
        heldAt = Time.time;
        transform.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// Ignored unless held on a machine that runs it. The velocity becomes the flight that Fly then
    /// carries on.
    /// </summary>
    public void Throw(Vector3 velocityAway)
    {
        if (state != State.Held || Shadow) return;
        flight = velocityAway;
        Enter(State.Thrown);
        Say(voice?.alert, true);
    }

    /// <summary>
    /// Damage taken while seized kills it here. Otherwise it turns back to the nearest prey and
    /// drops to the floor below, then resumes through Fall into Hunt.
    /// </summary>
    public void Release()
    {
        if (state != State.Held && state != State.Thrown || Shadow) return;
        transform.localScale = restScale;
        if (hp <= 0f)
        {
            Die(state == State.Thrown ? flight : Vector3.zero);
            return;
        }
        foreach (var collider in colliders) collider.enabled = true;
        if (target == null) target = Nearest();
        lastSeen = Time.time;
        lastSeenAt = target != null ? target.Position : transform.position;
        Drop();
    }

    /// <summary>
    /// Half-height, or 0.45 of it for low bodies, measured along the creature's own up.
    /// </summary>
    public Vector3 Middle => transform.position + transform.up *
        (stats.height < 1.2f ? stats.height * 0.45f : stats.height * 0.5f);
    /// <summary>
    /// Crawler at 0.9 counts hits beyond 0.495 forward; Skullhead at 2.1 counts hits above 1.638.
    /// </summary>
    public bool IsHead(Vector3 point)
    {
        var local = transform.InverseTransformPoint(point);
        // A low, long body's head is its front end; an upright one's is its top.
        return stats.height < 1.2f ? local.z > stats.height * 0.55f : local.y > stats.height * 0.78f;
    }

    private void Flail(float dt)
    {
        switch (state)
        {
            case State.Held:
                motion.Play(CreatureAnimation.Role.Run, 2.4f);
                if (Time.time - heldAt > .5f) Release();   // dropped rather than thrown
                break;
            case State.Thrown:
                Fly(dt);
                break;
            case State.Smear:
                SlideDown(dt);
                break;
        }
    }

    // Carries the flight on by a frame, stopping dead where it meets anything and becoming a smear there.
    private void Fly(float dt)
    {
        motion.Play(CreatureAnimation.Role.Run, 3f);
        flight += Vector3.down * Gravity * 0.3f * dt;
        var step = flight * dt;
        var middle = Middle;
        float radius = Mathf.Min(stats.radius, 0.4f);
        if (FlightHit(middle, step, radius, out var point, out var normal))
        {
            Splat(point, normal);
            return;
        }
        transform.position += step;
        transform.rotation = Quaternion.AngleAxis(900f * dt, tumbleAxis) * transform.rotation;
        if (stateTime > 3f || transform.position.y < -10f)
        {
            hp -= LandDamage;
            Release();
        }
    }

    // The nearest surface along a step, passing through creatures, players and tools lying about.
    private bool FlightHit(Vector3 from, Vector3 step, float radius, out Vector3 point, out Vector3 normal)
    {
        point = normal = Vector3.zero;
        float distance = step.magnitude;
        if (distance < .00001f) return false;
        var direction = step / distance;
        int count = Physics.SphereCastNonAlloc(from, radius, direction, hits, distance,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            var struck = hits[i];
            var collider = struck.collider;
            if (struck.distance >= nearest) continue;
            if (collider.GetComponentInParent<Monster>() != null) continue;
            if (collider.GetComponentInParent<FirstPersonController>() != null) continue;
            if (collider.GetComponentInParent<RemoteHero>() != null) continue;
            if (collider.GetComponentInParent<Tool>() != null) continue;
            nearest = struck.distance;
            point = struck.distance > 0 ? struck.point : from;
            normal = struck.distance > 0 ? struck.normal : -direction;
        }
        return nearest < float.MaxValue;
    }

    // Stopped where it struck and laid flat, marking the surface and bleeding for a while afterwards.
    public void Splat(Vector3 point, Vector3 normal)
    {
        hp -= SplatDamage;
        Smudge(point, normal);
        MonsterSync.Splatted(this, point, normal, flight);
        Say(voice?.hurt, true);
        Enter(State.Smear);
    }

    // Pose, markings and sound of a splat — without the collider or the slide, which the sender carries.
    private void Smudge(Vector3 point, Vector3 normal)
    {
        splatAt = point;
        splatNormal = normal;
        onFloor = normal.y > 0.6f;
        bool low = stats.height < 1.2f;
        var toward = Flat(flight).sqrMagnitude > .01f ? Flat(flight).normalized : Flat(transform.forward).normalized;
        if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;
        wallUp = onFloor ? toward : Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
        if (wallUp.sqrMagnitude < .01f) wallUp = Vector3.up;
        // Laid flat on a floor or where the body is low; spread upright against a wall otherwise.
        bool flat = onFloor || low;
        transform.rotation = flat
            ? Quaternion.LookRotation(onFloor ? toward : wallUp, normal)
            : Quaternion.LookRotation(normal, wallUp);
        transform.position = point + normal * (flat ? 0.03f : 0.12f) -
                             (flat ? Vector3.zero : wallUp * stats.height * .5f);
        transform.localScale = Vector3.Scale(restScale, flat ? new Vector3(1.3f, .3f, 1.25f) : new Vector3(1.3f, 1.12f, .3f));

        float reach = stats.height * 0.9f + 0.7f;
        BloodSmear.Splat(point, normal, reach);
        // Only wall splats start a streak; a floor splat leaves just the blot.
        streak = onFloor ? null : BloodSmear.BeginStreak(point, normal, wallUp, reach * .55f);
        slide = 0f;
    }

    /// <summary>
    /// On a wall, after 0.3 seconds the body slides down, speeding up 7 per second each second. It
    /// ends at the floor below, checked a radius plus 0.2 out from the wall, or after four seconds;
    /// on a floor it ends after 0.7.
    /// </summary>
    private void SlideDown(float dt)
    {
        motion.Play(CreatureAnimation.Role.Hurt, 1f);
        if (!onFloor && stateTime > .3f)
        {
            // Slow first, then away, as the weight takes hold.
            slide += 7f * dt;
            transform.position -= wallUp * slide * dt;
            streak?.Reach(Middle);
        }
        var clear = transform.position + splatNormal * (onFloor ? 0f : stats.radius + 0.2f);
        float floor = MazeGround.FloorAt(clear);
        bool down = onFloor ? stateTime > .7f
            : stateTime > .3f && (transform.position.y <= floor + 0.05f || stateTime > 4f);
        if (!down) return;

        streak = null;
        transform.localScale = restScale;
        if (hp <= 0f)
        {
            Die(Vector3.zero);
            return;
        }
        foreach (var collider in colliders) collider.enabled = true;
        // It comes back on the walkable floor inside the maze, facing away from the wall, and
        // reels before hunting the nearest prey.
        var point = MazeSpace.Clamp(layout, clear, stats.radius);
        point.y = MazeGround.WalkAt(point);
        transform.position = point;
        var facing = Flat(onFloor ? transform.forward : splatNormal);
        transform.rotation = Quaternion.LookRotation(facing.sqrMagnitude > .01f ? facing : Vector3.forward);
        if (target == null) target = Nearest();
        lastSeen = Time.time;
        lastSeenAt = target != null ? target.Position : transform.position;
        Enter(State.Reel);
    }

    // Sinks out of sight once the body has settled, then goes.
    private void Corpse()
    {
        if (stateTime > 8f && (ragdoll == null || ragdoll.Frozen))
            transform.position += Vector3.down * 0.35f * Time.deltaTime;
        if (stateTime > 12f) Destroy(gameObject);
    }

    /// <summary>
    /// While any prey is hunted the hidden timer resets. Otherwise the hunt ends, and once no
    /// living prey within 40 units has a clear ray for 1.5 seconds, or none is alive, it is
    /// destroyed. Returns true when destroyed so Update stops.
    /// </summary>
    private bool Leave(float dt)
    {
        bool hunted = false, anyAlive = false;
        foreach (var prey in Prey.All) { hunted |= prey.Hunted; anyAlive |= prey.Alive; }
        if (hunted) { hiddenFor = 0; return false; }
        if (state == State.Wall) DropOff();
        else if (state == State.Hunt || state == State.Swing) Enter(State.Roam);

        bool seen = false;
        var from = transform.position + Vector3.up;
        foreach (var prey in Prey.All)
            seen |= prey.Alive && (prey.Position - transform.position).sqrMagnitude < 40f * 40f && Clear(prey.Eyes, from, prey);
        hiddenFor = seen ? 0 : hiddenFor + dt;
        if (hiddenFor > 1.5f || !anyAlive)
        {
            Destroy(gameObject);
            return true;
        }
        return false;
    }

    // A pose sent by the machine that runs it, kept to be replayed a little behind.
    public void Receive(int from, float time, Vector3 position, Quaternion rotation, int stateIndex, float health, int targetId)
    {
        if (from != source)
        {
            // Somebody else's now — nothing of the old one's future may be shown.
            samples.Clear();
            source = from;
        }
        // Stale or repeated times are dropped, so the list stays strictly ordered.
        if (samples.Count > 0 && time <= samples[^1].time) return;
        // A long gap means the sender paused: the last pose is held until just before the new one.
        if (samples.Count > 0 && time - samples[^1].time > 1f / 6f)
        {
            // The last pose is copied to 1/15 second before the new one: after 10.0 then 10.5, the
            // copy sits near 10.433, and the body holds still before moving.
            var held = samples[^1];
            held.time = time - 1f / 15f;
            samples.Add(held);
        }
        var announced = (State)stateIndex;
        samples.Add(new Sample { time = time, position = position, rotation = rotation, state = announced });
        // Once the sender reports the death, a death guessed here is no longer taken back.
        if (announced == State.Dead) predictedAt = -99f;
        // A drop of more than half a point flinches and yelps, unless dead.
        if (health < hp - 0.5f && state != State.Dead) { flinchAt = Time.time; Say(voice?.hurt, true); }
        // A hit already shown here is kept; the sender's count can only lower it.
        reported = health;
        hp = Mathf.Min(hp, health);
        // A negative id means no target.
        target = targetId >= 0 ? Prey.Find(targetId) : null;
    }

    /// <summary>
    /// -1 means no sender yet, so the first Receive always resets the history.
    /// </summary>
    private int source = -1;
    /// <summary>
    /// -99 means no death is being guessed here.
    /// </summary>
    private float predictedAt = -99f;

    private readonly List<Sample> samples = new();

    /// <summary>
    /// Kept until the render clock reaches it. A second call before then replaces the first.
    /// </summary>
    public void ReceiveSplat(float time, Vector3 point, Vector3 normal, Vector3 thrown)
    {
        splatDue = (time, point, normal, thrown);
    }

    private (float at, Vector3 point, Vector3 normal, Vector3 thrown)? splatDue;

    /// <summary>
    /// Follows the running machine's poses a little behind, interpolating between the two samples
    /// around the render clock. It mirrors splats, wall smacks, swings and sounds, and never
    /// decides a state on its own.
    /// </summary>
    private void ShadowUpdate(float dt)
    {
        float render = MonsterSync.RenderTime(source);

        // Everything behind the clock, save the last step already passed.
        while (samples.Count > 2 && samples[1].time <= render) samples.RemoveAt(0);

        // A splat due now lands before the frame.
        if (splatDue is { } due && render >= due.at)
        {
            splatDue = null;
            // A body already seized has already saved its scale and turned off its colliders.
            if (!Seized) { restScale = transform.localScale; foreach (var collider in colliders) collider.enabled = false; }
            flight = due.thrown;
            Smudge(due.point, due.normal);
            Say(voice?.hurt, true);
        }

        if (samples.Count > 0 && render >= samples[0].time)
        {
            var from = samples[0];
            var position = from.position;
            var rotation = from.rotation;
            var now = from.state;
            if (samples.Count > 1)
            {
                var to = samples[1];
                float f = Mathf.Clamp01((render - from.time) / Mathf.Max(to.time - from.time, 0.0001f));
                position = Vector3.Lerp(from.position, to.position, f);
                rotation = Quaternion.Slerp(from.rotation, to.rotation, f);
                // The state switches only when the next sample is fully reached, never partway.
                if (f >= 1f) now = to.state;
            }
            if (state != State.Dead)
            {
                // Pacing follows where the copy is actually going.
                // A jump longer than any single step is a respawn, which must not come out as a huge velocity.
                var step = position - transform.position;
                // A jump over 5 units (25 is 5 squared) leaves velocity at zero, and the rest is
                // smoothed at rate 10.
                velocity = step.sqrMagnitude > 25f || dt <= 0f ? Vector3.zero :
                    Vector3.Lerp(velocity, step / dt, 1f - Mathf.Exp(-10f * dt));
                transform.SetPositionAndRotation(position, rotation);

                // A copy shoved into a wall marks it too, as the one that runs it does.
                var over = Flat(position - MazeSpace.Clamp(layout, position, stats.radius + 0.1f));
                if (state == State.Reel && !slammed && velocity.sqrMagnitude > 9f &&
                    over.sqrMagnitude > 1e-8f && Vector3.Dot(velocity, over) > 0f)
                {
                    slammed = true;
                    Smack(-over.normalized, velocity.magnitude);
                }
            }
            Become(now);
        }

        Mutter();
        if (cryAt > 0 && Time.time >= cryAt) { cryAt = -1f; Say(voice?.alert, true); }

        switch (state)
        {
            case State.Dead:
                Corpse();
                return;
            case State.Swing:
                // On a copy, Strike deals damage only through a WorldServer.
                if (!struck && stateTime >= stats.windup) { struck = true; Strike(stats.reach + .5f, stats.damage, false); }
                break;
            case State.Held:
                motion.Play(CreatureAnimation.Role.Run, 2.4f);
                return;
            case State.Thrown:
                motion.Play(CreatureAnimation.Role.Run, 3f);
                return;
            case State.Smear:
                motion.Play(CreatureAnimation.Role.Hurt, 1f);
                streak?.Reach(Middle);
                return;
        }
        Animate(dt);
    }

    /// <summary>
    /// A death guessed here sticks until a second has passed with the sender still not agreeing,
    /// then Revive undoes it. A confirmed death never changes. Crossing into or out of seizure
    /// swaps scale and colliders, and each entry repeats the runner's sound.
    /// </summary>
    private void Become(State next)
    {
        if (next == state) return;

        // A death guessed here is taken back only if the sender has still not agreed after a second.
        if (state == State.Dead)
        {
            if (predictedAt < 0f || Time.time - predictedAt < 1f) return;
            Revive();
        }

        var prior = state;

        bool nowSeized = next == State.Held || next == State.Thrown || next == State.Smear;
        if (Seized && !nowSeized)
        {
            transform.localScale = restScale;
            streak = null;
            foreach (var collider in colliders) collider.enabled = true;
        }
        else if (!Seized && nowSeized)
        {
            restScale = transform.localScale;
            foreach (var collider in colliders) collider.enabled = false;
        }

        // Called before Enter, so a landing copy hits just as the runner's Leap does.
        if (next == State.Landed) Strike(1.8f, stats.damage * 1.5f, true);   // exactly what leaping on the player does to them

        // A body that dies from a smear falls where it lies; otherwise Struck decides the fling.
        if (next == State.Dead) { Die(prior == State.Smear ? Vector3.zero : Struck()); return; }

        Enter(next);
        switch (next)
        {
            case State.Swing: Say(voice?.attack, true); break;
            case State.Leap: Say(voice?.pounce, true); break;
            case State.Held: Say(voice?.hurt, true); break;
            case State.Thrown: Say(voice?.alert, true); break;
            case State.Hunt:
                // A fresh hunt out of roaming cries out, as the one that runs it does.
                if (prior == State.Roam) cryAt = Time.time + Random.Range(0f, .6f);
                break;
        }
    }

    // A body dying close to a player is flung away from them.
    private Vector3 Struck()
    {
        var prey = Nearest();
        var way = prey != null ? Flat(transform.position - prey.Position) : Vector3.zero;
        return way.sqrMagnitude > .01f && way.sqrMagnitude < 16f
            ? Fling(way.normalized, ToolDamage(.5f, 1f)) : Vector3.zero;
    }

    // Undoes a death guessed here, and the kill it was credited as.
    private void Revive()
    {
        predictedAt = -99f;
        if (killedWith != NoKill) Unkilled?.Invoke(this, killedWith);
        killedWith = NoKill;
        hp = reported;
        foreach (var collider in colliders) collider.enabled = true;
        if (ragdoll != null) ragdoll.Undo();
        ragdoll = null;
        motion.Resume();
        body.localPosition = Vector3.zero;
        body.localRotation = Quaternion.identity;
        Enter(State.Roam);
    }

    // --- two machines, one creature ---

    // This machine runs it from now on, carrying on from the last thing it was sent.
    public void TakeOver()
    {
        if (!Shadow) return;
        Shadow = false;

        var prior = state;
        if (samples.Count > 0 && state != State.Dead)
        {
            var last = samples[^1];
            transform.SetPositionAndRotation(last.position, last.rotation);
            prior = last.state;
        }
        samples.Clear();
        source = -1;
        splatDue = null;
        predictedAt = -99f;
        if (state == State.Dead) return;   // lying flat, where it is

        if (Seized) { transform.localScale = restScale; streak = null; }
        foreach (var collider in colliders) collider.enabled = true;
        velocity = knock = Vector3.zero;
        cryAt = -1f;
        previousCell = MazeSpace.CellAt(layout, transform.position);
        lastSeen = Time.time;
        lastSeenAt = target != null ? target.Position : transform.position;
        switch (prior)
        {
            case State.Dead:
                Die(Vector3.zero);
                break;
            case State.Roam:
                Enter(State.Roam);
                break;
            case State.Hunt:
            case State.Swing:
            case State.Reel:
            case State.Landed:
                if (target == null) target = Nearest();
                Enter(State.Hunt);
                break;
            default:
                // Held, thrown, smeared, on a wall or in the air — dropped to the floor below.
                if (target == null) target = Nearest();
                if (hp <= 0) { Die(Vector3.zero); break; }
                Drop();
                break;
        }
    }

    /// <summary>
    /// Only reachable prey count; returns null when none is.
    /// </summary>
    private Prey Nearest()
    {
        Prey nearest = null;
        float best = float.MaxValue;
        foreach (var prey in Prey.All)
        {
            float distance = (prey.Position - transform.position).sqrMagnitude;
            if (!prey.Reachable || distance >= best) continue;
            best = distance;
            nearest = prey;
        }
        return nearest;
    }

    /// <summary>
    /// Falls straight down to the clamped floor point, timed as in DropOff, keeping its flat
    /// facing.
    /// </summary>
    private void Drop()
    {
        leapFrom = transform.position;
        leapTo = MazeSpace.Clamp(layout, transform.position, stats.radius);
        leapTo.y = MazeGround.WalkAt(leapTo);
        leapTime = Mathf.Sqrt(2f * Mathf.Max(leapFrom.y - leapTo.y, .2f) / Gravity);
        Vector3 facing = Flat(transform.forward);
        transform.rotation = Quaternion.LookRotation(facing.sqrMagnitude > .01f ? facing : Vector3.forward);
        Enter(State.Fall);
    }

    // Another machine runs it from now on; this one only follows what it is sent.
    public void Shade()
    {
        if (Shadow) return;
        Shadow = true;

        samples.Clear();
        source = -1;
        cryAt = -1f;
        predictedAt = -99f;
        reported = hp;
    }
}
