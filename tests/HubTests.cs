/*
 * Hub tests on play/'s offline client scene. Each one picks a hero or waits a frame, checks a hub
 * system (the hearth's fuel, the wind-driven dust), then resets the host.
 */
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class HubTests
{
    [Fact]
    public void TheHearthTakesTheCarriedWoodAndBurnsItDown()
    {
        ArmoryTests.Client();
        Object.FindAnyObjectByType<HeroSelect>().Pick(0);
        var wood = Firewood.Instance;
        Assert.True(Host.RunUntil(() => wood.Seed != int.MinValue, 60));   // a pile lies in the day's woods
        var hearth = Hearth.Instance;
        ArmoryTests.Face(hearth.Center + Vector3.up * 0.4f);
        // Logs at the feet, as a carrier who fell there leaves them: walking over them picks them up.
        wood.Drop(Object.FindAnyObjectByType<FirstPersonController>().transform.position, 3);
        // One frame lets the player walk over the dropped logs and carry all 3.
        Host.Frame();
        Assert.Equal(3, wood.Carried);

        var before = hearth.Fuel;
        ArmoryTests.Press("press e");
        Assert.Equal(0, wood.Carried);
        var fed = hearth.Fuel;
        // Each log adds one unit of fuel, within one decimal place.
        Assert.Equal(before + 3, fed, 1);
        Host.Frame(120);
        // Hearth.Burn predicts the fuel left 120 s after feeding, and the hearth must agree to two
        // decimals.
        Assert.Equal(Hearth.Burn(fed, 120), hearth.Fuel, 2);
        Host.Reset();
        ArmoryTests.Restore();
    }

    [Fact]
    public void TheWindBlowsTheHubsDustItsWay()
    {
        ArmoryTests.Client();
        Host.Frame();
        var dust = Object.FindAnyObjectByType<GustDriven>().GetComponent<ParticleSystem>().forceOverLifetime;
        var push = new Vector3(dust.x.constant, dust.y.constant, dust.z.constant);
        Assert.True(push.magnitude > 0.01f);
        // The dust's force must point along the wind's direction to within one degree.
        Assert.Equal(0, Vector3.Angle(push, GlobalWind.Instance.Direction), 1);
        Host.Reset();
        ArmoryTests.Restore();
    }
}
