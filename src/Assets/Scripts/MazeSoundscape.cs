using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The maze's atmosphere. Long layered ambient beds describe where you are (with the gate
/// inside shaping it), sparse one-shots scattered around the listener make the place feel alive
/// and the world feel deep, cheap threats sell the dread without cost when no one is near, and
/// Tension drives a single felt mix — daytime is free and the nights are not.
/// </summary>
public class MazeSoundscape : MonoBehaviour
{
    [SerializeField, Range(0f, 1f)] private float bedVolume = 0.55f;
    [SerializeField, Range(0f, 1f)] private float windVolume = 0.45f;
    [SerializeField, Range(0f, 1f)] private float lifeVolume = 0.7f;
    [SerializeField, Range(0f, 1f)] private float dreadVolume = 0.8f;

    [SerializeField] private AudioClip[] clips;

    private readonly Dictionary<string, AudioSource> beds = new Dictionary<string, AudioSource>();
    /// <summary>
    /// The order must match the MazeLayout.Zone values, because Beds indexes this array with
    /// (int)zone.
    /// </summary>
    private static readonly string[] ZoneBeds = { "Bed_Concrete", "Bed_Overgrown", "Bed_Ruined", "Bed_Marsh", "Bed_Barren", "Bed_Machine", "Bed_Ossuary" };

    private AudioSource windLow, windHigh, drone, heart, heartFast;
    private FirstPersonController player;
    private PlayerAudio feet;
    private PlayerHealth health;
    private System.Random rng = new System.Random();

    // Tension is what the maze knows about the player's situation: 0 safe .. 1 hunted.
    // Everything — beds, noises, the dread itself — answers to one setting.
    public static float Tension { get; private set; }

    // How inside the listener is: 1 in the corridors, 0 once under open sky in a hall or the yard.
    private float inside;
    private float nextLife, nextBody, nextCall, nextPhantom, nextCrows, nextFrog, nextWhisperWall;
    private float relief;                   // dread releases after a peak has passed
    private bool peaked;
    private float echoUntil;

    private void Awake()
    {
        // Clips are registered in Awake so they can be found by the time any Start looks them up.
        MazeSound.Register(clips);
    }

    private void Start()
    {
        // Disabling stops Update, so a silent build never creates beds or one-shots.
        if (MazeSound.Silent) { enabled = false; return; }
        windLow = Bed("Wind_Corridor_Loop");
        windHigh = Bed("Wind_High_Loop");
        drone = Bed("Drone_Dread_Loop");
        heart = Bed("Heartbeat_Loop");
        heartFast = Bed("Heartbeat_Fast_Loop");
    }

    // A looping bed, started silent.
    private AudioSource Bed(string name)
    {
        // Mix calls this every frame per zone, so each bed is built only once.
        if (beds.TryGetValue(name, out AudioSource existing)) return existing;
        AudioClip c = MazeSound.Clip(name);
        // A missing clip is cached as null, so Mix can ask for absent day, night or plain variants
        // every frame without looking them up again.
        if (c == null) return beds[name] = null;
        var host = new GameObject(name);
        host.transform.SetParent(transform, false);
        var src = host.AddComponent<AudioSource>();
        src.clip = c;
        src.loop = true;
        src.spatialBlend = 0f;
        src.volume = 0f;
        src.playOnAwake = false;
        // A random offset into the first 90% keeps loops from starting in phase. It is only
        // applied when the data is loaded and the clip is longer than 1 s.
        if (c.loadState == AudioDataLoadState.Loaded && c.length > 1f) src.time = Random.Range(0f, c.length * 0.9f);
        src.Play();
        return beds[name] = src;
    }

    private void Mix(string zone, float weight, float day)
    {
        // At 0.25 per second, a full swing from silent to full takes 4 s.
        void Ease(AudioSource s, float w) { if (s != null) s.volume = Mathf.MoveTowards(s.volume, w, Time.deltaTime * 0.25f); }
        AudioSource d = Bed(zone + "_Day");
        AudioSource n = Bed(zone + "_Night");
        // This path is for zones with one plain clip. Tension only softens it to 0.805 of full at
        // Tension 1, against 0.35 for day/night pairs.
        if (d == null && n == null) { AudioSource one = Bed(zone); if (one != null) Ease(one, weight * bedVolume * Mathf.Lerp(0.7f, 1f, 1f - Tension * 0.65f)); return; }
        float tension = 1f - Tension * 0.65f;                 // threat outranks the hour
        if (n != null) Ease(d, weight * day * bedVolume * tension);
        // With no night variant, the day clip takes both shares, so it plays at weight × bedVolume
        // × tension around the clock. With both variants, each takes its own share of day.
        Ease(n ?? d, weight * (1f - day) * bedVolume * tension + (n == null ? weight * day * bedVolume * tension : 0f));
    }

    private void Update()
    {
        MazeMachines machine = MazeMachines.Current;
        Transform ear = MazeAcoustics.Listener;
        if (ear == null) return;
        if (player == null)
        {
            player = FindAnyObjectByType<FirstPersonController>();
            if (player != null)
            {
                health = player.GetComponent<PlayerHealth>() ?? FindAnyObjectByType<PlayerHealth>();
                feet = player.GetComponentInChildren<PlayerAudio>() ?? FindAnyObjectByType<PlayerAudio>();
                if (feet != null) feet.Stepped += OnStep;
            }
        }

        float hour = DayNightCycle.Instance != null ? DayNightCycle.Instance.Hour : 12f;
        // This is 1 between 7 and 17.5, ramps on both sides, and is 0 at night. For example, 6.25
        // and 18.25 both give 0.5. Without a cycle the hour defaults to noon, which counts as full
        // day.
        float day = Mathf.Clamp01(Mathf.InverseLerp(5.5f, 7f, hour) * Mathf.InverseLerp(19f, 17.5f, hour));

        MazeLayout layout = machine != null ? machine.Layout : null;
        MazeGates gate = MazeGates.Instance;
        bool open = layout == null || (gate != null && gate.IsInside(ear.position)) || !MazeSpace.InMaze(layout, MazeSpace.CellAt(layout, ear.position));
        // Crossing between open ground and corridor takes about 2.9 s, so beds and wind fade
        // instead of switching.
        inside = Mathf.MoveTowards(inside, open ? 0f : 1f, Time.deltaTime * 0.35f);

        // Dread runs first so the beds mix with this frame's Tension.
        Dread(layout, ear, hour);
        Beds(layout, ear, day);
        Wind(layout, ear);
        // One-shots need a layout, because every one of them reads cells. They fire only once the
        // listener is more than half inside.
        if (inside > 0.5f && layout != null)
        {
            Life(layout, ear, hour, day);
            Body(layout, ear);
            Calls(ear);
            Phantoms(layout, ear, hour);
            FalseWalls(layout, ear);
        }
    }

    // Layered stacked beds of whatever is around the listener: the cell under them counts
    // double and the eight around it half, so zones fade into one another instead of clicking.
    // In open ground no bed is claimed at all and they all let go.
    private void Beds(MazeLayout layout, Transform ear, float day)
    {
        var deep = new float[ZoneBeds.Length];
        if (layout != null && inside > 0f)
        {
            Vector2Int at = MazeSpace.CellAt(layout, ear.position);
            float total = 0f;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    Vector2Int p = at + new Vector2Int(dx, dy);
                    if (!MazeSpace.InMaze(layout, p)) continue;
                    // The centre cell weighs 2 and each neighbour 0.5, so a full 3×3 totals 6 and
                    // the centre zone always gets at least a third. Cells outside the maze drop
                    // out of the total.
                    float w = dx == 0 && dy == 0 ? 2f : 0.5f;
                    deep[(int)layout.ZoneAt(p.x, p.y)] += w;
                    total += w;
                }
            // Normalising and scaling by inside makes the bed weights sum to inside. Deep in the
            // maze they sum to 1, and outside they are all 0.
            if (total > 0f) for (int i = 0; i < deep.Length; i++) deep[i] = deep[i] / total * inside;
        }

        for (int i = 0; i < ZoneBeds.Length; i++) Mix(ZoneBeds[i], deep[i], day);

        // Under a roof the tunnel bed joins in.
        AudioSource tunnel = Bed("Bed_Tunnel");
        if (tunnel != null)
        {
            bool passage = layout != null && Enclosed(layout, ear.position);
            tunnel.volume = Mathf.MoveTowards(tunnel.volume, passage ? bedVolume * 0.7f * inside : 0f, Time.deltaTime * 0.4f);
        }
    }

    // Walled and roofed: in a chamber, or on a trodden floor a storey up.
    private static bool Enclosed(MazeLayout layout, Vector3 p)
    {
        Vector2Int c = MazeSpace.CellAt(layout, p);
        if (!layout.Inside(c.x, c.y)) return false;
        if (layout.TowerAt(c.x, c.y, out _)) return true;
        int level = MazeSpace.LevelOf(layout, p);
        // The level above must exist before its deck is read.
        return level + 1 < MazeLayout.Levels && layout.Deck(level + 1, c.x, c.y);
    }

    // Wind: a low corridor loop always tied to how shut in you are, plus a hiss that
    // rises with height on the topmost ramps.
    private void Wind(MazeLayout layout, Transform ear)
    {
        float height = Mathf.Clamp01(ear.position.y / MazeLayout.TallWall);
        bool corridor = layout != null && layout.InHall(MazeSpace.CellAt(layout, ear.position).x, MazeSpace.CellAt(layout, ear.position).y);
        float gust = GlobalWind.Instance != null ? GlobalWind.Instance.GustAt(ear.position) : 0.3f;
        // For example, inside 1 in a hall at ground level with gust 0.3 gives 0.45 × 0.8 × 0.84 ≈
        // 0.30.
        float low = inside * windVolume * (corridor ? 0.8f : 0.5f) * (0.6f + gust * 0.8f) * (1f - height);
        // The hiss starts at 15% of TallWall and is full by 90%, while the low loop fades linearly
        // with height.
        float high = inside * windVolume * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.9f, height)) * (0.7f + gust * 0.6f);
        if (windLow != null) windLow.volume = Mathf.MoveTowards(windLow.volume, low, Time.deltaTime * 0.5f);
        if (windHigh != null) windHigh.volume = Mathf.MoveTowards(windHigh.volume, high, Time.deltaTime * 0.5f);
    }

    // A random point in a ring within the listener's hearing, returned as a point on a wall above it.
    private Vector3 WallTop(MazeLayout layout, Vector3 near, float min, float max)
    {
        // Each try rejects points off the maze, open sides and walls lower than 4. After eight
        // misses the fallback below is used.
        for (int tries = 0; tries < 8; tries++)
        {
            float a = (float)rng.NextDouble() * Mathf.PI * 2f;
            float d = Mathf.Lerp(min, max, (float)rng.NextDouble());
            Vector3 p = near + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
            Vector2Int c = MazeSpace.CellAt(layout, p);
            if (!MazeSpace.InMaze(layout, c)) continue;
            int dir = rng.Next(4);
            if (MazeSpace.Open(layout, c, dir)) continue;
            float h = layout.HeightSide(c.x, c.y, dir);
            if (h < 4f) continue;
            return MazeSpace.Center(layout, c) + MazeSpace.Outward(dir) * MazeLayout.CellSize * 0.5f + Vector3.up * (h + 0.3f);
        }
        // A sound still plays on a miss, from 20 straight above the listener.
        return near + Vector3.up * 20f;
    }

    private Vector3 WallFoot(MazeLayout layout, Vector3 near, float min, float max)
    {
        Vector3 p = WallTop(layout, near, min, max);
        // This reuses the wall-top pick and drops it to the floor there, including the fallback
        // point.
        p.y = MazeGround.FloorAt(p) + 0.2f;
        return p;
    }

    private void Life(MazeLayout layout, Transform ear, float hour, float day)
    {
        Vector2Int at = MazeSpace.CellAt(layout, ear.position);
        MazeLayout.Zone zone = layout.ZoneAt(at.x, at.y);
        float near = NearestMonster(ear.position);
        float tense = Mathf.Clamp01(Tension * 1.1f) * (Time.time < relief ? 0.3f : 1f);
        // With no monster, NearestMonster returns float.MaxValue, so this never applies. A monster
        // at 20 m lifts tense to at least 0.8.
        if (near < 40f) tense = Mathf.Max(tense, 1f - near / 40f + 0.3f);
        if (Time.time < nextLife) return;
        // The next check is pushed back even when this one stays silent. Full tension stretches
        // the gap up to four times.
        nextLife = Time.time + Mathf.Lerp(2.5f, 9f, (float)rng.NextDouble()) * (1f + tense * 3f);
        if (rng.NextDouble() < tense) return;   // the maze holds its breath

        float v = lifeVolume;

        // Day: birdsong where the maze is open to it, marsh sound in the dense ones. Night: owls and frogs.
        bool dusk = hour > 17.5f && hour < 20f || hour > 4.5f && hour < 6.5f;
        if (day > 0.5f)
        {
            switch (zone)
            {
                case MazeLayout.Zone.Concrete: case MazeLayout.Zone.Overgrown:
                    if (rng.NextDouble() < 0.85) MazeSound.At("Bird_Song", WallTop(layout, ear.position, 10f, 45f), v * 0.8f, 3f, 70f);
                    else MazeSound.At(MazeSound.Has("Woodpecker") ? "Woodpecker" : "Bird_Song", WallTop(layout, ear.position, 25f, 60f), v * 0.6f, 4f, 80f);
                    break;
                case MazeLayout.Zone.Marsh:
                    if (rng.NextDouble() < 0.5) MazeSound.At("Frog_Croak", WallFoot(layout, ear.position, 8f, 30f), v * 0.7f, 2f, 40f);
                    else MazeSound.At("Bird_Song", WallTop(layout, ear.position, 15f, 50f), v * 0.6f, 3f, 70f);
                    break;
                case MazeLayout.Zone.Ruined:
                    MazeSound.At(rng.NextDouble() < 0.5 && MazeSound.Has("Pigeon_Coo") ? "Pigeon_Coo" : "Bird_Song", WallTop(layout, ear.position, 8f, 35f), v * 0.6f, 2f, 50f);
                    break;
                case MazeLayout.Zone.Barren:
                    MazeSound.At(rng.NextDouble() < 0.6 ? "Crow_Caw" : "Fly_Buzz_Loop", WallTop(layout, ear.position, 15f, 60f), v * 0.6f, 3f, 80f);
                    break;
                case MazeLayout.Zone.Ossuary:
                    MazeSound.At(rng.NextDouble() < 0.5 ? "Rat_Squeak" : "Scurry", WallFoot(layout, ear.position, 3f, 12f), v * 0.6f, 1f, 18f);
                    break;
                case MazeLayout.Zone.Machine:
                    MazeSound.At(rng.NextDouble() < 0.5 ? "Crow_Caw" : "Scurry", WallTop(layout, ear.position, 15f, 50f), v * 0.4f, 3f, 60f);
                    break;
            }
        }
        else
        {
            // Night is the dread hour: most of what it makes, unseen things make.
            bool owls = zone == MazeLayout.Zone.Concrete || zone == MazeLayout.Zone.Overgrown || zone == MazeLayout.Zone.Marsh;
            if (dusk && rng.NextDouble() < 0.4) MazeSound.At("Bat_Squeak", WallTop(layout, ear.position, 5f, 25f), v * 0.6f, 2f, 35f);
            else if (rng.NextDouble() < 0.3 && owls) MazeSound.At("Owl_Hoot", WallTop(layout, ear.position, 30f, 80f), v * 0.7f, 6f, 120f);
            else if (zone == MazeLayout.Zone.Marsh) MazeSound.At(rng.NextDouble() < 0.7 ? "Frog_Croak" : "Toad_Trill", WallFoot(layout, ear.position, 6f, 30f), v * 0.8f, 2f, 45f);
            else if (rng.NextDouble() < 0.25) MazeSound.At("Distant_Animal", WallTop(layout, ear.position, 60f, 120f), v * 0.5f, 10f, 160f);
            else MazeSound.At("Scurry", WallFoot(layout, ear.position, 3f, 10f), v * 0.5f, 1f, 15f);
        }

        // Crows stirred from where they were feeding, when you've just walked through one of their fields.
        switch (zone)
        {
            case MazeLayout.Zone.Ruined: case MazeLayout.Zone.Barren: case MazeLayout.Zone.Ossuary:
                // Crows need daylight, a player moving faster than 1, a 25% roll and the 50–110 s
                // cooldown. They only run on Life ticks that weren't skipped.
                if (day > 0.3f && player != null && player.HorizontalSpeed > 1f
                    && Time.time > nextCrows && rng.NextDouble() < 0.25)
                {
                    nextCrows = Time.time + Random.Range(50f, 110f);
                    Vector3 flush = WallTop(layout, ear.position, 4f, 12f);
                    MazeSound.At("Wings_Takeoff", flush, v, 3f, 50f);
                    MazeSound.At("Crow_Caw", flush, v, 3f, 80f);
                    // The flush is also reported to the machines as a noise at the player, with
                    // radius 40.
                    MazeMachines.Current?.Noise(player.transform.position, 40f);
                }
                break;
        }
    }

    private void Body(MazeLayout layout, Transform ear)
    {
        if (Time.time < nextBody) return;
        nextBody = Time.time + Random.Range(6f, 16f);
        Vector2Int at = MazeSpace.CellAt(layout, ear.position);
        MazeLayout.Zone zone = layout.ZoneAt(at.x, at.y);
        double r = rng.NextDouble();

        if (zone == MazeLayout.Zone.Machine && r < 0.4) { MazeSound.At(rng.NextDouble() < 0.5 ? "Metal_Creak" : "Gear_Clank", WallTop(layout, ear.position, 10f, 50f), 0.6f, 4f, 70f); return; }
        if ((zone == MazeLayout.Zone.Marsh || zone == MazeLayout.Zone.Ossuary) && r < 0.5) { MazeSound.At("Water_Drip", WallFoot(layout, ear.position, 2f, 10f), 0.5f, 1f, 18f); return; }
        if (Enclosed(layout, ear.position) && r < 0.7) { MazeSound.At("Water_Drip", WallFoot(layout, ear.position, 2f, 10f), 0.5f, 1f, 18f); return; }
        // When Enclosed holds, r below 0.7 has already been taken, so pebbles never fall under a
        // roof. The drop is 10 below the wall top.
        if (r < 0.65) { MazeSound.At("Pebbles_Fall", WallTop(layout, ear.position, 6f, 25f) - Vector3.up * 10f, 0.55f, 2f, 35f); return; }
        if (r < 0.92) MazeSound.At("Stone_Groan", WallFoot(layout, ear.position, 15f, 60f), 0.7f, 6f, 90f);
        else MazeSound.At("Chain_Rattle", WallTop(layout, ear.position, 30f, 80f), 0.5f, 6f, 100f);
    }

    // Howls from monsters at a distance. Calls too far off are never chosen, so never heard.
    private void Calls(Transform ear)
    {
        if (Time.time < nextCall) return;
        // The 18–45 s gap is stretched by 1.3 when calm and shrunk to 0.7 at Tension 1.
        nextCall = Time.time + Random.Range(18f, 45f) * (1.3f - Tension * 0.6f);
        Monster loudest = null;
        float best = float.MaxValue;
        foreach (Monster m in Monster.All)
        {
            if (m == null || m.Dead) continue;
            float d = Vector3.Distance(m.transform.position, ear.position);
            if (d < 40f || d > 140f) continue;   // too close is the stalk itself; too far can't be heard
            // Up to 40 of jitter lets a farther monster sometimes call instead of the nearest.
            float n = d + Random.Range(0f, 40f);
            if (n < best) { best = n; loudest = m; }
        }
        // With none in the 40–140 band there is no call, and the timer has still been reset.
        loudest?.Call();
    }

    private float NearestMonster(Vector3 p)
    {
        float best = float.MaxValue;
        foreach (Monster m in Monster.All) if (m != null && !m.Dead) best = Mathf.Min(best, Vector3.Distance(m.transform.position, p));
        return best;
    }

    // Tension from how deep in you are, the hour, being alone, a monster near or hunting and
    // your wounds; it drives the drone and the heartbeat, and its peak buys a spell of relief.
    private void Dread(MazeLayout layout, Transform ear, float hour)
    {
        float target = 0f;
        if (layout != null && inside > 0f)
        {
            Vector2Int at = MazeSpace.CellAt(layout, ear.position);
            // Ring over width adds up to 0.25 as the listener goes deeper.
            target += 0.25f * Mathf.Clamp01((float)MazeSpace.Ring(layout, at) / layout.Width);
            DayNightCycle cycle = DayNightCycle.Instance;
            // By day this ramps from 0 to 0.3 over the last 180 s. Night adds a flat 0.45.
            if (cycle != null) target += cycle.IsDay ? 0.3f * Mathf.Clamp01(1f - cycle.SecondsLeft / 180f) : 0.45f;

            float company = float.MaxValue;
            foreach (Prey other in Prey.All)
                if (other != null && !other.IsLocal) company = Mathf.Min(company, Vector3.Distance(other.Position, ear.position));
            // With no other prey, company stays at float.MaxValue, so being alone counts.
            if (company > 30f) target += 0.12f;

            float near = NearestMonster(ear.position);
            if (near < 45f) target += 0.35f * (1f - near / 45f);
            foreach (Monster m in Monster.All)
                if (m != null && !m.Dead && m.Hunting) { target += 0.35f; break; }

            if (health != null && health.Alive) target += 0.2f * (1f - health.Fraction);
            // The parts can sum to about 1.7 before the clamp, and scaling by inside first zeroes
            // dread in open ground.
            target *= inside;
        }
        target = Mathf.Clamp01(target);
        // Dread rises at 0.5 per second but eases off at 0.06, so going from 1 back to 0 takes
        // about 17 s.
        Tension = Mathf.MoveTowards(Tension, target, Time.deltaTime * (target > Tension ? 0.5f : 0.06f));

        // Relief is armed only after a peak above 0.8 has fallen below 0.3. At 0.06 per second
        // that fall takes about 8 s. Relief then holds off phantoms and cuts Life's hush for 60–90
        // s.
        if (Tension > 0.8f) peaked = true;
        if (peaked && Tension < 0.3f)
        {
            peaked = false;
            relief = Time.time + Random.Range(60f, 90f);
        }

        float v = dreadVolume;
        if (drone != null) drone.volume = Mathf.MoveTowards(drone.volume, v * 0.55f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, Tension)), Time.deltaTime * 0.2f);
        // The slow beat swells from 0.6 to 0.85 and is cut above 0.85, where the fast beat takes
        // over.
        if (heart != null) heart.volume = Mathf.MoveTowards(heart.volume, v * 0.6f * Mathf.InverseLerp(0.6f, 0.85f, Tension) * (Tension > 0.85f ? 0f : 1f), Time.deltaTime * 0.5f);
        if (heartFast != null) heartFast.volume = Mathf.MoveTowards(heartFast.volume, v * 0.7f * Mathf.InverseLerp(0.85f, 1f, Tension), Time.deltaTime * 0.5f);
    }

    // The fakes that make a stranger look again: footsteps that arrive a moment late,
    // a running step with nobody to make it, breath in a wall. Cheap, and nothing checks them.
    private void Phantoms(MazeLayout layout, Transform ear, float hour)
    {
        if (Time.time < nextPhantom || Time.time < relief || Tension < 0.3f) return;
        // The gap runs from 70 s at Tension 0 to 20 s at 1, give or take 30%.
        nextPhantom = Time.time + Mathf.Lerp(70f, 20f, Tension) * Random.Range(0.7f, 1.3f);

        double r = rng.NextDouble();
        // The echo window only opens while moving. Standing still, an r below 0.3 falls through to
        // a whisper instead.
        if (r < 0.3 && player != null && player.HorizontalSpeed > 1f) { echoUntil = Time.time + Random.Range(5f, 10f); return; }   // an echo of yours
        if (r < 0.5) MazeSound.At("Whisper", WallFoot(layout, ear.position, 1.5f, 4f) + Vector3.up * 1.4f, dreadVolume * 0.35f, 1f, 8f);
        else if (r < 0.65) MazeSound.At("Knock_Wall", WallFoot(layout, ear.position, 2f, 6f) + Vector3.up * 1.2f, dreadVolume * 0.6f, 1f, 15f);
        else if (r < 0.8) MazeSound.At("Scratch_Wall", WallFoot(layout, ear.position, 2f, 7f) + Vector3.up * Random.Range(1f, 3f), dreadVolume * 0.55f, 1f, 15f);
        else if (r < 0.92)
        {
            // Breath in the wall you're about to pass.
            Vector2Int at = MazeSpace.CellAt(layout, ear.position);
            // Breath comes from the first closed side in direction order, 9 out from the cell
            // centre.
            for (int dir = 0; dir < 4; dir++) if (!MazeSpace.Open(layout, at, dir)) { MazeSound.At("Creature_Breath", MazeSpace.Center(layout, at) + MazeSpace.Outward(dir) * 9f + Vector3.up * 1.2f, dreadVolume * 0.8f, 2f, 18f); break; }
        }
        else if (hour > 19f || hour < 5f) MazeSound.At("Scream_Distant", WallTop(layout, ear.position, 80f, 160f), dreadVolume * 0.6f, 20f, 220f);
    }

    // Your footsteps, a moment and a few metres behind you.
    private void OnStep(AudioClip clip, float loudness)
    {
        // Steps only echo during the window Phantoms opened.
        if (Time.time > echoUntil || clip == null || player == null) return;
        // Behind is taken from the facing at the moment of the step.
        Vector3 behind = player.transform.position - player.transform.forward * Random.Range(4f, 7f) + Vector3.up * 0.1f;
        StartCoroutine(Late(clip, behind, loudness));
    }

    private System.Collections.IEnumerator Late(AudioClip clip, Vector3 at, float loudness)
    {
        yield return new WaitForSeconds(Random.Range(0.28f, 0.4f));
        MazeSound.At(clip, at, loudness * 0.45f, 1.5f, 14f, 0.92f);
    }

    // Whispers seeping through fake walls near the listener. Listener-scoped: walls too far off can't be heard anyway.
    private void FalseWalls(MazeLayout layout, Transform ear)
    {
        if (Time.time < nextWhisperWall) return;
        // Polls every 2 s. Each fake side has an 8% chance, and a whisper sets a 20–40 s cooldown.
        nextWhisperWall = Time.time + 2f;
        Vector2Int at = MazeSpace.CellAt(layout, ear.position);
        for (int dir = 0; dir < 4; dir++)
            if (MazeSpace.WallOn(layout, at, dir) == MazeLayout.Wall.Fake && Random.value < 0.08f)
            {
                MazeSound.At("Whisper", MazeSpace.Center(layout, at) + MazeSpace.Outward(dir) * 4.5f + Vector3.up * 1.5f, 0.3f, 1f, 9f);
                nextWhisperWall = Time.time + Random.Range(20f, 40f);
                break;
            }
    }
}
