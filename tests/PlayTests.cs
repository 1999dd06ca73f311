using System;
using System.Diagnostics;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class PlayTests
{
    // The world server is play/ started as a build with -batchmode -server (the flag is read from the process's command line);
    // the client is play/'s scene in this process, with no account service, so it is let in by its device.
    internal static Process Server(int port)
    {
        var start = new ProcessStartInfo("dotnet", $"Glade.dll -batchmode -server -port {port}") { WorkingDirectory = AppContext.BaseDirectory };
        start.Environment.Remove("JWT_SECRET");
        start.Environment["WORLD_ID"] = System.Random.Shared.Next(1000, int.MaxValue).ToString();
        return Process.Start(start);
    }

    [Fact]
    public void ClientSceneIsLetIntoTheServerScenesWorld()
    {
        var port = NetworkTests.FreePort();
        using var server = Server(port);
        Environment.SetEnvironmentVariable("GLADE_SERVER", "127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("GLADE_API", "http://127.0.0.1:9");
        try
        {
            Host.Reset();
            Host.Start();
            Scene.Load(server: false);
            var network = UnityEngine.Object.FindAnyObjectByType<HubNetwork>();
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

    // Six players hold the world: a seventh is turned away, and its hero picker says the world is full and it waits.
    [Fact]
    public void ClientTurnedAwayFromAFullWorldIsToldSoInThePicker()
    {
        var port = NetworkTests.FreePort();
        using var server = Server(port);
        Environment.SetEnvironmentVariable("GLADE_SERVER", "127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("GLADE_API", "http://127.0.0.1:9");
        try
        {
            Host.Reset();
            Host.Start();
            var others = Enumerable.Range(0, 6).Select(i => NetworkTests.Manager(port, WorldServer.WritePayload(2, "", "full-" + i))).ToArray();
            // Turned away until the world is awake: asked again until all six are in.
            Assert.True(Host.RunUntil(() => others.Count(other => { other.StartClient(); return other.IsConnectedClient; }) == 6, 60));
            Scene.Load(server: false);
            var picker = UnityEngine.Object.FindAnyObjectByType<HeroSelect>();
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
