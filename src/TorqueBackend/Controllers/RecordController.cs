/*
 * Handles GPS records over three HTTP endpoints backed by AppDbContext. The store endpoint stamps
 * an incoming record, sets its maneuver status from speed and asks a local area-check service for
 * area and route data. It then saves the record, rebuilds that device's latest-record snapshot and
 * broadcasts it through WebSocketService. The two authorized endpoints return either one device's
 * records for a single calendar day or every device with its latest record and route. The store
 * broadcast and getLastRecord use the same projection, so pushed and polled entries have the same
 * JSON shape.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using TorqueBackend.Data;
using TorqueBackend.Models;

namespace TorqueBackend.Controllers
{
    /// <summary>
    /// With the "api/" prefix the endpoints resolve to api/store, api/getRecords and
    /// api/getLastRecord.
    /// </summary>
    [ApiController]
    [Route("api/")]
    public class RecordController : ControllerBase
    {
        private readonly AppDbContext _db;
        public RecordController(AppDbContext db) { _db = db; }

        /// <summary>
        /// This endpoint carries no Authorize attribute, unlike the two read endpoints.
        /// </summary>
        [HttpPost("store")]
        public async Task<IActionResult> CreateRecord([FromBody] Record record)
        {
            // The stored value is UTC plus seven hours, so 20:00 UTC is saved as 03:00 the next
            // day; getRecords compares its day bounds against this shifted value.
            record.Timestamp = DateTime.UtcNow.AddHours(7);
            // A speed of 1.5 gives No_Maneuver and 2 or more gives Maneuver; a null speed leaves
            // Status as the client sent it.
            if (record.Speed != null) record.Status = record.Speed < 2 ? GpsStatus.No_Maneuver : GpsStatus.Maneuver;
            using var client = new HttpClient();
            // Latitude and longitude travel as one comma-joined coord query value.
            var url = $"http://127.0.0.1:1317/check?coord={record.Lat},{record.Lng}";
            PythonCheckResult? result = null;
            try
            {
                var responseJson = await client.GetStringAsync(url);
                // A null JSON body yields a null result, but a JsonException is not matched by the
                // filter below and escapes before anything is saved.
                result = JsonSerializer.Deserialize<PythonCheckResult>(responseJson);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // layanan cek area mati atau lambat: record tetap disimpan tanpa data area
            }

            // Without a result, In_Area, Route_Id and From_Route keep whatever values the client
            // posted.
            if (result != null)
            {
                record.In_Area = result.In_Area;
                record.Route_Id = result.Route_Id;
                record.From_Route = result.Distance_M;
            }

            _db.Records.Add(record);
            // Saving first makes the new record visible to the latest-record query below.
            await _db.SaveChangesAsync();


            // If no GPSDevices row matches Gps_Id, deviceData is null and null is broadcast. The
            // latest record is chosen by Timestamp, and route is null when no VTRoutes row matches
            // Route_Id.
            var deviceData = await _db.GPSDevices
            .Where(device => device.Gps_Id == record.Gps_Id)
            .Select(device => new {
                gps_id = device.Gps_Id,
                kode = device.Kode,
                nopol = device.Nopol,
                last_record = _db.Records
                    .Where(r => r.Gps_Id == device.Gps_Id)
                    .OrderByDescending(r => r.Timestamp)
                    .Select(r => new {
                        lat = r.Lat,
                        lng = r.Lng,
                        speed = r.Speed,
                        status = r.Status,
                        satellite = r.Satellite,
                        direction = r.Direction,
                        fuel_consumption = r.Fuel_Consumption,
                        altitude = r.Altitude,
                        distance = r.Distance,
                        temperature = r.Temperature,
                        in_area = r.In_Area,
                        from_route = r.From_Route,
                        route = _db.VTRoutes
                            .Where(rt => rt.Route_Id == r.Route_Id)
                            .Select(rt => new {
                                route_id = rt.Route_Id,
                                route_name = rt.Route_Name,
                                route_type = rt.Route_Type.ToString(),
                                buffer = rt.Buffer,
                                geo_type = rt.Geo_Type.ToString()
                            }).FirstOrDefault(),
                        timestamp = r.Timestamp
                    }).FirstOrDefault()
            }).FirstOrDefaultAsync();

            // The broadcast is awaited before replying, so a failure there loses the OK response
            // even though the record is already stored.
            await WebSocketService.BroadcastAsync(deviceData);

            return Ok(new { data = record });
        }

        [Authorize]
        [HttpPost("getRecords")]
        public async Task<IActionResult> GetRecords([FromBody] JsonElement json)
        {
            // Both properties must be present, or the request is rejected before any parsing.
            if (!json.TryGetProperty("timestamp", out var dateProp) || !json.TryGetProperty("gps_id", out var gpsProp))
                return BadRequest("Input harus punya 'timestamp' dan 'gps_id'");

            // Both values must be JSON strings, and timestamp must parse with DateTime.TryParse.
            if (dateProp.ValueKind != JsonValueKind.String || gpsProp.ValueKind != JsonValueKind.String || !DateTime.TryParse(dateProp.GetString(), out var date))
                return BadRequest("'timestamp' harus tanggal dan 'gps_id' harus teks");
            var gpsId = gpsProp.GetString()!;

            // Only the date part is used: an input of 14:30 gives a window from 00:00 of that day
            // to one tick before the next midnight, with both ends inclusive.
            var start = date.Date;
            var end = date.Date.AddDays(1).AddTicks(-1);

            // The filtered Include loads only that day's records, so a device with none still
            // returns with an empty collection.
            var device = await _db.GPSDevices
                .Where(g => g.Gps_Id == gpsId)
                .Include(g => g.Records.Where(r => r.Timestamp >= start && r.Timestamp <= end))
                .FirstOrDefaultAsync();

            if (device == null)
                return NotFound("GPS Device tidak ditemukan");
            return Ok(device);
        }

        [HttpPost("getLastRecord")]
        [Authorize]
        public async Task<IActionResult> GetLastRecord()
        {
            // This produces one entry per device, and last_record is null for a device that has no
            // records.
            var result = await _db.GPSDevices
            .Select(device => new {
                gps_id = device.Gps_Id,
                kode = device.Kode,
                nopol = device.Nopol,
                last_record = _db.Records
                    .Where(r => r.Gps_Id == device.Gps_Id)
                    .OrderByDescending(r => r.Timestamp)
                    .Select(r => new {
                        lat = r.Lat,
                        lng = r.Lng,
                        speed = r.Speed,
                        status = r.Status,
                        satellite = r.Satellite,
                        direction = r.Direction,
                        fuel_consumption = r.Fuel_Consumption,
                        altitude = r.Altitude,
                        distance = r.Distance,
                        temperature = r.Temperature,
                        in_area = r.In_Area,
                        from_route = r.From_Route,
                        route = _db.VTRoutes
                            .Where(rt => rt.Route_Id == r.Route_Id)
                            .Select(rt => new {
                                route_id = rt.Route_Id,
                                route_name = rt.Route_Name,
                                route_type = rt.Route_Type.ToString(),
                                buffer = rt.Buffer,
                                geo_type = rt.Geo_Type.ToString()
                            }).FirstOrDefault(),
                        timestamp = r.Timestamp
                    }).FirstOrDefault()
            }).ToListAsync();

            return Ok(result);
        }

        /// <summary>
        /// Maps the area service's snake_case keys; any missing key leaves false, null or 0.
        /// </summary>
        public class PythonCheckResult
        {
            [JsonPropertyName("in_area")]
            public bool In_Area { get; set; }

            [JsonPropertyName("route_id")]
            public string? Route_Id { get; set; }

            [JsonPropertyName("distance_m")]
            public double Distance_M { get; set; }
        }
    }
}
