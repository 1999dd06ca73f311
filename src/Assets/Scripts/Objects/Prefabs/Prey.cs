using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One player as the chase sees it.
/// <br/><br/>
/// The body this machine drives and the bodies driven from the network are kept
/// on one list, so every monster asks the same questions — where is it, how fast
/// is it moving, is it alive, can it be reached — and gets the same answers.
/// </summary>
public class Prey
{
    public int Swinging;

    /// <summary>
    /// Set by the first SetRemote call, so velocity is only estimated once there is a previous
    /// position to measure from.
    /// </summary>
    private Vector3 lastPosition;
    private bool placed;

    public int Id { get; private set; }
    public bool IsLocal { get; }

    /// <summary>
    /// What the player should look at, and the thing that moves.
    /// <br/><br/>
    /// <see cref="Position"/> reads from it, and falls back to the last known
    /// place once it is gone.
    /// </summary>
    public Transform Body { get; private set; }

    /// <summary>
    /// The controller of this machine's own player; empty for players driven from
    /// the network.
    /// </summary>
    public FirstPersonController Player { get; }
    public PlayerHealth Health { get; }

    public Vector3 Velocity { get; private set; }

    // <i>Alive</i> is whether the player still lives; <i>Active</i> is whether
    // anything that <b>acts</b> on the prey should care — dead is not active, and
    // neither is a body nobody is steering.
    public bool Alive { get; private set; }
    public bool Active { get; private set; }

    /// <summary>
    /// Private: entries exist only through SetLocal and SetRemote, which also put them on All.
    /// </summary>
    private Prey(int id, bool local, FirstPersonController player, PlayerHealth health)
    {
        Id = id;
        IsLocal = local;
        Player = player;
        Health = health;
    }

    // -------------------------------------------------- Questions -----------

    public Vector3 Position => Body != null ? Body.position : lastPosition;
    public Vector3 Eyes => Position + Vector3.up * 1.6f;

    /// <summary>
    /// With no MazeGates instance there is no hub, so every position counts as outside.
    /// </summary>
    public bool Outside => MazeGates.Instance == null || !MazeGates.Instance.IsInside(Position);

    /// <summary>
    /// Out in the dark and somewhere a monster can go — the one question every
    /// horde and every waiting threat asks instead of each rebuilding it from
    /// <i>Outside</i> and <i>Active</i>.
    /// </summary>
    public bool Reachable => Active && Outside;

    /// <summary>
    /// Alive, outside the hub, at night, with the gates shut.
    /// </summary>
    public bool Hunted
    {
        get
        {
            var day = DayNightCycle.Instance;
            var gates = MazeGates.Instance;
            // False whenever either singleton is missing, not just when it is day.
            return Alive && day != null && gates != null && !day.IsDay && gates.Closed && Outside;
        }
    }

    /// <summary>
    /// Alive and outside the hub at night, whether or not the gates are shut.
    /// </summary>
    public bool OutAtNight
    {
        get
        {
            var day = DayNightCycle.Instance;
            return Alive && day != null && MazeGates.Instance != null && !day.IsDay && Outside;
        }
    }

    /// <summary>
    /// Returns the first match in list order. A local and a remote entry may share an id, and then
    /// whichever was added first wins.
    /// </summary>
    public static Prey Find(int id)
    {
        foreach (var p in All)
            if (p.Id == id) return p;
        return null;
    }

    // -------------------------------------------------- Registration --------

    /// <summary>
    /// The body this machine is driving. It is replaced only when the controller
    /// behind it changes.
    /// </summary>
    public static Prey Local { get; private set; }

    /// <summary>
    /// Runs before the first scene loads, so entries from an earlier play session never carry over.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        All.Clear();
        Local = null;
    }

    /// <summary>
    /// This machine's own player, brought up to date: where it stands, how fast it
    /// moves, and whether it is alive and active.
    /// </summary>
    public static Prey SetLocal(FirstPersonController player, PlayerHealth health, int id)
    {
        // The old local entry is removed before the new one is added, so All never holds two local
        // entries.
        if (Local == null || Local.Player != player)
        {
            if (Local != null) All.Remove(Local);
            Local = new Prey(id, true, player, health);
            All.Add(Local);
        }

        // Id and the rest are refreshed on every call, even when the entry is kept.
        Local.Id = id;
        Local.Body = player.transform;
        Local.lastPosition = player.transform.position;
        // With no health component the player counts as alive.
        Local.Alive = health == null || health.Alive;
        // A body whose controller is switched off is not active, however alive
        // it is.
        Local.Active = Local.Alive && player.enabled;

        var cc = player.GetComponent<CharacterController>();
        Local.Velocity = cc != null ? cc.velocity : Vector3.zero;
        return Local;
    }

    /// <summary>
    /// A player driven from another machine, by id. An id that matches this
    /// machine's own body gets an entry of its own.
    /// </summary>
    public static Prey SetRemote(int id, Transform body, int state)
    {
        // Local entries are skipped, so a remote with the local id gets its own entry.
        var p = All.Find(q => q.Id == id && !q.IsLocal);
        if (p == null)
        {
            p = new Prey(id, false, null, null);
            All.Add(p);
        }

        p.Body = body;
        // State 0 is dead, 1 is alive and active, and any other value is alive but inactive.
        p.Alive = state != 0;
        p.Active = state == 1;

        Vector3 now = body.position;
        float dt = Time.deltaTime;
        // A zero frame time, as when paused, would divide by zero.
        if (p.placed && dt > 0f)
        {
            // 225 is fifteen squared. Otherwise velocity eases toward the raw value at a rate that
            // does not depend on frame rate: at 60 fps it moves about an eighth of the way per
            // frame.
            Vector3 raw = (now - p.lastPosition) / dt;
            // A body that has just been put somewhere is not a body that has
            // moved at more than fifteen metres a second, and a Monster should
            // not learn about its quarry doing that for a frame.
            p.Velocity = raw.sqrMagnitude > 225f ? Vector3.zero
                : Vector3.Lerp(p.Velocity, raw, 1f - Mathf.Exp(-8f * dt));
        }
        // Updated even when the velocity was zeroed, so the next frame measures from the new
        // place.
        p.lastPosition = now;
        p.placed = true;
        return p;
    }

    /// <summary>
    /// Drops every entry whose body is gone, and every remote one the caller no
    /// longer keeps, marking them dead and inactive on the way out.
    /// </summary>
    public static void Keep(System.Predicate<Prey> stays)
    {
        All.RemoveAll(p =>
        {
            // The predicate is never called for the local entry, which leaves only when its body
            // is gone.
            bool gone = p.Body == null || (!p.IsLocal && !stays(p));
            // Callers still holding a removed entry see it as dead and inactive.
            if (gone) { p.Alive = p.Active = false; }
            return gone;
        });
    }

    public static readonly List<Prey> All = new List<Prey>();
}
