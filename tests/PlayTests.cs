using System;
using System.Diagnostics;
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
}
