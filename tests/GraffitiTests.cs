using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class GraffitiTests
{
    // The client scene let into the server's world, once the maze the tags belong to stands.
    static void Join(int port)
    {
        ArmoryTests.Client("127.0.0.1:" + port);
        var network = Object.FindAnyObjectByType<HubNetwork>();
        var maze = Object.FindAnyObjectByType<MazeBuilder>();
        Assert.True(Host.RunUntil(() => network.Online && maze.Seed != int.MinValue, 60));
    }

    [Fact]
    public void ATagSprayedOnTheGroundIsKeptByTheServerForTheNextPlayer()
    {
        var port = NetworkTests.FreePort();
        using var server = PlayTests.Server(port);
        try
        {
            Join(port);
            var picker = Object.FindAnyObjectByType<HeroSelect>();
            picker.Pick(0);
            Assert.True(Host.RunUntil(() => !picker.enabled, 10));
            ArmoryTests.Face(Vector3.zero);
            ArmoryTests.Press("press f");
            Host.RunUntil(() => false, 1);   // on its way to the server

            Join(port);   // another player, on another device
            var tags = Graffiti.Instance.transform.Find("GraffitiTags").GetComponent<MeshFilter>().sharedMesh;
            Assert.True(Host.RunUntil(() => tags.vertices.Length == 4, 10));
        }
        finally
        {
            server.Kill();
            Host.Reset();
            ArmoryTests.Restore();
        }
    }
}
