/*
 * Tests walking and climbing in the offline client scene: each check places the player, holds a
 * key over ten frames of 0.1, then reads the position.
 */
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class BodyTests
{
    [Fact]
    public void ThePlayerWalksWhereItFacesAndClimbsTheHubsLadder()
    {
        ArmoryTests.Client();
        Object.FindAnyObjectByType<HeroSelect>().Pick(0);
        var player = Object.FindAnyObjectByType<FirstPersonController>();
        void Hold(string key, Vector3 from, float yaw)
        {
            player.Place(from, yaw);
            ArmoryTests.Press($"press {key} 1");
            for (int i = 0; i < 10; i++) Host.Frame(0.1f);
        }

        // At yaw 90 the player walks along positive x, ending between 3 and 6 with z still 0 to
        // one decimal.
        Hold("w", Vector3.zero, 90);
        Assert.InRange(player.transform.position.x, 3, 6);
        Assert.Equal(0, player.transform.position.z, 1);

        var ladder = Hearth.Instance.transform.parent.Find("Ladder").position; // the hub's, not one in the maze
        // Starting 1 in positive z from the ladder at yaw 180 walks into it.
        Hold("w", ladder + new Vector3(0, 0, 1), 180);
        Assert.True(player.Climbing);
        Assert.InRange(player.transform.position.y, 1.5f, ladder.y + 4);
        Host.Reset();
        ArmoryTests.Restore();
    }
}
