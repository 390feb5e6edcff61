using Xunit;

namespace Tests;

public class StartupTests
{
    [Fact]
    public async Task StartWithoutLicenceLeavesTheProgramFree()
    {
        var world = new World();
        var initFinished = false;
        world.Connect.InitFinished += (_, _) => initFinished = true;

        await world.StartAndSettle();

        Assert.True(initFinished);
        Assert.False(world.Mode.IsPremium);
        Assert.Empty(world.Settings.StoredPurchases);
        Assert.Empty(world.Server.Payments);
    }
}
