using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorqueBackend.Data;
using TorqueBackend.Models;
using Record = TorqueBackend.Models.Record;

namespace TorqueBackend.Tests;

public class InactivityTests : IClassFixture<TorqueFactory>
{
    private readonly TorqueFactory _factory;
    public InactivityTests(TorqueFactory factory) { _factory = factory; }

    [Fact]
    public async Task StaleDevice_IsSetOffAndBroadcast_FreshDeviceIsLeft()
    {
        var stale = await _factory.NewDevice();
        var fresh = await _factory.NewDevice();
        var now = DateTime.UtcNow.AddHours(7);
        using (var scope = _factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.Records.Add(new Record { Gps_Id = stale, Lat = -6.2, Lng = 106.825, Speed = 30, Status = GpsStatus.Maneuver, Route_Id = "R1", Timestamp = now.AddMinutes(-6) });
            db.Records.Add(new Record { Gps_Id = fresh, Lat = -6.2, Lng = 106.825, Speed = 30, Status = GpsStatus.Maneuver, Route_Id = "R1", Timestamp = now.AddMinutes(-1) });
            await db.SaveChangesAsync();
        }
        using var socket = await _factory.OpenSocket();

        using (var scope = _factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<GpsStatusService>().UpdateStatusIfInactive();

        var message = await TorqueFactory.Receive(socket, stale);
        Assert.Equal(0, message.GetProperty("speed").GetSingle());
        using (var scope = _factory.Services.CreateScope())
        {
            var records = scope.ServiceProvider.GetRequiredService<AppDbContext>().Records;
            var off = await records.SingleAsync(r => r.Gps_Id == stale);
            Assert.Equal((GpsStatus.off, 0f), (off.Status!.Value, off.Speed!.Value));
            Assert.Equal(GpsStatus.Maneuver, (await records.SingleAsync(r => r.Gps_Id == fresh)).Status);
        }
    }
}
