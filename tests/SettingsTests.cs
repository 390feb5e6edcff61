/*
 * Tests the shared settings file behind several repositories. Concurrent atomic writes through two
 * WindowsStoreSettings instances must keep every entry. A change must reach the subscribers of
 * each repository on that file once, posted through the subscriber's SynchronizationContext when
 * one is given.
 */
using MiraLor.WindowsStore.Settings;
using OfficeSuite.Settings;
using Xunit;

namespace Tests;

public class SettingsTests
{
    /// <summary>
    /// A context that queues posts instead of running them, so the test decides when the callback
    /// runs.
    /// </summary>
    private sealed class QueueContext : SynchronizationContext
    {
        public readonly List<(SendOrPostCallback, object)> Posted = new();

        public override void Post(SendOrPostCallback d, object state) => Posted.Add((d, state));
    }

    [Fact]
    public void AtomicWritesFromTwoRepositoriesOnOneFileLoseNothing()
    {
        var world = new World();
        // The barrier releases both threads together so their write loops overlap.
        var barrier = new Barrier(2);
        var writers = new[] { "a", "b" }.Select(prefix => new Thread(() =>
        {
            // Each thread opens its own repository on the same path, so the writes meet at the
            // file rather than inside one object.
            var settings = new WindowsStoreSettings(new SharedSettingsRepository(world.SettingsPath), world);
            barrier.SignalAndWait();
            for (var i = 0; i < 50; i++)
            {
                settings.OccupyPurchaseForAccount(prefix + i);
            }
        })).ToList();
        writers.ForEach(writer => writer.Start());
        writers.ForEach(writer => writer.Join());

        // All 100 keys, a0 to a49 and b0 to b49, must survive. A single release afterwards shows
        // removal works on the merged set.
        Assert.All(Enumerable.Range(0, 50), i => Assert.True(world.Settings.IsPurchaseOccupiedForAccount("a" + i) && world.Settings.IsPurchaseOccupiedForAccount("b" + i)));
        world.Settings.ReleasePurchase("a3");
        Assert.False(world.Settings.IsPurchaseOccupiedForAccount("a3"));
    }

    [Fact]
    public async Task ChangedKeysArePostedOnceToTheSubscribersOfEveryRepositoryOfTheFile()
    {
        var world = new World();
        var other = new SharedSettingsRepository(world.SettingsPath);
        var context = new QueueContext();
        var heard = new List<string>();
        var otherHeard = new List<string>();
        using var subscription = world.Repository.SubscribeForValueChanges("IMicrosoftStoreSettings", names => heard.AddRange(names), context);
        other.SubscribeForValueChanges("IMicrosoftStoreSettings", names => { lock (otherHeard) otherHeard.AddRange(names); }, null);

        world.Settings.OccupyPurchaseForAnonymous("yearly");
        // Occupying the same key a second time is expected to change nothing, so only one
        // notification is posted.
        world.Settings.OccupyPurchaseForAnonymous("yearly");

        var (callback, state) = Assert.Single(context.Posted);
        // Nothing is heard until the queued callback is run here on the test's own thread.
        Assert.Empty(heard);
        callback(state);
        Assert.Equal(["OccupiedPurchasesForAnonymous"], heard);
        // The other repository subscribed with a null context, so its callback runs on another
        // thread; hence the lock and the wait.
        await World.Settle(() => otherHeard.Count > 0);
        lock (otherHeard)
        {
            Assert.Equal(["OccupiedPurchasesForAnonymous"], otherHeard);
        }

        Assert.Single(context.Posted);
        // Keeps the second repository reachable to the end, so its subscription is not collected
        // before the checks.
        GC.KeepAlive(other);
    }
}
