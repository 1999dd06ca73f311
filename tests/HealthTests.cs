using System;
using System.IO;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Falls hurt once the day's maze stands (MazeMachines hooks the landing): 8 m takes a part of the health, 20 m all of it.
public class HealthTests
{
    // What the player reads on the screen, as the client's typed `screen` prints it.
    static string Screen()
    {
        // Console output is caught only while the screen command runs, then the old writer is put
        // back.
        var was = Console.Out;
        var seen = new StringWriter();
        Console.SetOut(seen);
        ArmoryTests.Press("screen");
        Console.SetOut(was);
        return seen.ToString();
    }

    [Fact]
    public void TheServerHurtsAFallingHeroKillsItAndWakesItInTheHub()
    {
        var port = PlayTests.FreePort();
        using var server = PlayTests.Server(port);
        try
        {
            ArmoryTests.Client("127.0.0.1:" + port);
            var network = Object.FindAnyObjectByType<HubNetwork>();
            Assert.True(Host.RunUntil(() => network.Online, 60));
            var picker = Object.FindAnyObjectByType<HeroSelect>();
            picker.Pick(0);
            // Falls hurt only once the maze stands, so the test waits for MazeMachines.Current
            // before dropping.
            Assert.True(Host.RunUntil(() => !picker.enabled && MazeMachines.Current != null, 60));
            var player = Object.FindAnyObjectByType<FirstPersonController>();
            var health = player.GetComponent<PlayerHealth>();
            var death = player.GetComponent<NightDeath>();

            // An 8 m drop takes some health but leaves the hero alive; a 20 m drop kills.
            player.Place(Vector3.up * 8, 0);
            Assert.True(Host.RunUntil(() => health.Health < health.Max, 10));
            Assert.True(health.Alive);
            player.Place(Vector3.up * 20, 0);
            Assert.True(Host.RunUntil(() => death.Dead, 10));
            Assert.False(player.enabled);

            Host.Frame(3);
            ArmoryTests.Press("press e");
            Assert.False(death.Dead);
            Assert.Equal(health.Max, health.Health);
            // Being woken puts the hero back inside the hub's gates at full health.
            Assert.True(MazeGates.Instance.IsInside(player.transform.position));
            player.Place(Vector3.up * 8, 0);   // the server has woken it too: it is hurt again
            Assert.True(Host.RunUntil(() => health.Health < health.Max, 10));
        }
        finally
        {
            server.Kill();
            Host.Reset();
            ArmoryTests.Restore();
        }
    }

    [Fact]
    public void TheHealthLineShowsWhenHurtAndTheSunsetWarningShowsAndFades()
    {
        ArmoryTests.Client();
        Object.FindAnyObjectByType<HeroSelect>().Pick(0);
        var player = Object.FindAnyObjectByType<FirstPersonController>();
        var health = player.GetComponent<PlayerHealth>();
        Assert.True(Host.RunUntil(() => MazeMachines.Current != null, 60));
        player.Place(Vector3.up * 8, 0);
        Assert.True(Host.RunUntil(() => health.Health < health.Max, 10));
        Assert.Matches("пара царапин|больно…", Screen());   // how much, the frames' pace decides

        // Half a minute before sunset, a step past the north gate.
        DayNightCycle.UseClock(() => 570);
        // Half the hub's width plus 3 m along z: just outside the north gate.
        player.Place(new Vector3(0, 0, MazeLayout.HubCells * MazeLayout.CellSize / 2f + 3), 0);
        Host.Frame(0.1f);
        player.Place(Vector3.zero, 0);
        Host.Frame(2);
        Assert.Contains("СОЛНЦЕ САДИТСЯ", Screen());
        // Eight seconds on, the warning has faded off the screen.
        Host.Frame(6);
        Host.Frame(2);
        Assert.DoesNotContain("СОЛНЦЕ САДИТСЯ", Screen());
        Host.Reset();
        ArmoryTests.Restore();
    }
}
