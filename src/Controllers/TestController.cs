/*
 * Provides diagnostic endpoints: one echoes the authenticated caller's user id, one returns the
 * URL of the incoming request, and one always answers 401.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using System.Net;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// Test functions
    /// </summary>
    [Authorize]
    [Route("[controller]")]
    public class TestController : AldenoControllerBase
    {
        ///<inheritdoc cref="TestController"/>
        public TestController() : base()
        {
        }

        /// <summary>
        /// Test bot interaction
        /// </summary>
        [HttpGet("bot", Name = "GetBotData")]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        public string GetBot()
        {
            var id = GetUserId();
            // The class-level [Authorize] applies here, so the id belongs to an authenticated
            // caller; for id 42 the response is "Done: 42".
            return $"Done: {id}";
        }

        /// <summary>
        /// Get current address
        /// </summary>
        /// <returns></returns>        
        /// <response code="200">Result Ok</response>
        [HttpGet("address")]
        [AllowAnonymous]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        public string GetCurrentAddress()
        {
            // Joins the scheme, host, path base, path and query string that this request arrived
            // with into one unescaped display string.
            return Request.GetDisplayUrl();
        }


        /// <summary>
        /// Always returns unauthorized
        /// </summary>
        /// <returns></returns>        
        /// <response code="401">Unauthorized</response>
        [HttpGet("Unauthorized", Name = nameof(NotAuthenticated))]
        [AllowAnonymous]
        [ProducesResponseType(401)]
        public UnauthorizedResult NotAuthenticated()
        {
            // [AllowAnonymous] lets the action run whatever credentials are sent, so the 401 comes
            // from this line and not from authentication.
            return Unauthorized();
        }
    }
}
