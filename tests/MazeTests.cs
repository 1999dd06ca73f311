using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class MazeTests
{
    /// <summary>
    /// Read through DayNightCycle.UseClock, so a test moves the world's time by assigning it.
    /// </summary>
    static double clock;

    // The maze object as the scene has it, on a world clock the test sets; each frame may raise a day.
    static MazeBuilder Maze(bool fauna = false)
    {
        // Pinned and Waiting are static and outlive a test. They are reset so one test's pin or
        // wait does not carry into the next.
        Host.Reset();
        Host.Start("-batchmode");
        MazeBuilder.Pinned = null;
        MazeBuilder.Waiting = false;
        new GameObject("Sky").AddComponent<DayNightCycle>();
        DayNightCycle.UseClock(() => clock);
        // Fauna is made on a server or for a player: a still one stands in for the client.
        if (fauna) new GameObject("Player").AddComponent<FirstPersonController>().enabled = false;
        var maze = new GameObject("Maze");
        var builder = maze.AddComponent<MazeBuilder>();
        maze.AddComponent<MazeMachines>();
        if (fauna) maze.AddComponent<MazeFauna>();
        return builder;
    }

    /// <summary>
    /// 900 seconds a day, 100 into it: Day(3) is 2800 and Day(4) is 3700.
    /// </summary>
    static double Day(int day) => day * 900.0 + 100.0;

    // Frames until the builder stands on that seed (a new day waits for the last day's machines), then one more.
    static void Raise(MazeBuilder builder, int seed)
    {
        // At most 200 frames, so a seed that is never reached shows up in the caller's asserts
        // instead of hanging the run.
        for (int i = 0; i < 200 && builder.Seed != seed; i++) Host.Frame();
        Host.Frame();
    }

    [Fact]
    public void OneSeedRaisesTheSameDaysEachTime()
    {
        List<string> Run()
        {
            var builder = Maze();
            var seen = new List<string>();
            // Started fires before Seed moves. The first start still shows int.MinValue, and the
            // second shows the previous day's seed.
            builder.Started += seed => seen.Add($"started {seed}: {builder.Target}/{builder.Seed}");
            foreach (int day in new[] { 3, 4 })
            {
                clock = Day(day);
                Raise(builder, day);
                seen.Add($"{builder.Target}/{builder.Seed}");
            }
            return seen;
        }
        var first = Run();
        Assert.Equal(new[] { $"started 3: 3/{int.MinValue}", "3/3", "started 4: 4/3", "4/4" }, first);
        // A second run on a freshly reset host must give the identical log.
        Assert.Equal(first, Run());
    }

    [Fact]
    public void APinnedDayWinsUntilTheNextDay()
    {
        var builder = Maze();
        clock = Day(3);
        MazeBuilder.Pinned = 11;
        Raise(builder, 11);
        Assert.Equal(11, builder.Seed);
        clock = Day(4);
        Raise(builder, 4);
        Assert.Equal(4, builder.Seed);
        // The next day uses up the pin, which is back to null.
        Assert.Null(MazeBuilder.Pinned);
    }

    [Fact]
    public void OneSeedGivesTheSameMonsters()
    {
        string Run()
        {
            var builder = Maze(fauna: true);
            clock = Day(3);
            Host.Frame();
            Host.Frame();
            // Ordered by Id, so the string does not depend on the order Monster.All was filled in.
            return string.Join("; ", Monster.All.OrderBy(m => m.Id)
                .Select(m => $"{m.Id} {m.Type} {MazeSpace.CellAt(builder.Layout, m.transform.position)}"));
        }
        string first = Run();
        // Two runs with no monsters would match trivially, so an empty list is ruled out first.
        Assert.NotEmpty(first);
        Assert.Equal(first, Run());
    }

    [Fact]
    public void ByDayAPlayerWalksFromTheHubThroughTheNorthGateIntoTheMaze()
    {
        // Kept so it can be restored at the end. The temporary folder keeps the client's saved
        // data out of the real one.
        string home = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Directory.CreateTempSubdirectory().FullName);
        // Nothing listens on loopback port 9, so the client has no server or API to reach.
        System.Environment.SetEnvironmentVariable("GLADE_SERVER", "127.0.0.1:9");
        System.Environment.SetEnvironmentVariable("GLADE_API", "http://127.0.0.1:9");
        try
        {
            // play/'s client scene, offline, by day: the gates stand open.
            Host.Reset();
            Host.Start();
            Scene.Load(server: false);
            clock = Day(3);
            DayNightCycle.UseClock(() => clock);
            Host.Frame();
            Object.FindAnyObjectByType<HeroSelect>().Pick(0);
            var player = Object.FindAnyObjectByType<FirstPersonController>();
            // Placed at z 44. The assert wants it past z 56 after 50 frames of 0.1 s.
            player.Place(new Vector3(0, 0, 44), 0);
            UnityEngine.InputSystem.Devices.Type("press w 4");
            for (int i = 0; i < 50; i++) Host.Frame(0.1f);

            Assert.Equal(1f, MazeGates.Instance.Openness);
            Assert.True(player.transform.position.z > 56f, $"stopped at {player.transform.position}");
            Assert.False(MazeGates.Instance.IsInside(player.transform.position));
        }
        finally
        {
            Host.Reset();
            System.Environment.SetEnvironmentVariable("GLADE_SERVER", null);
            System.Environment.SetEnvironmentVariable("GLADE_API", null);
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }
    }

    [Fact]
    public void AStandingWallStopsARayAndAnOpenWayDoesNot()
    {
        var builder = Maze();
        clock = Day(3);
        Host.Frame();
        var layout = builder.Layout;
        // Two plain cells side by side: nothing built in them, no machine, no hall.
        bool Plain(int x, int y) => layout.InMaze(x, y) && !layout.Built(x, y) && !layout.Busy(x, y) && !layout.InHall(x, y);
        // Cells are scanned as i = x + y·Size. Plain(x + 1, y) needs the neighbour on +x, the side
        // a ray along Vector3.right crosses.
        var pairs = Enumerable.Range(0, layout.Size * layout.Size).Select(i => (x: i % layout.Size, y: i / layout.Size))
            .Where(c => Plain(c.x, c.y) && Plain(c.x + 1, c.y) && !layout.EdgeMachine(c.x, c.y, 0, out _)).ToList();
        // Closed and without a niche, so the ray meets the wall's plain face.
        var wall = pairs.First(c => layout.WallSide(c.x, c.y, 0) == MazeLayout.Wall.Tall && !layout.IsOpen(c.x, c.y, 0)
            && !layout.Niche(c.x, c.y, 0));
        var open = pairs.First(c => layout.WallSide(c.x, c.y, 0) == MazeLayout.Wall.Open);

        Vector3 From((int x, int y) c) => MazeSpace.Center(layout, new Vector2Int(c.x, c.y)) + Vector3.up * 1.5f;
        Assert.True(Physics.Raycast(From(wall), Vector3.right, out RaycastHit hit, 11f));
        // The hit lies one MazeSpace.Lane from the cell's centre, to two decimal places.
        Assert.Equal(MazeSpace.Lane, hit.distance, 2);
        // Its faces are wound outward, as their normals say: it encloses a volume of its own sign.
        var mesh = hit.collider.GetComponent<MeshFilter>().sharedMesh;
        var v = mesh.vertices; var t = mesh.triangles;
        // Each triangle adds v0·(v1×v2), six times the signed volume of the tetrahedron it makes
        // with the origin. The sum is positive only when the faces wind outward.
        Assert.True(Enumerable.Range(0, t.Length / 3).Sum(i => Vector3.Dot(v[t[3 * i]], Vector3.Cross(v[t[3 * i + 1]], v[t[3 * i + 2]]))) > 0);
        // 11 is more than one Lane, so the open way must leave the ray free past the next cell's
        // edge.
        Assert.False(Physics.Raycast(From(open), Vector3.right, 11f));
    }

    // A machine's state the host sends while this page still raises the day's machines: the one not up yet waits for the
    // list the page asks for once they are all up.
    [Fact]
    public void AMachineStateHeardWhileTheMachinesGoUpWaits()
    {
        var builder = Maze();
        clock = Day(3);
        Host.Frame();
        using var message = Wire.Begin(Wire.Msg.MachineIs, 32);
        message.WriteValueSafe(3);
        // Count - 1 picks the last machine, the one not yet up after a single frame.
        message.WriteValueSafe((ushort)(builder.Layout.Machines.Count - 1));
        message.WriteValueSafe((byte)1);
        message.WriteValueSafe(0d);
        message.WriteValueSafe(0f);
        // There is no assert: handling the early state must simply not throw.
        MazeMachines.Current.OnServer(Wire.Msg.MachineIs, new FastBufferReader(message.ToArray(), Allocator.Temp, -1, 1));
    }

    // play/'s client scene, offline on day 3 at the test's clock, the hero picked: the first machine so named (and so
    // placed) once it is up.
    static Transform Machine(string name, System.Func<Transform, bool> which = null)
    {
        ArmoryTests.Client();
        clock = Day(3);
        DayNightCycle.UseClock(() => clock);
        Object.FindAnyObjectByType<HeroSelect>().Pick(0);
        Transform found = null;
        // The day's machines appear under Maze_3. The search is polled for up to 60 until one
        // matches.
        Assert.True(Host.RunUntil(() => (found = Object.FindAnyObjectByType<MazeBuilder>().transform.Find("Maze_3/Machines")
            ?.Cast<Transform>().FirstOrDefault(m => m.name == name && (which == null || which(m)))) != null, 60));
        return found;
    }

    // A pendulum across a corridor that runs north, swinging about the forward axis, cuts where its blade is seen.
    [Fact]
    public void APendulumCutsWhereItsBladeSwings()
    {
        // The beam's forward lies nearly along x (|x| > 0.9), so the beam spans a corridor running
        // north.
        var pendulum = Machine("Pendulum", m => Mathf.Abs((m.Find("Beam").rotation * Vector3.forward).x) > 0.9f);
        var arm = pendulum.Find("Arm");
        var player = Object.FindAnyObjectByType<FirstPersonController>();
        var health = player.GetComponent<PlayerHealth>();
        player.Place(Vector3.Scale(pendulum.position, new Vector3(1f, 0f, 1f)) + Vector3.forward * 1.5f, 0);   // on the ground beside its path
        // Clock and frame step together by 0.05 s until the arm hangs 12 to 22 degrees off
        // vertical. That is at most 2000 steps, 100 s of world time.
        for (int i = 0; i < 2000 && Vector3.Angle(Vector3.down, arm.rotation * Vector3.down) is < 12f or > 22f; i++, clock += 0.05)
            Host.Frame(0.05f);
        player.Place(arm.position + arm.rotation * Vector3.down * 9.5f - Vector3.up * 1.3f, 0);
        Host.Frame();
        Assert.True(health.Health < health.Max);
        Host.Reset();
        ArmoryTests.Restore();
    }

    // A drum caught turning pushes a player off its walls where they stand.
    [Fact]
    public void ATurningDrumPushesFromWhereItsWallsStand()
    {
        var drum = Machine("Drum");
        var ring = drum.Find("Ring");
        var center = Vector3.Scale(drum.position, new Vector3(1f, 0f, 1f));   // on the ground
        var player = Object.FindAnyObjectByType<FirstPersonController>();
        player.Place(center, 0);   // inside the ring, clear of its walls
        // Waits until the ring's yaw modulo 90 is 30 to 60 degrees, stepping 0.1 s for at most 200
        // s.
        for (int i = 0; i < 2000 && ring.eulerAngles.y % 90f is < 30f or > 60f; i++, clock += 0.1)
            Host.Frame(0.1f);
        // The fifth Wall child, taken as mid-arc. Only its horizontal direction from the drum is
        // used.
        var wall = ring.Cast<Transform>().Where(c => c.name == "Wall").ElementAt(4).position - drum.position;   // mid-arc
        // 3.2 out along that direction. The assert wants the player pushed back inside 3.1.
        player.Place(center + new Vector3(wall.x, 0f, wall.z).normalized * 3.2f, 0);
        Host.Frame();
        Assert.True(Vector3.Distance(player.transform.position, center) < 3.1f);
        Host.Reset();
        ArmoryTests.Restore();
    }

    [Fact]
    public void FromTheHubBesideTheEastGateASoundTakesItsShortestWayThroughThatGate()
    {
        var builder = Maze();
        clock = Day(3);
        Raise(builder, 3);
        var ear = new GameObject("Ear").AddComponent<AudioListener>().transform;
        // The ear stands at x 48 and the source at x 120, east of it.
        ear.position = new Vector3(48, 1.6f, 0);
        // Day 3's cell (28, 22) lies east of the hub, nearer through the east gate than through the north.
        MazeAcoustics.Hear(new Vector3(120, 1, 48), out Vector3 seemsAt, out _, out _);
        // The sound seems to come from east of the ear, that is, from the east gate's side.
        Assert.True(seemsAt.x > ear.position.x, $"seems at {seemsAt}");
    }

    [Fact]
    public void OnATowersUpperWayOutASoundAtItsFootIsHeardDownTheTower()
    {
        var builder = Maze();
        clock = Day(3);
        Raise(builder, 3);
        var tower = builder.Layout.Towers[0];
        // The first floor with an exit. A negative side marks a floor without one.
        int floor = System.Array.FindIndex(tower.exits, side => side >= 0);
        var way = MazeSpace.Center(builder.Layout, new Vector2Int(tower.x, tower.y) + MazeSpace.Step(tower.exits[floor]));
        // Each floor is 7 up, plus 1.6 for the ear: floor 2 puts the ear at 15.6.
        new GameObject("Ear").AddComponent<AudioListener>().transform.position = way + Vector3.up * (floor * 7 + 1.6f);
        MazeAcoustics.Hear(MazeSpace.Center(builder.Layout, new Vector2Int(tower.x, tower.y)), out _, out _, out float gain);
        Assert.True(gain > 0.5f, $"gain {gain}");
    }

    [Fact]
    public void AMazeVoiceKeepsAQuietSourceQuiet()
    {
        var builder = Maze();
        clock = Day(3);
        Raise(builder, 3);
        new GameObject("Ear").AddComponent<AudioListener>().transform.position = new Vector3(0, 1.6f, 72);
        var voice = new GameObject("Voice");
        voice.transform.position = new Vector3(0, 1, 70);
        var source = voice.AddComponent<AudioSource>();
        source.volume = 0.4f;
        voice.AddComponent<MazeVoice>();
        Host.Frame();
        Host.Frame();
        // After two frames, MazeVoice must have left the volume at 0.4, to three places.
        Assert.Equal(0.4f, source.volume, 3);
    }
}
