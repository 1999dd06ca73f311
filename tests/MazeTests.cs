using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class MazeTests
{
    static double clock;

    // The maze object as the scene has it, on a world clock the test sets; each frame may raise a day.
    static MazeBuilder Maze(bool fauna = false)
    {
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

    static double Day(int day) => day * 900.0 + 100.0;

    // Frames until the builder stands on that seed (a new day waits for the last day's machines), then one more.
    static void Raise(MazeBuilder builder, int seed)
    {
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
            return string.Join("; ", Monster.All.OrderBy(m => m.Id)
                .Select(m => $"{m.Id} {m.Type} {MazeSpace.CellAt(builder.Layout, m.transform.position)}"));
        }
        string first = Run();
        Assert.NotEmpty(first);
        Assert.Equal(first, Run());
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
        var pairs = Enumerable.Range(0, layout.Size * layout.Size).Select(i => (x: i % layout.Size, y: i / layout.Size))
            .Where(c => Plain(c.x, c.y) && Plain(c.x + 1, c.y) && !layout.EdgeMachine(c.x, c.y, 0, out _)).ToList();
        var wall = pairs.First(c => layout.WallSide(c.x, c.y, 0) == MazeLayout.Wall.Tall && !layout.IsOpen(c.x, c.y, 0)
            && !layout.Niche(c.x, c.y, 0));
        var open = pairs.First(c => layout.WallSide(c.x, c.y, 0) == MazeLayout.Wall.Open);

        Vector3 From((int x, int y) c) => MazeSpace.Center(layout, new Vector2Int(c.x, c.y)) + Vector3.up * 1.5f;
        Assert.True(Physics.Raycast(From(wall), Vector3.right, out RaycastHit hit, 11f));
        Assert.Equal(MazeSpace.Lane, hit.distance, 2);
        Assert.False(Physics.Raycast(From(open), Vector3.right, 11f));
    }
}
