/*
 * Checks CallThrottler's minimum gap between calls. Wait returns how many milliseconds it blocked,
 * which is zero for the first call. Throttlers given the same store and key share one timeline,
 * while a different key is independent.
 */
using System.Diagnostics;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using Xunit;

public class CallThrottlerTests
{
    [Fact]
    public void FirstCallPassesAndTheNextWaitsForTheGap()
    {
        var throttler = new CallThrottler(300);

        // The first call has nothing to wait for.
        Assert.Equal(0, throttler.Wait());
        var sw = Stopwatch.StartNew();
        int waited = throttler.Wait();

        // The second call comes at once, so it must wait out most of the 300 ms gap; the 250 ms
        // floor allows for timer imprecision.
        Assert.InRange(waited, 1, 300);
        Assert.True(sw.ElapsedMilliseconds >= 250, "the second call came through after " + sw.ElapsedMilliseconds + " ms");
    }

    [Fact]
    public void ThrottlersSharingAStoreAndKeySpaceTheirCallsTogether()
    {
        var store = new InMemorySerialisationService("shared");
        var first = new CallThrottler(300, store, "api");
        var second = new CallThrottler(300, store, "api");
        var other = new CallThrottler(300, store, "other-api");

        first.Wait();

        // second has never been called, yet it waits because first's call was recorded under "api"
        // in the shared store.
        Assert.True(second.Wait() > 0);
        Assert.Equal(0, other.Wait());
    }

    [Fact]
    public void ZeroGapNeverWaits()
    {
        // With a zero gap, back-to-back calls both return 0.
        var throttler = new CallThrottler(0);
        throttler.Wait();
        Assert.Equal(0, throttler.Wait());
    }
}
