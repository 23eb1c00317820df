/*
 * Handles private messaging for the authenticated caller. It lists conversations, each with the
 * other participant and their latest message, and returns the messages exchanged with one player.
 * It also sends a message that may carry a location. When a geo point is supplied, the sender's
 * stored location is updated only after the message has been sent successfully.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NetTopologySuite.Geometries;
using ALDENO.API.Auth;
using ALDENO.API.Models.Responses;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Pagination;
using ALDENO.Services.Abstractions;

namespace ALDENO.API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    [Authorize]
    public class MessagesController(
        ILogger<MessagesController> _logger, 
        IMessagesService _messagesService, 
        IAccountService _accountService,
        IPlayerService _playerService) : AldenoControllerBase
    {
        [HttpGet("private/conversations", Name = "GetPrivateConversations")]
        [ProducesResponseType(200)]
        public async Task<List<ConversationInfoResponse>> GetPrivateConversations(CancellationToken cancellationToken = default)
        {
            var userId = GetUserId();
            var conversations = await _messagesService.GetConversationsAsync(userId, cancellationToken);
            // Each conversation becomes one response pairing the other player with the latest
            // message, in the order the service returns them.
            return conversations
                .Select(c => new ConversationInfoResponse(new PlayerResponse(c.OtherPlayer), 
                    new PrivateMessageResponse(c.LatestMessage)))
                .ToList();
        }

        [HttpGet("private/{fromId}", Name = "GetPrivateMessages")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 404)]
        public async Task<ActionResult<PrivateMesssagesPageResponse>> GetPrivateMessages(int fromId, 
            CancellationToken cancellationToken = default)
        {
            var userId = GetUserId();
            // The other participant is looked up first, so an unknown fromId yields 404 rather
            // than an empty list; the same player is also embedded in the response.
            var participant = await _playerService.GetPlayerAsync(fromId, cancellationToken: cancellationToken);
            if (participant is null)
            {
                _logger.LogError("Player {id} not found.", fromId);
                return NotFound("Player not found.");
            }
            
            var models = await _messagesService.GetMessagesAsync(userId, fromId, cancellationToken);
            // The messages call takes no paging arguments, so the page info is a
            // default-constructed PageInfo, not one derived from the result.
            var response = new PrivateMesssagesPageResponse(models
                .Select(c => new PrivateMessageResponse(c)).ToList(),
                new PageInfo(), 
                new PlayerResponse(participant));
            
            return Ok(response);
        }
        
        [HttpPost("private/{recipientId}", Name = "SendPrivateMessage")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 404)]
        [ProducesResponseType(typeof(string), 422)]
        public async Task<IActionResult> SendPrivateMessage(int recipientId, 
            [FromBody] Models.Requests.SendPrivateMessageRequest request,
            CancellationToken cancellationToken = default)
        {
            var userId = GetUserId();
            // The optional geo point is converted to a NetTopologySuite point; location stays null
            // when the request carries none.
            Point? location = request.GeoPoint?.ToNtsPoint();
            try
            {
                // Failures from the service map to status codes: PlayerNotFoundException becomes
                // 404, and ArgumentException, logged as invalid content, becomes 422; both return
                // the exception message as the body.
                await _messagesService.SendMessageAsync(userId, recipientId, request.Content, location, 
                    cancellationToken);
            }
            catch (PlayerNotFoundException ex)
            {
                _logger.LogError("Unusual operations on sending PM messages: {error}", ex.Message);
                return NotFound(ex.Message);
            }
            catch (ArgumentException ex)
            {
                _logger.LogWarning("Invalid message content: {error}", ex.Message);
                return UnprocessableEntity(ex.Message);
            }
            
            // This runs only after a successful send, so a rejected message leaves the stored
            // location unchanged.
            if (location is not null)
            {
                await _accountService.UpdateLocationAsync(userId, location, cancellationToken);
            }
            return Ok();
        }
    }
}
