using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorqueBackend.Data;

namespace TorqueBackend.Tests;

public class DeviceTests : IClassFixture<TorqueFactory>
{
    private readonly TorqueFactory _factory;
    public DeviceTests(TorqueFactory factory) { _factory = factory; }

    [Fact]
    public async Task CreateDevice_StoresDevice_AndRefusesEmptyGpsId()
    {
        var client = _factory.CreateClient();
        var gpsId = TorqueFactory.NewId();

        var res = await client.PostAsJsonAsync("/api/createDevice", new { gps_id = gpsId, nopol = "B1234XY", kode = "K1" });
        res.EnsureSuccessStatusCode();
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(body.GetProperty("id").GetInt32() > 0);
        using (var scope = _factory.Services.CreateScope())
            Assert.True(await scope.ServiceProvider.GetRequiredService<AppDbContext>().GPSDevices.AnyAsync(g => g.Gps_Id == gpsId));

        var empty = await client.PostAsJsonAsync("/api/createDevice", new { gps_id = "", nopol = "B1234XY", kode = "K1" });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }
}
