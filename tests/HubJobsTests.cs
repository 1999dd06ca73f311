/*
 * Drives hub jobs the way a player does them. Each test starts a world server process on a free
 * port, connects this process's client to it, and waits until a hero is picked. It then runs its
 * job against that server. Listen adds a bare wire client that records message kinds, and Wait
 * runs frames for a span of game time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using static ArmoryTests;
using Object = UnityEngine.Object;

// The hub's jobs as a player does them: play/'s client scene in a world server process, with a hero picked.
public class HubJobsTests
{
    /// <summary>
    /// With world and admin at 0, PlayTests.Server makes a new random world and opens no admin
    /// port.
    /// </summary>
    static void InWorld(int hero, Action<HubNetwork, int> job, int world = 0, int admin = 0)
    {
        var port = PlayTests.FreePort();
        using var server = PlayTests.Server(port, world, admin);
        try
        {
            Client("127.0.0.1:" + port);
            var network = Object.FindAnyObjectByType<HubNetwork>();
            Assert.True(Host.RunUntil(() => network.Online, 60));
            var picker = Object.FindAnyObjectByType<HeroSelect>();
            picker.Pick(hero);
            // The picker turning itself off is taken as the sign that the hero is picked and the
            // player is in the world.
            Assert.True(Host.RunUntil(() => !picker.enabled, 10));
            job(network, port);
        }
        finally
        {
            // The finally block kills the server and resets the host even when the job's asserts
            // fail.
            server.Kill();
            Host.Reset();
            Restore();
        }
    }

    // Another player as the wire has them: a client the server lets in by its device, keeping what it is sent.
    static List<Wire.Msg> Listen(int port)
    {
        var heard = new List<Wire.Msg>();
        // A fresh GUID per call makes each listener a new device that the server lets in.
        var other = PlayTests.Manager((ushort)port, WorldServer.WritePayload(2, "", Guid.NewGuid().ToString("N")));
        other.StartClient();
        foreach (var lane in new[] { "g", "f" })
            other.CustomMessagingManager.RegisterNamedMessageHandler(lane, (_, reader) => heard.Add((Wire.Msg)Wire.ReadByte(reader)));
        // Waiting for Welcome means the listener is in before the job acts, so it hears what
        // follows.
        Assert.True(Host.RunUntil(() => heard.Contains(Wire.Msg.Welcome), 10));
        return heard;
    }

    // Frames of that much game time: a pose goes out, a gun is drawn.
    static void Wait(float seconds)
    {
        // The end time is fixed once from the start, so zero or negative seconds run no frame.
        for (var until = Time.time + seconds; Time.time < until;) Host.Frame();
    }

    [Fact]
    public void AnotherPlayersHeroWalksHereAndOnTheServerAndLeavesWithThem()
    {
        // The admin port is chosen before InWorld so the server opens it and Record can query it.
        var admin = PlayTests.FreePort();
        InWorld(1, (network, port) =>
        {
            // The other player is a client process of play/, typed to: Enter takes the first hero, W walks.
            using var other = PlayTests.Player(port, "other");
            try
            {
                other.StandardInput.WriteLine("press enter");
                Assert.True(Host.RunUntil(() => network.Heroes.Count == 1, 120));
                // Single fails unless this client sees exactly one other hero.
                var id = network.Heroes.Keys.Single();
                var from = network.Heroes[id].PosePosition;
                WorldAdmin.PlayerInfo Record() => JsonUtility.FromJson<WorldAdmin.Status>(
                    new HttpClient().GetStringAsync($"http://127.0.0.1:{admin}/status").Result).players.Single(p => p.number == id);
                other.StandardInput.WriteLine("press w 1");
                // The hero must move more than 2 m here, and the server's record must sit within
                // 0.1 m of this client's copy.
                Assert.True(Host.RunUntil(() => network.TryGetHero(id, out var hero) && Vector3.Distance(hero.PosePosition, from) > 2
                    && Vector3.Distance(Record().position, hero.PosePosition) < 0.1f, 30));
                Assert.Equal(0, Record().hero);
            }
            finally
            {
                other.Kill();
            }
            // Once the other process is killed, its hero must leave this client within 120 s.
            Assert.True(Host.RunUntil(() => network.Heroes.Count == 0, 120));
        }, admin: admin);
    }

    [Fact]
    public void AToolIsTakenSwungAndDroppedThroughTheServer()
    {
        InWorld(0, (network, port) =>
        {
            var heard = Listen(port);
            var hammer = Tool.Find("sledgehammer");
            Face(hammer.Center);
            Press("press e");
            Press("click left");
            // E takes the hammer, a left click swings it and E drops it, so the filtered list must
            // read ToolIs, SwingBy, ToolIs.
            Press("press e");
            Assert.True(Host.RunUntil(() => heard.Count(m => m == Wire.Msg.ToolIs) == 2, 10));
            Assert.Equal(new[] { Wire.Msg.ToolIs, Wire.Msg.SwingBy, Wire.Msg.ToolIs },
                heard.Where(m => m == Wire.Msg.ToolIs || m == Wire.Msg.SwingBy));
            Assert.Equal(0, hammer.Holder);
        });
    }

    [Fact]
    public void AShotFromATakenGunIsCountedAndReachesTheServer()
    {
        InWorld(0, (network, port) =>
        {
            var heard = Listen(port);
            Face(GunRack.All.Find(r => r.Slot == 0).Center);
            Press("press e");
            // The count is read after the take, so the shot must lower it by exactly one, and the
            // Pistol tally must begin with 1.
            var full = Arsenal.Instance.RoundsOf(0);
            Wait(0.5f);   // drawn
            Press("click left");
            Assert.True(Host.RunUntil(() => heard.Contains(Wire.Msg.ShotBy), 10));
            Assert.Equal(full - 1, Arsenal.Instance.RoundsOf(0));
            Assert.StartsWith("1,", PlayerPrefs.GetString("tally.Pistol", ""));
        });
    }

    [Fact]
    public void TheRiderRidesTheKangarooGetsOffAndCallsIt()
    {
        InWorld(3, (network, port) =>
        {
            var player = Object.FindAnyObjectByType<FirstPersonController>();
            var body = Mount.Instance.transform.Find("MountBody");
            Face(body.position + Vector3.up * 1.1f);
            Wait(0.3f);
            // The first E seats the rider (Seat 1) and the second gets them off (Seat 0). From the
            // origin, R must then bring the body within 3 m.
            Press("press e");
            Assert.True(Host.RunUntil(() => player.Seat == 1, 10));
            Press("press e");
            Assert.True(Host.RunUntil(() => player.Seat == 0, 10));
            player.Place(Vector3.zero, 0);
            Wait(0.3f);
            Press("press r");
            Assert.True(Host.RunUntil(() => Vector3.Distance(body.position, player.transform.position) < 3, 10));
        });
    }

    [Fact]
    public async Task SixStashedDejaVuForgeIntoTheWhirlwindTakenAtTheForge()
    {
        // The id is drawn from the same range Server uses. The world is saved before the server
        // starts so that it loads a stash of 6, which forging empties.
        var world = System.Random.Shared.Next(1000, int.MaxValue);
        await WorldStore.Open().SaveWorld(new WorldStore.WorldRecord { id = world, state = new WorldData { stash = 6 } });
        InWorld(0, (network, port) =>
        {
            var field = DejaVuField.Instance;
            Face(DejaVuForge.Instance.transform.position);
            Press("press e");
            Assert.True(Host.RunUntil(() => field.HasPower, 10));
            Assert.Equal((true, 0), (field.Forged, field.Stash));
        }, world);
    }
}
