using System;
using System.Net.Http;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class GraffitiTests
{
    // The server's record stands for the other players (it is what the server saves and hands each newcomer): a reloaded client
    // could find the next day's maze up, which hides older tags.
    [Fact]
    public void ATagSprayedOnTheGroundGoesIntoTheServersRecord()
    {
        var port = PlayTests.FreePort();
        var admin = PlayTests.FreePort();
        // Set only around the server's start, so the client does not take the admin port too.
        Environment.SetEnvironmentVariable("ADMIN_PORT", admin.ToString());   // the server process takes it with it
        using var server = PlayTests.Server(port);
        Environment.SetEnvironmentVariable("ADMIN_PORT", null);
        using var http = new HttpClient();
        int Tags() => JsonUtility.FromJson<WorldAdmin.Status>(http.GetStringAsync($"http://127.0.0.1:{admin}/status").Result).tags;
        try
        {
            ArmoryTests.Client("127.0.0.1:" + port);
            var network = Object.FindAnyObjectByType<HubNetwork>();
            var maze = Object.FindAnyObjectByType<MazeBuilder>();
            var picker = Object.FindAnyObjectByType<HeroSelect>();
            // int.MinValue means no maze seed has come in yet.
            Assert.True(Host.RunUntil(() => network.Online && maze.Seed != int.MinValue, 60));   // a tag belongs to the day's maze
            picker.Pick(0);
            Assert.True(Host.RunUntil(() => !picker.enabled, 10));
            ArmoryTests.Face(Vector3.zero);
            ArmoryTests.Press("press f");
            var tags = Graffiti.Instance.transform.Find("GraffitiTags").GetComponent<MeshFilter>().sharedMesh;
            // One tag is one quad: four vertices.
            Assert.Equal(4, tags.vertices.Length);
            // The server counts the tag only after it comes in over the wire, so the test polls
            // for it.
            Assert.True(Host.RunUntil(() => Tags() == 1, 10));
        }
        finally
        {
            server.Kill();
            Host.Reset();
            ArmoryTests.Restore();
        }
    }
}
