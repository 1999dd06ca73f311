/*
 * Tests for the player-side pieces: choosing a hero offline and after an online claim is refused,
 * frost following the hearth's saved night and the clock, and a compass needle settling. Picker
 * wipes the Host scene and the chosen hero before building a fresh HubNetwork and HeroSelect. That
 * way each picker test starts with no hero held.
 */
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

public class PlayerPiecesTests
{
    static (HubNetwork, HeroSelect) Picker()
    {
        // Clearing both the scene and the static Hero.Local keeps a hero chosen by an earlier test
        // from satisfying or spoiling these assertions.
        Host.Reset();
        Hero.Local = null;
        var network = new GameObject("Hub").AddComponent<HubNetwork>();
        return (network, new GameObject("Picker").AddComponent<HeroSelect>());
    }

    [Fact]
    public void OfflinePickTakesTheHeroAndCloses()
    {
        var (_, picker) = Picker();
        // Offline, the pick needs no server answer: index 3 becomes Hero.Local at once and the
        // picker disables itself.
        picker.Pick(3);
        Assert.Same(Hero.All[3], Hero.Local);
        Assert.False(picker.enabled);
    }

    [Fact]
    public void RefusedClaimKeepsThePickerOpenAndNamesTheHolder()
    {
        var (network, picker) = Picker();
        // Online has no public setter, so reflection forces it; with Online true the pick waits on
        // the hub instead of taking the hero.
        typeof(HubNetwork).GetProperty("Online").SetValue(network, true);
        picker.Pick(2);
        // The private HeroRefused delegate is fetched and called directly, standing in for the
        // server's refusal of hero 2 and the name of whoever holds it.
        var refused = (Action<int, string>)typeof(HubNetwork).GetField("HeroRefused", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(network);
        refused(2, "Вася");
        Assert.True(picker.enabled);
        Assert.Null(Hero.Local);
        Assert.Contains(picker.GetComponentsInChildren<TMP_Text>(), t => t.text.Contains("Вася"));
    }

    // The hearth's yesterday decides the frost; it holds through the day and is gone after sunset.
    [Fact]
    public void FrostHoldsTheDayAfterAFrozenNightUntilSunset()
    {
        Host.Reset();
        double at = 100;
        // The injected clock reads the local variable, so changing at later moves time for every
        // later frame.
        DayNightCycle.UseClock(() => at);
        new GameObject("Sky").AddComponent<DayNightCycle>();
        var player = new GameObject("Player").AddComponent<FirstPersonController>();
        var hearth = new GameObject("Hearth").AddComponent<Hearth>();
        var cold = new GameObject("Cold").AddComponent<Cold>();
        // Each call loads a hearth save with 8 fuel and the given frozen flag, runs 5 seconds of
        // frames, then checks the frost level and that the player's Chill drops below 1 exactly
        // when there is frost.
        void After(bool frozen, float frost)
        {
            hearth.Restore(new Hearth.Saved { fuel = 8f, cold = frozen, day = 0 });
            Host.Frame(5f);
            Assert.Equal(frost, cold.Frost);
            Assert.Equal(frost > 0f, player.Chill < 1f);
        }
        // A warm night gives no frost; a frozen one gives full frost while the clock reads 100.
        After(false, 0f);
        After(true, 1f);
        at = 650;
        After(true, 0f);
        // Hands the clock back so later tests read real time.
        DayNightCycle.UseClock(null);
    }

    [Fact]
    public void NorthSettlesTheNeedleOnNorth()
    {
        Host.Reset();
        var hand = new GameObject("Hand").transform;
        hand.rotation = Quaternion.Euler(0f, 130f, 0f);
        var model = CompassModel.Plain(hand);
        // 300 steps of 1/60 second give five simulated seconds for the needle to turn from the
        // hand's 130-degree yaw.
        for (int i = 0; i < 300; i++) model.North(0f, 1f / 60f);
        // The needle counts as settled within one degree of world forward, whatever way the hand
        // faces.
        Assert.True(Vector3.Angle(model.Root.transform.Find("Needle").forward, Vector3.forward) < 1f);
    }
}
