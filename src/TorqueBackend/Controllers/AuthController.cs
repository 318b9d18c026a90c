using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using TorqueBackend.Data;

namespace TorqueBackend.Controllers
{
    [ApiController]
    [Route("api/")]
    public class AuthController : ControllerBase
    {
        private readonly AppDbContext _db;
        private readonly IConfiguration _config;
        public AuthController(AppDbContext db, IConfiguration config) { _db = db; _config = config; }

        [HttpPost("login")]
        public async Task<IActionResult> Login([FromBody] JsonElement json)
        {
            if (!json.TryGetProperty("email", out var emailProp) || !json.TryGetProperty("password", out var passwordProp)
                || emailProp.ValueKind != JsonValueKind.String || passwordProp.ValueKind != JsonValueKind.String)
                return BadRequest("Input harus punya 'email' dan 'password' berupa teks");

            var email = emailProp.GetString() ?? "";
            var user = await _db.Users.FirstOrDefaultAsync(u => u.Email == email);
            if (user == null || !BCrypt.Net.BCrypt.Verify(passwordProp.GetString() ?? "", user.Password))
                return Unauthorized("Email atau password salah");

            var token = new JwtSecurityToken(
                claims: new[]
                {
                    new Claim(ClaimTypes.NameIdentifier, user.User_Id),
                    new Claim(ClaimTypes.Name, user.Username),
                    new Claim(ClaimTypes.Role, user.Role.ToString())
                },
                expires: DateTime.UtcNow.AddDays(1),
                signingCredentials: new SigningCredentials(
                    new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config["Jwt:Key"]!)), SecurityAlgorithms.HmacSha256));

            return Ok(new { token = new JwtSecurityTokenHandler().WriteToken(token) });
        }
    }
}
