/*
 * Exposes two authorized POST endpoints for GPS devices: one returns every stored device, the
 * other inserts the posted device and returns it once saved.
 */
using Microsoft.AspNetCore.Mvc;
using TorqueBackend.Data;
using TorqueBackend.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;

namespace TorqueBackend.Controllers
{
    [ApiController]
    [Route("api/")]
    public class GPSDeviceController : ControllerBase
    {
        private readonly AppDbContext _db;

        public GPSDeviceController(AppDbContext db)
        {
            _db = db;
        }

        [Authorize]
        [HttpPost("getDevice")]
        public async Task<IActionResult> GetDevice()
        {
            // Loads the whole table with no filter or paging.
            var gpsDevices = await _db.GPSDevices.ToListAsync();
            return Ok(gpsDevices);
        }

        [Authorize]
        [HttpPost("createDevice")]
        public async Task<IActionResult> CreateDevice([FromBody] GPSDevice gpsDevice)
        {
            _db.GPSDevices.Add(gpsDevice);
            // Add only tracks the entity; this save writes it, and EF fills in any store-generated
            // values before it is returned.
            await _db.SaveChangesAsync();
            return Ok(gpsDevice);
        }
    }
}
