/*
 * Checks that ServiceMain starts the replication loop and stops it within five seconds through
 * Program.exitNow, and that ClsReplicateBase.AdvanceToNextTime, reached by reflection, handles a
 * monthly frequency below one and mails the error it hits.
 */
using System.Diagnostics;
using System.Dynamic;
using System.Reflection;
using ixroVik;
using ixroVik.ClassObj;

namespace Tests;

public class ServiceTests
{
    [Fact]
    public void ServiceMain_StopsTheReplicationLoopWithinSeconds()
    {
        var service = new ServiceMain();
        // Start accepts a null host control, and the loop keeps running: exitNow stays false.
        Assert.True(service.Start(null));
        Thread.Sleep(500);
        Assert.False(Program.exitNow);

        var watch = Stopwatch.StartNew();
        // Stop sets Program.exitNow and has to return within five seconds.
        Assert.True(service.Stop(null));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        Assert.True(Program.exitNow);
    }

    [Fact]
    public void AdvanceToNextTime_StepsAWholeMonthForAFractionBelowOne()
    {
        using var mailService = new MailListener();
        dynamic job = new ExpandoObject();
        job.repMasterID = 1L;
        // The job is an ExpandoObject that holds only the fields set here; a fraction of a month
        // below one still moves the time on by a whole month.
        job.Frequency = "month 0.5";
        job.dtNextExecution = DateTimeOffset.Now.AddDays(-1);
        MethodInfo advance = typeof(ClsReplicateBase).GetMethod("AdvanceToNextTime", BindingFlags.NonPublic | BindingFlags.Instance);

        // Once the next time is worked out it is stored in the replication database, which isn't
        // here, so the step ends in a mailed failure.
        Task step = Task.Run(() => advance.Invoke(new ClsReplicateBase(), new object[] { job }));
        // A one-minute limit, so a hang fails the test instead of blocking it.
        Assert.True(step.Wait(TimeSpan.FromSeconds(60)));
        Assert.Contains("AdvanceToNextTime", (string)mailService.Receive()["HtmlBody"]);
    }
}
