using System.Net.WebSockets;
using TorqueBackend.Services;

namespace TorqueBackend.Tests;

public class TrackerTests : IClassFixture<TorqueFactory>
{
    private readonly TorqueFactory _factory;
    public TrackerTests(TorqueFactory factory) { _factory = factory; }

    private async Task<Record> Store(string gpsId, double lat, double lng, float? speed)
    {
        var res = await _factory.CreateClient().PostAsJsonAsync("/api/store", new { gps_id = gpsId, lat, lng, speed });
        res.EnsureSuccessStatusCode();
        var id = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("id").GetInt32();
        using var scope = _factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<AppDbContext>().Records.SingleAsync(r => r.Id == id);
    }

    [Fact]
    public async Task CreateDevice_StoresDevice_AndRefusesEmptyGpsIdAndNoToken()
    {
        var client = await _factory.AuthorizedClient();
        var gpsId = TorqueFactory.NewId();
        var anonymous = await _factory.CreateClient().PostAsJsonAsync("/api/createDevice", new { gps_id = gpsId, nopol = "B1234XY", kode = "K1" });
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

        var res = await client.PostAsJsonAsync("/api/createDevice", new { gps_id = gpsId, nopol = "B1234XY", kode = "K1" });

        Assert.True((await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32() > 0);
        using (var scope = _factory.Services.CreateScope())
            Assert.True(await scope.ServiceProvider.GetRequiredService<AppDbContext>().GPSDevices.AnyAsync(g => g.Gps_Id == gpsId));
        var empty = await client.PostAsJsonAsync("/api/createDevice", new { gps_id = "", nopol = "B1234XY", kode = "K1" });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task Store_NearRoute_IsInArea_AndBroadcastToSocket_PastABrokenOne()
    {
        var gpsId = await _factory.NewDevice();
        // masih Open, tapi koneksinya sudah putus: pengiriman ke sana gagal
        var broken = WebSocket.CreateFromStream(new MemoryStream(new byte[0]), true, null, Timeout.InfiniteTimeSpan);
        WebSocketService.Clients.Add(broken);
        using var socket = await _factory.OpenSocket();

        var record = await Store(gpsId, -6.2003, 106.8250, 10);
        WebSocketService.Clients.Remove(broken);

        Assert.True(record.In_Area);
        Assert.Equal("R1", record.Route_Id);
        Assert.Equal(33.36, record.From_Route!.Value, 1);
        Assert.Equal(GpsStatus.Maneuver, record.Status);
        var message = await TorqueFactory.Receive(socket, gpsId);
        Assert.Equal("R1", message.GetProperty("last_record").GetProperty("route").GetProperty("route_id").GetString());
    }

    [Fact]
    public async Task Store_OffRoute_StatusFromSpeed_AndMissingGpsIdRefused()
    {
        var gpsId = await _factory.NewDevice();

        var slow = await Store(gpsId, -6.2100, 106.8250, 1.9f);
        Assert.False(slow.In_Area);
        Assert.Equal(GpsStatus.No_Maneuver, slow.Status);
        Assert.Equal(GpsStatus.Maneuver, (await Store(gpsId, -6.2000, 106.8250, 2)).Status);
        Assert.Null((await Store(gpsId, -6.2000, 106.8250, null)).Status);

        var missing = await _factory.CreateClient().PostAsJsonAsync("/api/store", new { lat = -6.2, lng = 106.825 });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
    }

    [Fact]
    public async Task InactivityCheck_SetsStaleDeviceOffAndBroadcasts_LeavesFreshDevice()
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

        Assert.Equal(0, (await TorqueFactory.Receive(socket, stale)).GetProperty("speed").GetSingle());
        using (var scope = _factory.Services.CreateScope())
        {
            var records = scope.ServiceProvider.GetRequiredService<AppDbContext>().Records;
            var off = await records.SingleAsync(r => r.Gps_Id == stale);
            Assert.Equal((GpsStatus.off, 0f), (off.Status!.Value, off.Speed!.Value));
            Assert.Equal(GpsStatus.Maneuver, (await records.SingleAsync(r => r.Gps_Id == fresh)).Status);
        }
    }

    [Fact]
    public async Task CronService_KeepsRunningAfterACheckFails()
    {
        // database yang tidak bisa dihubungi
        var services = new ServiceCollection().AddLogging().AddScoped<GpsStatusService>()
            .AddDbContext<AppDbContext>(o => o.UseMySql("Server=127.0.0.1;Port=1;Database=torque;User=torque", ServerVersion.Parse("10.11.0-mariadb")))
            .BuildServiceProvider();
        var cron = ActivatorUtilities.CreateInstance<CronService>(services);
        await cron.StartAsync(CancellationToken.None);

        // pengecekan pertama jalan di awal menit berikutnya
        await Task.Delay(TimeSpan.FromSeconds(65 - DateTime.Now.Second));

        Assert.False(cron.ExecuteTask!.IsCompleted);
        await cron.StopAsync(CancellationToken.None);
    }
}
