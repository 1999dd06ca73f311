/*
 * Drives two kinds of small maze creatures by moving their transforms directly each frame. Critter
 * alternates timed dashes and rests on a floor cell, and climbs onto a cell's wall faces and back
 * down. Its Update runs the timers and Scatter, then MoveOnFloor or MoveOnWall updates the shared
 * cell, face, at and heading, and Place turns them into a pose. HangingSpider runs a four-phase
 * loop that lowers and raises its body on a thread below an anchor. Both must get Init before
 * Update does anything, and both switch off their renderers and animation beyond a sleep distance.
 */
using UnityEngine;

public class Critter : MonoBehaviour
{
    [System.Serializable] public struct Habit
    {
        public float speed, burst, rest, climb, scatter, turn, radius;
    }

    private MazeLayout layout;
    private Habit habit;
    private Transform eye;
    private CreatureAnimation motion;
    private Renderer[] renderers;

    // Body position: a floor cell and flat offset, or the index of the wall
    // it clings to and its place on that wall.
    private Vector2Int cell;
    /// <summary>
    /// -1 means the body is on the floor; 0 to 3 is the side, as passed to MazeSpace.Step, whose
    /// wall face it clings to.
    /// </summary>
    private int face = -1;
    /// <summary>
    /// On the floor this is the x/z offset from the cell centre; on a wall, x is the position along
    /// the wall (see AlongOf) and y is the height above its foot.
    /// </summary>
    private Vector2 at;
    /// <summary>
    /// Heading is in radians: on the floor cos goes to world x and sin to z; on a wall sin is the
    /// upward part. Wander is this creature's own row in the Perlin noise.
    /// </summary>
    private float heading, speed, timer, wander;
    private bool running, awake = true, fleeing;

    private const float SleepDistance = 40f;

    public void Init(MazeLayout mazeLayout, Habit critterHabit, Transform viewer,
                     Vector2Int startCell, int startFace, Vector2 startAt, float startHeading)
    {
        layout = mazeLayout;
        habit = critterHabit;
        eye = viewer;
        cell = startCell;
        face = startFace;
        at = startAt;
        heading = startHeading;
        wander = Random.value * 100f;
        // A random share of a rest, so creatures set up together do not all start moving at once.
        timer = Random.value * habit.rest;
        renderers = GetComponentsInChildren<Renderer>();
        motion = new CreatureAnimation(gameObject);
        // With dt of 1 the Slerp factor in Place is 1 - e^-14, so the first pose is taken almost
        // exactly instead of turning from the prefab's rotation.
        Place(1f);
    }

    private void Update()
    {
        if (layout == null) return;

        // Beyond the threshold nothing is drawn and the legs stop, so a
        // distant creature costs next to nothing.
        bool aware = eye == null ||
            (eye.position - transform.position).sqrMagnitude < SleepDistance * SleepDistance;
        if (aware != awake)
        {
            awake = aware;
            foreach (var r in renderers) r.enabled = aware;
            motion.Enabled = aware;
        }
        if (!awake) return;

        // Caps one step at a tenth of a second, so a long frame cannot carry the body far past the
        // wall checks.
        float dt = Mathf.Min(Time.deltaTime, 0.1f);
        Scatter();
        timer -= dt;
        if (timer <= 0f)
        {
            // A fleeing creature keeps running, and a new dash starts off in
            // a new direction.
            running = !running || fleeing;
            // Example: with rest 2 a pause lasts 0.6 to 3.4 s; with burst 1 a dash lasts 0.4 to
            // 1.6 s.
            timer = running
                ? habit.burst * Random.Range(0.4f, 1.6f)
                : habit.rest * Random.Range(0.3f, 1.7f);
            if (running && !fleeing) heading += Random.Range(-1.4f, 1.4f);
            // Clearing the flag at the end of each burst lets Scatter test the watcher again on
            // the next frame.
            fleeing = false;
        }
        float target = running ? habit.speed * (fleeing ? 1.8f : 1f) : 0f;
        // Speed changes by eight times the walking speed per second, so it goes from rest to
        // walking in an eighth of a second.
        speed = Mathf.MoveTowards(speed, target, habit.speed * 8f * dt);
        if (speed > 0f)
        {
            // The noise minus 0.5, doubled, lies roughly in -1..1, so the heading drifts by up to
            // habit.turn radians per second.
            heading += (Mathf.PerlinNoise(wander, Time.time * 0.8f) - 0.5f) * 2f * habit.turn * dt;
            if (face < 0) MoveOnFloor(speed * dt);
            else MoveOnWall(speed * dt);
        }
        Place(dt);

        if (speed < habit.speed * 0.05f)
            motion.Play(CreatureAnimation.Role.Idle);
        else
            motion.Play(fleeing ? CreatureAnimation.Role.Run : CreatureAnimation.Role.Walk,
                Mathf.Clamp(speed / habit.speed, 0.4f, 2f));
    }

    // A watcher within scatter range panics it. The flee direction is re-read
    // from the watcher's current position each time the burst ends, so a
    // circling watcher keeps it running.
    private void Scatter()
    {
        if (eye == null || fleeing) return;
        // The threat point is taken 1.6 units below the watcher's position.
        Vector3 scared = eye.position - Vector3.up * 1.6f;
        Vector3 away = transform.position - scared;
        if (away.sqrMagnitude > habit.scatter * habit.scatter) return;
        fleeing = running = true;
        timer = Random.Range(0.8f, 1.5f);
        // Atan2(z, x) matches the floor convention in Place, where cos feeds x and sin feeds z.
        if (face < 0) heading = Mathf.Atan2(away.z, away.x) + Random.Range(-0.5f, 0.5f);
        else heading = Mathf.PI / 2f + Random.Range(-0.6f, 0.6f); // on a wall it runs upward
    }

    /// <summary>
    /// Returns the dot product of v with Step(side) turned a quarter turn, (-dir.y, dir.x). For a
    /// step of (1,0) it returns v.y.
    /// </summary>
    private static float AlongOf(int side, Vector2 v)
    {
        Vector2Int dir = MazeSpace.Step(side);
        return -dir.y * v.x + dir.x * v.y;
    }

    // How far up the wall face around a cell it may climb, staying clear of
    // the top of the face.
    private float ClimbTop(Vector2Int c, int side)
    {
        // Can be zero or negative on a low face; callers treat anything at or below 0.3 as not
        // climbable.
        return Mathf.Min(habit.climb, MazeSpace.FaceHeight(layout, c, side) - 0.3f);
    }

    private void MoveOnFloor(float step)
    {
        Vector2 dir = new Vector2(Mathf.Cos(heading), Mathf.Sin(heading));
        Vector2 next = at + dir * step;
        // The offset at which the body's radius reaches a wall face four units from the cell
        // centre.
        float wall = 4f - habit.radius;

        // Never off the raised part of the field onto the sunken floor — a
        // crawler at the edge turns back instead.
        Vector3 center = MazeSpace.Center(layout, cell);
        MazeGround ground = MazeGround.Current;
        // It turns back only when the step would go from outside the pit into it; a body already
        // in the pit moves freely. The step is dropped for this frame.
        if (ground != null && ground.InPit(center.x + next.x, center.z + next.y, 0.1f) &&
            !ground.InPit(center.x + at.x, center.z + at.y, 0.1f))
        {
            heading += Mathf.PI + Random.Range(-0.6f, 0.6f);
            return;
        }

        // Two sides can be over-run at once at a corner, so every side is
        // checked in turn.
        for (int side = 0; side < 4; side++)
        {
            Vector2 outward = (Vector2)MazeSpace.Step(side);
            float distance = Vector2.Dot(next, outward);
            if (distance <= wall) continue;
            if (MazeSpace.Open(layout, cell, side, 0))
            {
                // Keep it within the opening's width while it passes through.
                Vector2 aside = new Vector2(Mathf.Abs(outward.y), Mathf.Abs(outward.x));
                float along = Vector2.Dot(next, aside);
                // Clamps the sideways coordinate to ±wall, so it stays within the opening's width.
                next -= aside * (along - Mathf.Clamp(along, -wall, wall));
                // Past six units it belongs to the neighbouring cell, and the offset is shifted by
                // 12. Example: next.x 6.1 becomes -5.9 in the cell to that side.
                if (distance > 6f)
                {
                    cell += MazeSpace.Step(side);
                    next -= outward * 12f;
                }
                continue;
            }

            // A solid wall: climb it if there is room on it, else bounce off.
            if (ClimbTop(cell, side) > 0.3f)
            {
                face = side;
                at = new Vector2(AlongOf(side, next), 0.02f);
                // The upward part is how directly it hit the wall, at least 0.2. A head-on hit
                // gives atan2(1, 0), straight up. Returning skips the other sides and leaves the
                // floor offset behind.
                heading = Mathf.Atan2(Mathf.Max(Vector2.Dot(dir, outward), 0.2f), AlongOf(side, dir));
                return;
            }
            next -= outward * (distance - wall);
            // Reflects the direction off the wall, so any side checked later uses the bounced
            // direction.
            dir -= 2f * Vector2.Dot(dir, outward) * outward;
            heading = Mathf.Atan2(dir.y, dir.x);
        }
        at = next;
    }

    private void MoveOnWall(float step)
    {
        Vector2 dir = new Vector2(Mathf.Cos(heading), Mathf.Sin(heading));
        Vector2 next = at + dir * step;

        // Below the foot of the wall: step back down onto the floor.
        if (next.y < 0f)
        {
            // Leaving the wall's foot turns the wall coordinates back into a floor offset just
            // inside the wall limit. The new heading keeps the sideways part and points away from
            // the wall by at least 0.2.
            Vector2 outward = (Vector2)MazeSpace.Step(face);
            Vector2 side = new Vector2(-outward.y, outward.x);
            float drop = 4f - habit.radius - 0.02f;
            at = outward * drop + side * next.x;
            Vector2 flown = side * dir.x - outward * Mathf.Max(-dir.y, 0.2f);
            heading = Mathf.Atan2(flown.y, flown.x);
            face = -1;
            return;
        }

        float ceiling = ClimbTop(cell, face);
        if (next.y > ceiling)
        {
            next.y = ceiling;
            dir.y = -Mathf.Abs(dir.y); // glances along the rim instead of sticking
        }
        float wall = 4f - habit.radius;
        if (Mathf.Abs(next.x) > wall)
        {
            // Past an end of its face it reaches the side next to the face, either (face+1) or
            // (face+3) mod 4, depending on the sign of x.
            int side = next.x > 0 ? (face + 1) % 4 : (face + 3) % 4;
            Vector2Int beside = cell + MazeSpace.Step(side);
            // It may carry on only through an opening and only if the same face of the
            // neighbouring cell reaches above its current height.
            if (MazeSpace.Open(layout, cell, side, 0) &&
                ClimbTop(beside, face) > next.y)
            {
                if (Mathf.Abs(next.x) > 6f)
                {
                    cell = beside;
                    // As on the floor, beyond six units the cell changes and the coordinate shifts
                    // by 12.
                    next.x -= Mathf.Sign(next.x) * 12f;
                }
            }
            else
            {
                // Otherwise it stops at the end of the face and reverses its sideways motion.
                next.x = Mathf.Sign(next.x) * wall;
                dir.x = -dir.x;
            }
        }
        heading = Mathf.Atan2(dir.y, dir.x);
        at = next;
    }

    /// <summary>
    /// Builds the world pose from cell, face, at and heading. The turn eases in with a factor of 1
    /// - e^(-14 dt), about 21% per frame at 60 fps.
    /// </summary>
    private void Place(float dt)
    {
        Vector3 center = MazeSpace.Center(layout, cell);
        Vector3 position, up, forward;
        float cos = Mathf.Cos(heading), sin = Mathf.Sin(heading);
        if (face < 0)
        {
            position = center + new Vector3(at.x, 0f, at.y);
            // Sits 0.02 above the ground height and tilts to the ground normal when a MazeGround
            // is present.
            position.y = MazeGround.FloorAt(position) + 0.02f;
            up = MazeGround.Current != null
                ? MazeGround.Current.Normal(position.x, position.z) : Vector3.up;
            forward = Vector3.ProjectOnPlane(new Vector3(cos, 0f, sin), up);
        }
        else
        {
            Vector3 outward = MazeSpace.Outward(face);
            Vector3 along = MazeSpace.Along(face);
            // 3.98 keeps the body just off a face taken to lie four units from the centre. Up is
            // -outward, so the belly faces the wall.
            position = center + outward * 3.98f +
                along * at.x + Vector3.up * at.y;
            up = -outward;
            forward = along * cos + Vector3.up * sin;
        }
        transform.position = position;
        Quaternion aim = Quaternion.LookRotation(forward, up);
        transform.rotation = Quaternion.Slerp(transform.rotation, aim,
            1f - Mathf.Exp(-14f * dt));
    }
}

// A spider that drops on its thread when a viewer comes near and climbs back
// up. Far away it is switched off.
public class HangingSpider : MonoBehaviour
{
    /// <summary>
    /// Anchor is where the thread hangs from. Lowest is the world height of the bottom of the drop.
    /// Length is the thread length, never below 0.3 in the phase logic. Spin is a yaw in degrees,
    /// and sway is a running time used for the wobble.
    /// </summary>
    private Transform eye;
    private Transform body;
    private LineRenderer thread;
    private LineRenderer strand;
    private CreatureAnimation motion;
    private Renderer[] renderers;
    private Vector3 anchor;
    private float lowest, length, wait, bodyLength, spin, sway;
    private Phase phase = Phase.Up;
    private bool awake = true;

    private const float SleepDistance = 50f;
    private const float Notice = 16f;
    private const float TooClose = 2.4f;
    private const float DropSpeed = 0.8f;
    private const float ClimbSpeed = 2.8f;

    /// <summary>
    /// Along is the fraction of the way from from to to for the anchor, hang is the height of the
    /// drop's bottom above the floor, and size is the body length. The body must be child 0.
    /// </summary>
    public void Init(Vector3 from, Vector3 to, float along, float hang, float size,
                     Material web, Transform viewer)
    {
        eye = viewer;
        body = transform.GetChild(0);
        bodyLength = size;
        anchor = Vector3.Lerp(from, to, along) + Vector3.down * 0.06f;

        // The drop stops at the given height above the floor under the anchor.
        lowest = MazeGround.FloorAt(anchor) + hang;
        length = 0.3f;
        wait = Random.Range(2f, 10f);
        spin = Random.Range(0f, 360f);
        sway = Random.value * 10f;

        strand = Line("Strand", web, 0.012f);
        strand.positionCount = 7;
        // The strand has seven points that sag along a sine curve, 0.08 at its middle.
        for (int i = 0; i < 7; i++)
        {
            float f = i / 6f;
            strand.SetPosition(i, Vector3.Lerp(from, to, f) +
                Vector3.down * Mathf.Sin(f * Mathf.PI) * 0.08f);
        }
        thread = Line("Thread", web, 0.007f);
        thread.positionCount = 2;

        renderers = GetComponentsInChildren<Renderer>();
        motion = new CreatureAnimation(body.gameObject);
        Place(0f);
    }

    /// <summary>
    /// The line is parented to this object's parent, so it does not move or rotate with the spider.
    /// That is why OnDestroy removes both lines itself.
    /// </summary>
    private LineRenderer Line(string name, Material web, float width)
    {
        var child = new GameObject(name, typeof(LineRenderer));
        child.transform.SetParent(transform.parent, false);
        var line = child.GetComponent<LineRenderer>();
        line.sharedMaterial = web;
        line.widthMultiplier = width;
        line.numCapVertices = 0;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.useWorldSpace = true;
        return line;
    }

    private void OnDestroy()
    {
        if (strand != null) Destroy(strand.gameObject);
        if (thread != null) Destroy(thread.gameObject);
    }

    private void Update()
    {
        if (eye == null) return;
        // Only horizontal distance to the anchor counts, so the viewer's height has no effect.
        Vector3 off = eye.position - anchor;
        off.y = 0f;
        float distance = off.magnitude;

        bool near = distance < SleepDistance;
        if (near != awake)
        {
            awake = near;
            foreach (var r in renderers) r.enabled = near;
            strand.enabled = thread.enabled = near;
            motion.Enabled = near;
        }
        if (!awake) return;
        float dt = Mathf.Min(Time.deltaTime, 0.1f);

        float longest = anchor.y - lowest;
        switch (phase)
        {
            case Phase.Up:
                wait -= dt;
                // It drops only after its wait, and only while the viewer is between 4.8 and 16
                // units away horizontally.
                if (wait <= 0f && distance < Notice && distance > 4.8f) phase = Phase.Down;
                break;
            case Phase.Down:
                // Lowers at 0.8 units per second, so a 4-unit drop takes 5 seconds. A viewer
                // within TooClose stops it and sends it back up.
                length = Mathf.MoveTowards(length, longest, DropSpeed * dt);
                if (distance < TooClose) phase = Phase.Climb;
                else if (length >= longest)
                {
                    phase = Phase.Hang;
                    wait = Random.Range(6f, 16f);
                }
                break;
            case Phase.Hang:
                wait -= dt;
                if (distance < TooClose || wait <= 0f) phase = Phase.Climb;
                break;
            case Phase.Climb:
                // It climbs at 2.8 units per second back to the 0.3 rest length, then waits 8 to
                // 20 seconds.
                length = Mathf.MoveTowards(length, 0.3f, ClimbSpeed * dt);
                if (length <= 0.3f)
                {
                    phase = Phase.Up;
                    wait = Random.Range(8f, 20f);
                }
                break;
        }

        // The legs walk while it moves along the thread and rest otherwise.
        if (phase == Phase.Climb) motion.Play(CreatureAnimation.Role.Walk, 1.6f);
        else if (phase == Phase.Down) motion.Play(CreatureAnimation.Role.Walk, 0.5f);
        else motion.Play(CreatureAnimation.Role.Idle);
        Place(dt);
    }

    private void Place(float dt)
    {
        sway += dt;
        // The spin rate is higher while hanging and reverses direction with a slow sine.
        spin += dt * (phase == Phase.Hang ? 9f : 2f) * Mathf.Sin(sway * 0.23f);
        // The wobble grows with thread length, so a short thread barely moves.
        float reach = 0.025f * length;
        Vector3 turbulence = new Vector3(
            Mathf.Sin(sway * 1.3f) * reach, 0f, Mathf.Cos(sway * 0.9f) * reach * 0.7f);

        Vector3 belly = anchor + Vector3.down * length + turbulence;
        Vector3 front = Quaternion.Euler(0f, spin, 0f) * Vector3.forward;
        transform.SetPositionAndRotation(
            belly + Vector3.down * bodyLength * 0.5f,
            Quaternion.LookRotation(Vector3.down, front));
        thread.SetPosition(0, anchor);
        thread.SetPosition(1, belly);
    }

    private enum Phase { Up, Down, Hang, Climb }
}
