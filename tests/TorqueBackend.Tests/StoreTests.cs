using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorqueBackend.Data;
using TorqueBackend.Models;
using Record = TorqueBackend.Models.Record;

namespace TorqueBackend.Tests;

public class StoreTests : IClassFixture<TorqueFactory>
{
    private readonly TorqueFactory _factory;
    public StoreTests(TorqueFactory factory) { _factory = factory; }

    private async Task<Record> Store(string gpsId, double lat, double lng, float? speed)
    {
        var res = await _factory.CreateClient().PostAsJsonAsync("/api/store", new { gps_id = gpsId, lat, lng, speed });
        res.EnsureSuccessStatusCode();
        var id = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("id").GetInt32();
        using var scope = _factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<AppDbContext>().Records.SingleAsync(r => r.Id == id);
    }

    [Fact]
    public async Task Store_NearRoute_IsInArea_AndBroadcastToSocket()
    {
        var gpsId = await _factory.NewDevice();
        using var socket = await _factory.OpenSocket();

        var record = await Store(gpsId, -6.2003, 106.8250, 10);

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
}
