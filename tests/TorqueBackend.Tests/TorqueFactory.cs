using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorqueBackend.Services;

// Satu host dan satu database untuk semua test, berurutan.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorqueBackend.Tests;

/// <summary>
/// The service as Program.cs joins it, less the CronService timer, so the inactivity test does not
/// depend on the minute at which CronService runs.
/// </summary>
public class TorqueFactory : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        builder.ConfigureServices(services =>
            services.Remove(services.Single(d => d.ImplementationType == typeof(CronService))));
    }

    public static string NewId() => "T" + Guid.NewGuid().ToString("N")[..9];
}
