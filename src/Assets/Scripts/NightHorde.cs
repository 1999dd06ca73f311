using System.Collections.Generic;
using UnityEngine;

/// The night hunt: once the gates shut on a player out in the maze, packs of monsters
/// come for him, faster as the night wears on. Only the host spawns them (MonsterSync
/// shows them to everyone else).
[RequireComponent(typeof(MazeFauna))]
public class NightHorde : MonoBehaviour {
    /// The hard cap on how many hunters walk the maze at once.
    [SerializeField] private int most = 60;

    private readonly List<Monster> horde = new List<Monster>();

    /// <summary>
    /// Indexed by Monster.Kind, this is the minute each kind can first appear: kinds 0 and 1 at
    /// once, kind 4 after five minutes.
    /// </summary>
    private static readonly float[] Joins = { 0f, 0f, 1f, 3f, 5f };

    /// One hunted player's own clock, from when his hunt began.
    private class Hunt {
        public float startedAt;
        public float nextSpawn;
    }
    private readonly Dictionary<Prey, Hunt> hunts = new Dictionary<Prey, Hunt>();
    private readonly List<Prey> over = new List<Prey>();

    /// When the local player's hunt began.
    private static float startedAt;

    /// <summary>
    /// This is static and shared by every instance. OnDisable clears it so it cannot stay set with
    /// no horde running.
    /// </summary>
    public static bool Hunting { get; private set; }
    /// <summary>
    /// Elapsed is 0 whenever no hunt is on.
    /// </summary>
    public static float Elapsed => Hunting ? Time.time - startedAt : 0f;

    /// Whether any player at all is out in the maze at night, the local one or
    /// another.
    public static bool Holds {
        get { foreach (var p in Prey.All) if (p.OutAtNight) return true; return false; }
    }

    [SerializeField] private AudioClip[] wake;
    [SerializeField] private AudioClip loop;
    private MazeFauna fauna;
    private AudioSource bed;
    private AudioSource call;

    private float hideMessageAt = -1f;

    private void Awake() {
        fauna = GetComponent<MazeFauna>();
        bed = Source("HordeBed", loop, true);
        call = Source("HordeCall", null, false);
    }

    private void OnDisable() { Hunting = false; }

    private AudioSource Source(string name, AudioClip clip, bool looping) {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = looping;
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.volume = 0f;
        return source;
    }

    private void Update() {
        var health = fauna.Health;
        var prey = Prey.Local;
        bool hunt = prey != null && prey.Hunted && fauna.Layout != null;
        // Begin runs only on the frame a hunt starts, so startedAt resets with each new hunt.
        if (hunt && !Hunting) Begin();
        Hunting = hunt;

        /// The horde is what we hear: the bed the monsters walk over, building
        /// continuously over six minutes.
        float minutes = Elapsed / 60f;
        // At 3 minutes the target is 0.6. From 6 minutes on it holds at 0.9.
        float target = Hunting ? Mathf.Lerp(0.3f, 0.9f, Mathf.Clamp01(minutes / 6f)) : 0f;
        // The bed fades in at 0.1 per second and out at 0.25, so it falls from 0.9 to silence in
        // 3.6 s.
        bed.volume = Mathf.MoveTowards(bed.volume, target, Time.deltaTime * (Hunting ? 0.1f : 0.25f));
        if (bed.volume <= 0f && bed.isPlaying) bed.Stop();

        // A value of -1 means no message is waiting to be hidden.
        if (hideMessageAt > 0f && Time.time > hideMessageAt) {
            hideMessageAt = -1f;
            /// Only hide OUR OWN message — the power cut's space bar stays.
            if (health != null && health.Alive && ScreenMessage.Instance != null) ScreenMessage.Instance.Hide();
        }

        Spawn();
    }

    private void Begin() {
        startedAt = Time.time;
        // Volume starts at 0 and Update raises it toward the target.
        if (loop != null) { bed.volume = 0f; bed.Play(); }
        if (wake != null && wake.Length > 0) { call.volume = 0.9f; call.PlayOneShot(wake[Random.Range(0, wake.Length)]); }
        if (ScreenMessage.Instance != null) {
            ScreenMessage.Instance.Show("ВОРОТА ЗАКРЫЛИСЬ",
                "Ты остался в Лабиринте на ночь.\nСлышишь? Они уже знают, где ты.", false);
            hideMessageAt = Time.time + 6f;
        }
    }

    /// The host, and only the host, spawns the horde; a client's copies come from MonsterSync.
    private void Spawn() {
        // Off the host, clocks are dropped, so any later host start begins them afresh.
        if (!MonsterSync.IsHost || fauna.Layout == null) { hunts.Clear(); return; }
        // This drops destroyed or dead members, so the cap counts only live hunters.
        horde.RemoveAll(m => m == null || m.Dead);

        /// One clock per hunted player, their own minutes. Gone the moment they're
        /// freed or they left — or the night would still fill a map nobody is in.
        over.Clear();
        // Gone players are collected first and removed afterwards, because removing from a
        // Dictionary while enumerating it throws.
        foreach (var key in hunts.Keys)
            if (!key.Hunted || !Prey.All.Contains(key)) over.Add(key);
        foreach (var gone in over) hunts.Remove(gone);

        foreach (var prey in Prey.All) {
            if (!prey.Hunted) continue;
            if (!hunts.TryGetValue(prey, out var hunt))
                hunts[prey] = hunt = new Hunt { startedAt = Time.time, nextSpawn = Time.time + Random.Range(6f, 9f) };
            if (Time.time < hunt.nextSpawn) continue;
            float minutes = (Time.time - hunt.startedAt) / 60f;

            /// Faster as it wears on: from every sixteen seconds or so down to
            /// every six over the first six minutes.
            hunt.nextSpawn = Time.time + Mathf.Lerp(16f, 6f, Mathf.Clamp01(minutes / 6f)) * Random.Range(0.8f, 1.2f);
            // The clock advances even at the cap, so a skipped pack is never made up later.
            if (horde.Count < most) SpawnPack(prey, minutes);
        }
    }

    /// One pack for one hunted player, on a high wall near him or around a corner
    /// out of his sight.
    private void SpawnPack(Prey prey, float minutes) {
        /// WHICH kind comes depends on how long he has been hunted: each kind joins at
        /// its own minute (Joins), and from then on the higher a kind's level, the
        /// faster its share grows.
        float totalWeight = 0f;
        var weights = new float[5];
        for (int k = 0; k < 5; k++) {
            if (minutes < Joins[k]) continue;
            var s = Monster.For((Monster.Kind)k);
            // Kinds that haven't joined keep weight 0 and cannot be rolled. At minute 2, a level 2
            // kind weighs rarity × 1.6.
            weights[k] = s.rarity * (1f + minutes * 0.15f * s.level);
            totalWeight += weights[k];
        }
        float roll = Random.value * totalWeight;
        int kind = 0;   // a plain maze-dweller is always a first arrival
        while (kind < 4) { roll -= weights[kind]; if (roll <= 0f) break; kind++; }
        var stats = Monster.For((Monster.Kind)kind);

        // At minute 3 a pack is 4 or 5. Since horde.Count < most, the last term is at least 1.
        int size = Mathf.Min(
            2 + Mathf.FloorToInt(minutes * 0.9f) + Random.Range(0, 2),   // a pack, not ones
            9,                                         // and never more than nine
            most - horde.Count);                        // nor anything past the cap

        /// The toughest kinds are rare: they come one or two to a pack, and the rest
        /// of the pack are crawlers.
        int same = stats.level >= 4 ? Mathf.Min(size, Random.Range(1, 3)) : size;

        var kinds = new List<Monster.Kind>();
        for (int n = 0; n < size; n++)
            kinds.Add((Monster.Kind)(n < same ? kind : 0));

        /// Whoever can climb arrives ON a high wall near the player and climbs down
        /// it: the cyclops every time, the crawlers more often than not.
        /// Everyone else, and the climbers where no such wall is near, arrives
        /// around a corner out of his sight, never where he stands.
        var pack = new Monster.Pack();
        bool onWall = stats.climbs && (kind == 4 || Random.value < 0.6f);
        // If no wall qualifies, the whole pack goes to FromCorner. If that finds no cell either,
        // nothing spawns this time.
        if (!onWall || !FromWall(prey, kinds, pack)) FromCorner(prey, kinds, pack);
        horde.AddRange(pack.members);
    }

    /// How many steps every cell within reach is from his, on one level: both ways
    /// of arriving choose by it, a corner by how far and out of sight, a wall by
    /// being near.
    private Dictionary<Vector2Int, int> Steps(MazeLayout layout, Vector2Int from, int reach, int level = 0) {
        // This is a breadth-first search, so each count is the shortest step count. Cells at reach
        // are recorded but not expanded further.
        var step = new Dictionary<Vector2Int, int> { [from] = 0 };
        var spread = new Queue<Vector2Int>();
        spread.Enqueue(from);
        while (spread.Count > 0) {
            var cell = spread.Dequeue();
            if (step[cell] >= reach) continue;
            for (int dir = 0; dir < 4; dir++) {
                var next = cell + MazeSpace.Step(dir);
                if (MazeSpace.Open(layout, cell, dir, level) && !step.ContainsKey(next)) {
                    step[next] = step[cell] + 1;
                    spread.Enqueue(next);
                }
            }
        }
        return step;
    }

    /// Around a corner: the pack is set down together in one cell a few steps away
    /// on his own level, out of his sight where there is such a cell.
    private void FromCorner(Prey prey, List<Monster.Kind> kinds, Monster.Pack pack) {
        var layout = fauna.Layout;
        var eyes = prey.Eyes;
        var at = prey.Position;
        int level = MazeSpace.LevelOf(layout, at);
        var drop = Vector3.up * MazeLayout.LevelHeight(level);
        var step = Steps(layout, MazeSpace.CellAt(layout, at), 7, level);

        /// 2-6 cells away out of the line of sight — but where there's no such cell,
        /// one 6 or 7 steps away instead.
        var sheltered = new List<Vector2Int>();
        var deep = new List<Vector2Int>();
        /// Seen from his eyes, aimed a little above the floor of each cell.
        foreach (var (cell, count) in step) {
            // His own cell and its neighbours are never used.
            if (count < 2) continue;
            var there = MazeSpace.Center(layout, cell) + drop + Vector3.up * 1.2f;
            // A Linecast hit means something blocks his view, so the cell is out of sight. A
            // visible cell at exactly 6 falls through to deep.
            if (count <= 6 && Physics.Linecast(eyes, there, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                sheltered.Add(cell);
            else if (count >= 6) deep.Add(cell);
        }
        // Visible cells 2 to 5 steps away are never used.
        var pool = sheltered.Count > 0 ? sheltered : deep;
        if (pool.Count == 0) return;
        /// Set down on his level's floor; Spawn puts each one on the ground there
        /// (`MazeGround.WalkAt`).
        var from = MazeSpace.Center(layout, pool[Random.Range(0, pool.Count)]) + drop;
        // Each member is scattered up to 2.5 m on x and z around the chosen centre.
        foreach (var kind in kinds)
            fauna.Spawn(kind, from + new Vector3(Random.Range(-2.5f, 2.5f), 0f, Random.Range(-2.5f, 2.5f)),
                horde: true, pack: pack, quarry: prey);
    }

    /// On a high wall near him, and only while he is on the ground floor; false
    /// otherwise, or where no wall near him is high enough.
    private bool FromWall(Prey prey, List<Monster.Kind> kinds, Monster.Pack pack) {
        var layout = fauna.Layout;
        if (MazeSpace.LevelOf(layout, prey.Position) > 0) return false;
        var step = Steps(layout, MazeSpace.CellAt(layout, prey.Position), 4);

        /// Only faces 27 m high or more, of cells one to four steps from his, not
        /// his own.
        var sheltered = new List<(Vector2Int cell, int face)>();
        foreach (var (cell, count) in step) {
            // This skips his own cell.
            if (count < 1) continue;
            for (int dir = 0; dir < 4; dir++)
                if (MazeSpace.FaceHeight(layout, cell, dir) >= 27f)
                    sheltered.Add((cell, dir));
        }
        if (sheltered.Count == 0) return false;
        // All climbers in the pack share this one face.
        var (pick, face) = sheltered[Random.Range(0, sheltered.Count)];

        /// Everybody else keeps the corner logic: out of sight, far arrivals.
        var otherKinds = new List<Monster.Kind>();
        foreach (var kind in kinds) {
            if (!Monster.For(kind).climbs) { otherKinds.Add(kind); continue; }
            fauna.Spawn(kind, MazeSpace.Center(layout, pick), horde: true, pack: pack, quarry: prey)
                .StartOnWall(pick, face, Random.Range(-3.2f, 3.2f), Random.Range(16f, 24f));
        }
        if (otherKinds.Count > 0) FromCorner(prey, otherKinds, pack);
        // This is true once a face is found. Non-climbers were already handed to FromCorner, so
        // the caller must not send the pack again.
        return true;
    }
}
