namespace TorqueBackend.Tests;

public class AuthTests : IClassFixture<TorqueFactory>
{
    private readonly TorqueFactory _factory;
    private readonly DateTime _now = DateTime.UtcNow.AddHours(7);
    public AuthTests(TorqueFactory factory) { _factory = factory; }

    private Task<HttpResponseMessage> Login(object body) => _factory.CreateClient().PostAsJsonAsync("/api/login", body);

    private async Task AddRecords(string gpsId, params (DateTime timestamp, float speed)[] records)
    {
        using var scope = _factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        foreach (var (timestamp, speed) in records)
            db.Records.Add(new Record { Gps_Id = gpsId, Lat = -6.2, Lng = 106.825, Speed = speed, Route_Id = "R1", Timestamp = timestamp });
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Login_GivesTokenThatGetDeviceAccepts()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().PostAsync("/api/getDevice", null)).StatusCode);

        var res = await (await _factory.AuthorizedClient()).PostAsync("/api/getDevice", null);

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal(JsonValueKind.Array, (await res.Content.ReadFromJsonAsync<JsonElement>()).ValueKind);
    }

    [Fact]
    public async Task Login_WrongPasswordIs401_MissingPasswordIs400()
    {
        await _factory.AuthorizedClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(new { email = _factory.Email, password = "salah" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Login(new { email = _factory.Email })).StatusCode);
    }

    [Fact]
    public async Task GetRecords_ReturnsThatDatesRecordsOnly_400WithoutTimestamp_404ForUnknownDevice()
    {
        var gpsId = await _factory.NewDevice();
        await AddRecords(gpsId, (_now, 7), (_now.AddDays(-1), 3));
        var client = await _factory.AuthorizedClient();

        var res = await client.PostAsJsonAsync("/api/getRecords", new { timestamp = _now.ToString("yyyy-MM-dd"), gps_id = gpsId });

        var records = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("records");
        Assert.Equal(7, Assert.Single(records.EnumerateArray()).GetProperty("speed").GetSingle());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/getRecords", new { gps_id = gpsId })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/getRecords", new { timestamp = "2026-01-01", gps_id = TorqueFactory.NewId() })).StatusCode);
    }

    [Fact]
    public async Task GetLastRecord_ReturnsEachDeviceWithNewestRecordAndRoute()
    {
        var gpsId = await _factory.NewDevice();
        await AddRecords(gpsId, (_now.AddMinutes(-2), 5), (_now, 8));

        var res = await (await _factory.AuthorizedClient()).PostAsync("/api/getLastRecord", null);

        var device = (await res.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray().Single(d => d.GetProperty("gps_id").GetString() == gpsId);
        var last = device.GetProperty("last_record");
        Assert.Equal(8, last.GetProperty("speed").GetSingle());
        Assert.Equal("R1", last.GetProperty("route").GetProperty("route_id").GetString());
    }
}
