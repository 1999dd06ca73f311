using System;
using UnityEngine;
using Xunit;

public class LinkTests
{
    [Fact]
    public void TheClientMeasuresItsRoundTripByTheServersAnswersAndHearsItsRegion()
    {
        var port = PlayTests.FreePort();
        // The variable is set only around the start, so the child process inherits it and this
        // process does not keep it.
        Environment.SetEnvironmentVariable("GLADE_REGION", "Урал");   // the server process takes it with it
        using var server = PlayTests.Server(port);
        Environment.SetEnvironmentVariable("GLADE_REGION", null);
        try
        {
            ArmoryTests.Client("127.0.0.1:" + port);
            var network = UnityEngine.Object.FindAnyObjectByType<HubNetwork>();
            // Before any answer both read -1: no round trip has been measured yet.
            Assert.Equal((-1, -1), (network.Ping, network.Loss));
            // Loss counts a ping once its answer is overdue, two seconds on.
            Assert.True(Host.RunUntil(() => network.Online && network.Loss == 0, 60));
            Assert.True(network.Ping >= 0);   // milliseconds, however busy the machine
            Assert.Equal("Урал", network.ServerRegion);
        }
        finally
        {
            server.Kill();
            Host.Reset();
            ArmoryTests.Restore();
        }
    }
}
