using System;
using System.Threading.Tasks;
using log4net;
using Topshelf;
using System.Collections.Concurrent;

namespace ixroVik.ClassObj;

class ServiceMain : ServiceControl
{
    /// <summary>
    /// Stop waits on every task that Start adds here.
    /// </summary>
    private readonly ConcurrentBag<Task> _tasks = [];

    public bool Start(HostControl hostControl)
    {
        // Replication runs on a thread-pool task, so Start returns at once instead of blocking the
        // service host.
        _tasks.Add(Task.Run(() =>
        {
            ClsReplicateBase r = new();
            r.Run();
        }));

        return true;
    }

    public bool Stop(HostControl hostControl)
    {
        Program.exitNow = true;

        // Blocks until every task added by Start has finished.
        Task.WaitAll(_tasks.ToArray());

        Console.WriteLine("I've Successfully Killed All Tasks!");
        return true;
    }

    internal ILog appLog = LogManager.GetLogger(Program.AppName);
}
