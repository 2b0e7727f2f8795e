/*
 * Serves the Syncfusion license key from configuration at GET api/license, answering 204 No
 * Content when the key is unset or blank.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using static System.Net.Mime.MediaTypeNames;

namespace MelviZa.API.Controllers
{
    [ApiController]
    [Route("api/license")]
    public class LicenseController : ControllerBase
    {
        private readonly IConfiguration _config;

        private const string ConfigKey = "Syncfusion:License";

        public LicenseController(IConfiguration config)
        {
            _config = config;
        }

        [HttpGet]
        public IActionResult Get()
        {
            var key = _config[ConfigKey];
            if (string.IsNullOrWhiteSpace(key))
            {
                return NoContent();
            }

            // These headers tell browsers and proxies not to store the response that carries the
            // key.
            Response.Headers["Cache-Control"] = "no-store";
            Response.Headers["Pragma"] = "no-cache";

            return Ok(new { Key = key });
        }
    }
}
