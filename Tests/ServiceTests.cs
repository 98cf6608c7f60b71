using System.Diagnostics;
using ixroVik;
using ixroVik.ClassObj;

namespace Tests;

public class ServiceTests
{
    [Fact]
    public void ServiceMain_StopsTheReplicationLoopWithinSeconds()
    {
        var service = new ServiceMain();
        Assert.True(service.Start(null));
        Thread.Sleep(500);
        Assert.False(Program.exitNow);

        var watch = Stopwatch.StartNew();
        Assert.True(service.Stop(null));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        Assert.True(Program.exitNow);
    }
}
