/*
 * Background loop that runs GpsStatusService.UpdateStatusIfInactive about once a minute for the
 * life of the host. It first waits until the next whole minute of local time. It then checks,
 * waits one minute and repeats until the stopping token fires.
 */
using Microsoft.Extensions.Hosting;

namespace TorqueBackend.Services;

public class CronService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<CronService> _logger;

    public CronService(IServiceProvider services, ILogger<CronService> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var nowLocal = DateTime.Now;

        // hitung detik dalam menit (supaya sync tepat di 00 detik)
        var nextMinute = new DateTime(nowLocal.Year, nowLocal.Month, nowLocal.Day, nowLocal.Hour, nowLocal.Minute, 0).AddMinutes(1);
        // Example: started at 10:15:42.3, nextMinute is 10:16:00, so the first wait is 17.7
        // seconds.
        var timeUntilNextMinute = nextMinute - nowLocal;

        await Task.Delay(timeUntilNextMinute, stoppingToken);

        // Task.Delay throws when the token fires, so shutdown usually ends the loop inside a delay
        // rather than at this check; each delay starts after the work, so runs drift slightly
        // later.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The scope is disposed after each check, releasing the services resolved from it.
                using (var scope = _services.CreateScope())
                {
                    var gpsStatusService = scope.ServiceProvider.GetRequiredService<GpsStatusService>();
                    await gpsStatusService.UpdateStatusIfInactive();
                }
            }
            catch (Exception ex)
            {
                // satu pengecekan gagal (mis. database putus sebentar): dicoba lagi menit berikutnya
                _logger.LogError(ex, "Pengecekan status GPS gagal");
            }

            // tunggu 1 menit berikutnya
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }
    }
}
