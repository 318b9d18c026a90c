/*
 * Marks GPS devices that have stopped reporting as off and pushes that change to web socket
 * clients. For every device it loads the newest Record. If that record is more than five minutes
 * old and not already off, it sets Status to off and Speed to 0, then broadcasts the record with
 * its device and route fields. CronService calls UpdateStatusIfInactive about once a minute in a
 * fresh scope, so each run uses its own AppDbContext.
 */
using Microsoft.EntityFrameworkCore;
using TorqueBackend.Data;
using TorqueBackend.Models;

public class GpsStatusService
{
    private readonly AppDbContext _db;
    private readonly ILogger<GpsStatusService> _logger;

    public GpsStatusService(AppDbContext db, ILogger<GpsStatusService> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task UpdateStatusIfInactive()
    {
        var now = DateTime.UtcNow.AddHours(7); // WIB
        // Example: at 10:00 the cutoff is 09:55, so a newest record from 09:54 is switched off,
        // while one from 09:56 is left alone.
        var inactiveThreshold = now.AddMinutes(-5);

        var devices = await _db.GPSDevices.ToListAsync();

        foreach (var device in devices)
        {
            var lastRecord = await _db.Records
                .Where(r => r.Gps_Id == device.Gps_Id)
                .OrderByDescending(r => r.Timestamp)
                .FirstOrDefaultAsync();

            if (lastRecord == null || lastRecord.Timestamp >= inactiveThreshold)
                continue;

            // Records already off are skipped, so a silent device is broadcast once rather than
            // every minute.
            if (lastRecord.Status != GpsStatus.off)
            {
                lastRecord.Status = GpsStatus.off;
                lastRecord.Speed = 0;

                _db.Records.Update(lastRecord);

                _logger.LogInformation(
                    $"🔴 {device.Gps_Id} set to OFF at {now:HH:mm:ss}");


                // kirim ke web sockets

                var wsData = new
                {
                    gps_id = device.Gps_Id,
                    kode = device.Kode,
                    nopol = device.Nopol,
                    lat = lastRecord.Lat,
                    lng = lastRecord.Lng,
                    speed = lastRecord.Speed,
                    status = lastRecord.Status,
                    satellite = lastRecord.Satellite,
                    direction = lastRecord.Direction,
                    fuel_consumption = lastRecord.Fuel_Consumption,
                    altitude = lastRecord.Altitude,
                    distance = lastRecord.Distance,
                    temperature = lastRecord.Temperature,
                    in_area = lastRecord.In_Area,
                    from_route = lastRecord.From_Route,
                    vtroute = await _db.VTRoutes
                        .Where(rt => rt.Route_Id == lastRecord.Route_Id)
                        .Select(rt => new
                        {
                            route_id = rt.Route_Id,
                            route_name = rt.Route_Name,
                            route_type = rt.Route_Type.ToString(),
                            buffer = rt.Buffer,
                            geo_type = rt.Geo_Type.ToString()
                        })
                        .FirstOrDefaultAsync(),
                    timestamp = lastRecord.Timestamp
                };
                await WebSocketService.BroadcastAsync(wsData);
            }
        }

        // Changes for all devices are saved together here, after their broadcasts have already
        // gone out.
        await _db.SaveChangesAsync();
    }
}
