/*
 * Serves avatar images: an anonymous download by GUID that returns the stored bytes as PNG, and an
 * authenticated upload that stores a file for a player and returns the new avatar id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ALDENO.Exceptions;
using ALDENO.Services.Abstractions;

namespace ALDENO.API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    [Authorize]
    public class ImagesController(ILogger<ImagesController> _logger, IImageStore _imageStore) : AldenoControllerBase
    {
        [HttpGet("avatar/{filename}", Name = "GetAvatarImage")]
        [AllowAnonymous]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 404)]
        public IActionResult GetAvatarImage(Guid filename)
        {
            var file = _imageStore.GetAvatar(filename);

            if (file is null)
            {
                // A null result from the store means no avatar exists under that GUID.
                return NotFound("Image not found");
            }

            // The content type is always reported as image/png, whatever format the stored bytes
            // are in.
            return File(file, "image/png");
        }
        
        [HttpPost("avatar", Name = "UploadAvatarImage")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(typeof(ProblemDetails), 403)]
        [ProducesResponseType(typeof(string), 404)]
        public async Task<ActionResult<Guid>> UploadAvatarImage(IFormFile file, int? playerId = null, 
            CancellationToken cancellationToken = default)
        {
            // An absent or zero-length upload is rejected before the player id is resolved or any
            // permission check runs.
            if (file == null || file.Length == 0)
            {
                return BadRequest("No file uploaded.");
            }
            
            // When no playerId is given, it defaults to the caller, so a self-upload always passes
            // the check below, while a non-admin naming another id gets 403.
            playerId ??= GetUserId();
            if (!IsAdmin() && GetUserId() != playerId)
            {
                return Problem("Only admins can set someone else's avatars", statusCode: StatusCodes.Status403Forbidden);
            }
            
            try
            {
                var avatarId = await _imageStore.SetAvatarImageAsync(playerId.Value, file, cancellationToken);
                return avatarId;
            }
            catch (PlayerNotFoundException)
            {
                // The store signals an unknown player by throwing PlayerNotFoundException, which
                // becomes a 404 here.
                _logger.LogError("Player id {id} not found", playerId!);
                return NotFound("Player id not found");
            }
        }
    }
}
