/*
 * Checks how DayNightCycle splits world time into day and night, the hour, the seconds left and
 * the maze day. Each test installs a clock that reads the field now, and Dispose puts the local
 * clock back after each test.
 */
using System;
using UnityEngine;
using Xunit;

public class DayNightTests : IDisposable
{
    double now;

    DayNightCycle Cycle(double at)
    {
        Host.Reset();
        now = at;
        // The lambda reads now on every call, so later assignments to now move the cycle's clock
        // without building a new cycle.
        DayNightCycle.UseClock(() => now);
        return new GameObject("Sky").AddComponent<DayNightCycle>();
    }

    public void Dispose() => DayNightCycle.UseClock(null);

    // 600 s of day, then 300 s of night, two cycles in.
    [Theory]
    [InlineData(1800, true, 6, 600)]
    [InlineData(2100, true, 12, 300)]
    [InlineData(2400, false, 18, 300)]
    [InlineData(2550, false, 0, 150)]
    public void DayComesFirstThenNight(double at, bool day, float hour, float left)
    {
        var cycle = Cycle(at);
        Assert.Equal(day, cycle.IsDay);
        Assert.Equal(hour, cycle.Hour, 3);
        Assert.Equal(left, cycle.SecondsLeft, 3);
    }

    [Fact]
    public void MazeDayMovesOnAtEachNewCycle()
    {
        // Half a second before the second 900 s cycle ends the maze day is still 1; at 1800 it
        // becomes 2 with no rebuild.
        var cycle = Cycle(1799.5);
        Assert.Equal(1, cycle.MazeDay);
        now = 1800;
        Assert.Equal(2, cycle.MazeDay);
    }

    [Fact]
    public void UseClockSetsTheWorldClockAndNullPutsTheLocalOneBack()
    {
        Cycle(12345.5);
        Assert.Equal(12345.5, DayNightCycle.ServerTime);
        DayNightCycle.UseClock(null);
        // Two seconds of frames move Time.time, so matching it shows the local clock is back.
        Host.Frame(2f);
        Assert.Equal(Time.time, DayNightCycle.ServerTime, 3);
    }
}
