using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;

namespace SYNEBEX_Web.Controllers
{
    /// <summary>
    /// Issues the token that Startup validates: SYNEBEX_Web.ini [Credentials] AdminUser/AdminPass
    /// get the role admin, UserUser/UserPass the role user.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class LoginController : ControllerBase
    {
        public class Credentials
        {
            public string User { get; set; }
            public string Password { get; set; }
        }

        // POST: api/Login
        [HttpPost]
        public IActionResult Post(Credentials credentials)
        {
            string role = null;
            if (Matches(credentials, Globals.AdminUser(), Globals.AdminPassword())) role = "admin";
            else if (Matches(credentials, Globals.UserUser(), Globals.UserPassword())) role = "user";
            if (role == null) return Unauthorized("Access denied!");

            var token = new JwtSecurityToken(
                issuer: "jalnolio.local",
                audience: "jalnolio.local",
                claims: new[] { new Claim(ClaimTypes.Name, credentials.User), new Claim(ClaimTypes.Role, role) },
                expires: DateTime.UtcNow.AddHours(8),
                signingCredentials: new SigningCredentials(
                    new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Globals.JWTKey())), SecurityAlgorithms.HmacSha256));
            return new JsonResult(new { Token = new JwtSecurityTokenHandler().WriteToken(token), Role = role });
        }

        static bool Matches(Credentials credentials, string user, string password)
        {
            return !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password)
                && credentials.User == user && credentials.Password == password;
        }
    }
}
