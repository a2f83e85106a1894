/*
 * Checks how Relay starts and stops. This covers its status after a start, the rejection of an
 * empty code, a repeated Start, and a Stop from an instance that never started. It also covers
 * pointing DllPath at a missing library.
 */
using System;
using MiviDor;
using Xunit;

namespace VelneNia.Tests;

// The native relay's state is process-wide, so these tests stay in one class and run one after another.
public class RelayTests
{
    /// <summary>
    /// The null case checks that Start also works without an explicit listen address.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1:8888")]
    [InlineData(null)]
    public void StartReachesTheRelayAndStopClearsIt(string? listenAddr)
    {
        using var relay = new Relay();
        relay.Start("code", listenAddr);

        Assert.True(relay.IsRunning);
        Assert.True(relay.IsSignalConnected);
        Assert.Equal("已连接", relay.SignalStatus);
        Assert.Equal("1920x1080", relay.Resolution);
        // The playback URL is null right after starting, while the signal already reports as
        // connected.
        Assert.Null(relay.GetPlaybackUrl());

        relay.Stop();
        Assert.False(relay.IsRunning);
        Assert.Equal("未连接", relay.SignalStatus);
    }

    [Fact]
    public void EmptyCodeThrowsAndLeavesTheRelayStopped()
    {
        using var relay = new Relay();
        Assert.Throws<InvalidOperationException>(() => relay.Start(""));
        // A failed start leaves nothing running, so a later test that starts the relay sees a
        // clean state.
        Assert.False(relay.IsRunning);
    }

    [Fact]
    public void SecondStartOnTheSameInstanceIsIgnored()
    {
        using var relay = new Relay();
        relay.Start("code");
        relay.Start("");  // would fail if it reached the native side
        Assert.True(relay.IsRunning);
    }

    [Fact]
    public void StopOnAnInstanceThatDidNotStartLeavesTheRelayRunning()
    {
        // Because the state is shared, the second instance reports IsRunning as soon as the first
        // one starts. Its own Stop does not stop the running relay.
        using var starter = new Relay();
        using var other = new Relay();
        starter.Start("code");
        other.Stop();
        Assert.True(other.IsRunning);
    }

    [Fact]
    public void MissingDllPathThrowsDllNotFound()
    {
        // DllPath is static, so the finally block resets it to null. Otherwise later tests would
        // keep loading from the bad path.
        Relay.DllPath = "/nonexistent/librelay.so";
        try
        {
            Assert.Throws<DllNotFoundException>(() => new Relay().Start("code"));
        }
        finally
        {
            Relay.DllPath = null;
        }
    }
}
