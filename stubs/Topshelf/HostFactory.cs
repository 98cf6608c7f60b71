// Stand-in for the Topshelf and Topshelf.Log4Net packages, which are not served here. It holds only
// the members that ixroVik calls and does a console host's work: it creates the service, calls
// Start, runs until Ctrl+C or SIGTERM, then calls Stop and returns. Service recovery and delayed
// start only matter to an installed Windows service; they are accepted, not acted on.
using System.Runtime.InteropServices;
using log4net;

namespace Topshelf;

public interface HostControl
{
}

public interface ServiceControl
{
    bool Start(HostControl hostControl);
    bool Stop(HostControl hostControl);
}

public class ServiceRecoveryConfigurator
{
    public void RestartService(TimeSpan delay) { }
}

public class HostConfigurator : HostControl
{
    internal Func<ServiceControl> CreateService;
    internal Action<string> Log = Console.WriteLine;
    internal string ServiceName = "";
    internal string Description = "";

    public void Service<T>() where T : class, ServiceControl, new() => CreateService = () => new T();
    public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(new ServiceRecoveryConfigurator());
    public void SetServiceName(string name) => ServiceName = name;
    public void StartAutomaticallyDelayed() { }
    public void SetDescription(string description) => Description = description;
}

public static class Log4NetConfigurationExtensions
{
    /// <summary>After this the host's own messages go through log4net.</summary>
    public static void UseLog4Net(this HostConfigurator configurator) => configurator.Log = LogManager.GetLogger("Topshelf").Info;
}

public static class HostFactory
{
    public static void Run(Action<HostConfigurator> configure)
    {
        var host = new HostConfigurator();
        configure(host);

        using var stopRequested = new ManualResetEventSlim();
        void RequestStop(PosixSignalContext context) { context.Cancel = true; stopRequested.Set(); }
        using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, RequestStop);
        using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, RequestStop);

        ServiceControl service = host.CreateService();
        host.Log($"Starting {host.ServiceName}: {host.Description}");
        if (!service.Start(host))
        {
            host.Log($"{host.ServiceName} did not start");
            return;
        }
        host.Log($"{host.ServiceName} started; press Control+C to stop.");

        stopRequested.Wait();
        host.Log($"Stopping {host.ServiceName}");
        service.Stop(host);
        host.Log($"{host.ServiceName} stopped");
    }
}
