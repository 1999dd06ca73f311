using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

public class PlayTests
{
    // The world server is play/ started as a build with -batchmode -server (the flag is read from the process's command line);
    // the client is play/'s scene in this process, with no account service, so it is let in by its device.
    // It keeps a new world unless given one, and opens the operator's port if given one.
    internal static Process Server(int port, int world = 0, int admin = 0)
    {
        // -admin-port is passed only when an admin port is given.
        var start = new ProcessStartInfo("dotnet", $"Glade.dll -batchmode -server -port {port}" + (admin > 0 ? $" -admin-port {admin}" : ""))
            { WorkingDirectory = AppContext.BaseDirectory };
        // Removed from the environment the child inherits, so the server starts without it.
        start.Environment.Remove("JWT_SECRET");
        // A random id in [1000, int.MaxValue) gives a fresh world each run unless one is named.
        start.Environment["WORLD_ID"] = (world > 0 ? world : System.Random.Shared.Next(1000, int.MaxValue)).ToString();
        return Process.Start(start);
    }

    // A second player: play/ started as a client with its own profile and data folder, typed to on its standard input;
    // what it prints goes to heard.
    internal static Process Player(int port, string profile, DataReceivedEventHandler heard = null)
    {
        var start = new ProcessStartInfo("dotnet", $"Glade.dll -profile {profile} -connect 127.0.0.1:{port} -api http://127.0.0.1:9")
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
        // A new temporary data folder per player keeps each profile apart.
        start.Environment["XDG_DATA_HOME"] = System.IO.Directory.CreateTempSubdirectory().FullName;
        var player = Process.Start(start);
        // A handler is always attached and the output always read, so the child never blocks on a
        // full output pipe.
        player.OutputDataReceived += heard ?? ((_, _) => { });
        player.BeginOutputReadLine();
        return player;
    }

    internal static ushort FreePort()
    {
        // Port 0 lets the system choose a free port, which is released at once so the caller can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    internal static NetworkManager Manager(ushort port, byte[] payload = null)
    {
        var go = new GameObject("NetworkManager");
        var transport = go.AddComponent<UnityTransport>();
        transport.SetConnectionData("127.0.0.1", port);
        var manager = go.AddComponent<NetworkManager>();
        // Approval is on, so the server checks the payload before letting a client in.
        manager.NetworkConfig = new NetworkConfig { NetworkTransport = transport, ConnectionApproval = true, ConnectionData = payload };
        return manager;
    }

    [Fact]
    public void ClientSceneIsLetIntoTheServerScenesWorld()
    {
        var port = FreePort();
        using var server = Server(port);
        Environment.SetEnvironmentVariable("GLADE_SERVER", "127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("GLADE_API", "http://127.0.0.1:9");
        try
        {
            Host.Reset();
            Host.Start();
            Scene.Load(server: false);
            var network = UnityEngine.Object.FindAnyObjectByType<HubNetwork>();
            // Online within 60 means the server let the client in.
            Assert.True(Host.RunUntil(() => network.Online, 60));
            Assert.True(UnityEngine.Object.FindAnyObjectByType<HeroSelect>().enabled);
        }
        finally
        {
            server.Kill();
            Environment.SetEnvironmentVariable("GLADE_SERVER", null);
            Environment.SetEnvironmentVariable("GLADE_API", null);
            Host.Reset();
        }
    }

    // play/'s client scene, offline: the groves' rustles play from the island's spots, the workshop's hammering starts, and the maze finds its beds by name.
    [Fact]
    public void ClientSceneSoundsTheIslandsSpotsAndFindsTheMazeBedsByName()
    {
        try
        {
            ArmoryTests.Client();
            var sound = UnityEngine.Object.FindAnyObjectByType<AmbientSoundscape>().transform;
            Assert.True(sound.Find("Grove 0").GetComponentInChildren<AudioSource>().isPlaying);
            Assert.NotNull(sound.Find("Hammering"));
            Assert.True(sound.Find("Wind_Corridor_Loop").GetComponent<AudioSource>().isPlaying);
        }
        finally
        {
            Host.Reset();
            ArmoryTests.Restore();
        }
    }

    // The holder is a second client, play/ run as a player would with typed commands: it picks, walks off the world's
    // origin (so parts left at world zero would show) and takes out the plain compass; this client's copy of its hero
    // holds the model on its left hand.
    [Fact]
    public void ARemoteHeroHoldsItsCompassInItsLeftHand()
    {
        var port = FreePort();
        using var server = Server(port);
        var joined = false;
        // joined turns true on the first printed line containing "in the world". The null Data at
        // the end of the stream is skipped.
        using var holder = Player(port, "holder", (_, line) => joined |= line.Data?.Contains("in the world") == true);
        try
        {
            ArmoryTests.Client("127.0.0.1:" + port);
            Assert.True(Host.RunUntil(() => joined, 60));
            holder.StandardInput.WriteLine("press enter");
            // Its hero must reach this client before the holder is told to walk and take out the
            // compass.
            Assert.True(Host.RunUntil(() => UnityEngine.Object.FindAnyObjectByType<RemoteHero>() != null, 60));
            holder.StandardInput.WriteLine("press w 1");
            holder.StandardInput.WriteLine("wait 1");
            holder.StandardInput.WriteLine("press 4");
            var hero = UnityEngine.Object.FindAnyObjectByType<RemoteHero>();
            Transform compass = null;
            // Waits until the compass exists on the remote hero and is active.
            Assert.True(Host.RunUntil(() => (compass = hero.transform.Find("Compass")) != null && compass.gameObject.activeSelf, 60));
            Host.Frame();
            // HandBone(false) is the hand the compass must sit in, within 0.1.
            Assert.True(Vector3.Distance(compass.Find("Case").position, hero.HandBone(false).position) < 0.1f);
        }
        finally
        {
            // The holder is killed before the server it is connected to.
            holder.Kill();
            server.Kill();
            Host.Reset();
            ArmoryTests.Restore();
        }
    }

    // Six players hold the world: a seventh is turned away, and its hero picker says the world is full and it waits.
    [Fact]
    public void ClientTurnedAwayFromAFullWorldIsToldSoInThePicker()
    {
        var port = FreePort();
        using var server = Server(port);
        Environment.SetEnvironmentVariable("GLADE_SERVER", "127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("GLADE_API", "http://127.0.0.1:9");
        try
        {
            Host.Reset();
            Host.Start();
            // Six extra clients, each with its own device id, full-0 to full-5.
            var others = Enumerable.Range(0, 6).Select(i => Manager(port, WorldServer.WritePayload(2, "", "full-" + i))).ToArray();
            // Turned away until the world is awake: asked again until all six are in.
            Assert.True(Host.RunUntil(() => others.Count(other => { other.StartClient(); return other.IsConnectedClient; }) == 6, 60));
            Scene.Load(server: false);
            var picker = UnityEngine.Object.FindAnyObjectByType<HeroSelect>();
            // The picker shows the full-world notice as soon as one of its texts begins with it.
            Assert.True(Host.RunUntil(() => picker.GetComponentsInChildren<TMP_Text>().Any(t => t.text.StartsWith("Мир полон")), 60));
        }
        finally
        {
            server.Kill();
            Environment.SetEnvironmentVariable("GLADE_SERVER", null);
            Environment.SetEnvironmentVariable("GLADE_API", null);
            Host.Reset();
        }
    }
}
