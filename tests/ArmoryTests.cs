/*
 * Drives play/'s client scene a frame at a time through Host to test the gun racks and the
 * boombox, and holds helpers that BodyTests shares. Client sets the data folder, server address
 * and account service through environment variables before Host.Start and the scene load; Restore
 * clears the two addresses and sets XDG_DATA_HOME back to home. Tests that call Client end with
 * Host.Reset and Restore; the networked one does so in a finally block that also kills its server.
 */
using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class ArmoryTests
{
    // play/'s client scene, with saved data of its own; with no server and no account service where the settings point, it plays offline.
    internal static void Client(string server = "127.0.0.1:9")
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Directory.CreateTempSubdirectory().FullName);
        Environment.SetEnvironmentVariable("GLADE_SERVER", server);
        Environment.SetEnvironmentVariable("GLADE_API", "http://127.0.0.1:9");
        Host.Reset();
        Host.Start();
        Scene.Load(server: false);
        Host.Frame();
    }

    static readonly string home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    internal static void Restore()
    {
        Environment.SetEnvironmentVariable("GLADE_SERVER", null);
        Environment.SetEnvironmentVariable("GLADE_API", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    // Stands the player a step in front of the target and points the view at it.
    internal static void Face(Vector3 target)
    {
        var player = Object.FindAnyObjectByType<FirstPersonController>();
        // The player stands 1.5 in front of the target on the ground at yaw 0, and a frame runs so
        // the camera has moved before its position is read.
        player.Place(new Vector3(target.x, 0, target.z - 1.5f), 0);
        Host.Frame();
        var eye = Camera.main.transform.position;
        // Height over distance ahead gives the angle: with the eye 1.5 above and 1.5 short of the
        // target, Atan2 gives 45 degrees, positive when the target is below the eye.
        player.Pitch = Mathf.Atan2(eye.y - target.y, target.z - eye.z) * Mathf.Rad2Deg;
        Host.Frame();
    }

    internal static void Press(string command)
    {
        UnityEngine.InputSystem.Devices.Type(command);
        Host.Frame();
        Host.Frame();
    }

    [Fact]
    public void ATakenGunLeavesItsRackWithACountdownUntilItComesBack()
    {
        Client();
        Object.FindAnyObjectByType<HeroSelect>().Pick(0);
        var rack = GunRack.All.Find(r => r.Slot == 0);
        Face(rack.Center);
        Press("press e");

        Assert.False(rack.Hanging);
        Assert.Equal(Gun.Kind.Pistol, Arsenal.Instance.RightGun);
        var countdown = rack.transform.Find("Countdown").GetComponent<TMPro.TextMeshPro>();
        Assert.True(countdown.gameObject.activeSelf);
        // The pattern takes any time from 5:00 to 6:59, as minutes and two-digit seconds.
        Assert.Matches("^[56]:[0-5][0-9]$", countdown.text);

        // A frame of ReturnSeconds lets the countdown run out; the assertions come only after one
        // more frame.
        Host.Frame(Armory.ReturnSeconds);
        Host.Frame();
        Assert.True(rack.Hanging);
        Assert.False(countdown.gameObject.activeSelf);
        Host.Reset();
        Restore();
    }

    [Fact]
    public void ABoomboxPlaysFromItsWorldTimeAndFadesWithDistance()
    {
        Host.Reset();
        var box = new GameObject("Boombox").AddComponent<Boombox>();
        box.Sync(DayNightCycle.ServerTime);
        Assert.True(box.Playing);
        // Loudness stays above zero at 1.5 times Radius and reaches zero by 3 times Radius.
        float near = box.LoudnessAt(box.SoundPosition + Vector3.right), far = box.LoudnessAt(box.SoundPosition + Vector3.right * box.Radius * 1.5f);
        Assert.True(near > far && far > 0);
        Assert.Equal(0, box.LoudnessAt(box.SoundPosition + Vector3.right * box.Radius * 3));
        // A NaN time stops the box, and it is then silent even at its own position.
        box.Sync(double.NaN);
        Assert.False(box.Playing);
        Assert.Equal(0, box.LoudnessAt(box.SoundPosition));
    }

    [Fact]
    public void ABoomboxTurnedOnInHandPlaysThroughTheServer()
    {
        var port = PlayTests.FreePort();
        using var server = PlayTests.Server(port);
        try
        {
            Client("127.0.0.1:" + port);
            var network = Object.FindAnyObjectByType<HubNetwork>();
            Assert.True(Host.RunUntil(() => network.Online, 60));
            var picker = Object.FindAnyObjectByType<HeroSelect>();
            picker.Pick(0);
            Assert.True(Host.RunUntil(() => !picker.enabled, 10));
            var box = Boombox.Instance;
            var tool = box.GetComponent<Tool>();
            Face(tool.Center);
            Press("press e");
            // Taking the tool and playing it are both waited for with RunUntil, since each must go
            // through the server before the client sees it.
            Assert.True(Host.RunUntil(() => tool.Holder == network.LocalId, 10));
            Press("click left");
            Assert.True(Host.RunUntil(() => box.Playing, 10));
        }
        finally
        {
            server.Kill();
            Host.Reset();
            Restore();
        }
    }
}
