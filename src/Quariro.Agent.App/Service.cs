using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Quariro.Agent.App;

/// <summary>
/// The Windows service entry point: hosts the agent worker under the service control manager.
/// </summary>
public static class Service
{
    public static int Run(string[] args, string version)
    {
        try
        {
            var builder = Host.CreateApplicationBuilder(args);
            // The service name must match the name the service is registered under with the
            // service control manager.
            builder.Services.AddWindowsService(options => options.ServiceName = "QuariroAgent");
            // The worker gets the application lifetime so it can stop the host itself.
            builder.Services.AddHostedService(sp => new AgentWorker(
                version,
                sp.GetRequiredService<IHostApplicationLifetime>()));
            var host = builder.Build();
            // Blocks until the service control manager stops the service or the worker stops the
            // host.
            host.Run();
            // The host can end without an exception while the worker still
            // recorded a failure: that is a failure to the supervisor, which
            // must restart the unit.
            return AgentWorker.Failed ? 1 : 0;
        }
        catch (Exception)
        {
            // Nonzero makes SCM apply the recovery policy on later failures.
            Environment.ExitCode = 1;
            return 1;
        }
    }
}
