using System.Net.Http.Headers;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Mvc.Testing;
using TorqueBackend.Services;

// Satu database untuk semua test, berurutan.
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

    /// <summary>Email of a user row with password "rahasia", added by the first AuthorizedClient call.</summary>
    public readonly string Email = NewId() + "@torque.test";
    private string? _token;

    /// <summary>A client with the JWT that api/login gives that user.</summary>
    public async Task<HttpClient> AuthorizedClient()
    {
        if (_token == null)
        {
            using (var scope = Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                db.Users.Add(new User { User_Id = NewId(), Email = Email, Username = "operator", Password = BCrypt.Net.BCrypt.HashPassword("rahasia"), Role = UserRole.admin });
                await db.SaveChangesAsync();
            }
            var res = await CreateClient().PostAsJsonAsync("/api/login", new { email = Email, password = "rahasia" });
            _token = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        }
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return client;
    }

    /// <summary>A device posted through api/createDevice, with route R1 of stubs/routes.json in place.</summary>
    public async Task<string> NewDevice()
    {
        using (var scope = Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            if (!await db.VTRoutes.AnyAsync(r => r.Route_Id == "R1"))
            {
                db.VTRoutes.Add(new VTRoute { Route_Id = "R1", Route_Name = "Jalan Utama", Route_Type = RouteType.road, Buffer = 50, Geo_Type = GeoType.polyline });
                await db.SaveChangesAsync();
            }
        }
        var gpsId = NewId();
        (await (await AuthorizedClient()).PostAsJsonAsync("/api/createDevice", new { gps_id = gpsId, nopol = "B1234XY", kode = "K1" })).EnsureSuccessStatusCode();
        return gpsId;
    }

    public async Task<WebSocket> OpenSocket() =>
        await Server.CreateWebSocketClient().ConnectAsync(new Uri("ws://localhost/ws"), CancellationToken.None);

    /// <summary>The next broadcast on the socket whose gps_id is the given one.</summary>
    public static async Task<JsonElement> Receive(WebSocket socket, string gpsId)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var buffer = new byte[64 * 1024];
            var result = await socket.ReceiveAsync(buffer, timeout.Token);
            var message = JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
            if (message.GetProperty("gps_id").GetString() == gpsId) return message;
        }
    }
}
