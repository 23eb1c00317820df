using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;
using ALDENO.Services.Abstractions;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// The chat written for the area around the player: the feed, writing to it and the personal radius kept on the player.
    /// Every endpoint but the activity hint needs a login.
    /// </summary>
    [Route("Chat/geo")]
    [ApiController]
    [Authorize]
    public class GeoChatController : AldenoControllerBase
    {
        /// <summary>
        /// Reads and writes the geo chat and resolves a message for the response.
        /// </summary>
        private readonly IGeoChatService _geoChat;

        public GeoChatController(IGeoChatService _geoChat)
        {
            this._geoChat = _geoChat;
        }

        /// <summary>
        /// The feed of the player around the position sent along; a page further down is asked for by message ID through
        /// Before, not by paging.
        /// </summary>
        [HttpGet(Name = "GetGeoChatFeed")]
        [ProducesResponseType(typeof(GeoChatFeedResponse), StatusCodes.Status200OK)]
        public async Task<GeoChatFeedResponse> GetGeoChatFeed([FromQuery] GeoChatFeedRequest request, CancellationToken cancellationToken = default)
        {
            var userId = GetUserId();
            // Without a position in the request the service gets a null point, and it decides what
            // the feed holds then. Before is a message ID to page below, and Take is passed on
            // unchecked.
            var page = await _geoChat.GetFeedAsync(userId, request.GeoPoint?.ToNtsPoint(), request.Before, request.Take, cancellationToken);

            // The user ID goes along so the response can mark the player's own messages.
            return GeoChatFeedResponse.From(page, userId);
        }

        /// <summary>
        /// Writes a message to the chat around the player, at the position sent along, and returns it resolved for the
        /// player.
        /// </summary>
        [HttpPost(Name = "SendGeoChatMessage")]
        [ProducesResponseType(typeof(GeoChatMessageResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status422UnprocessableEntity)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status429TooManyRequests)]
        public async Task<ActionResult<GeoChatMessageResponse>> SendGeoChatMessage([FromBody] SendGeoChatMessageRequest request, CancellationToken cancellationToken = default)
        {
            var userId = GetUserId();
            // Position is optional here as well; a missing one comes back from the service as
            // NoPosition, which maps to 403.
            var result = await _geoChat.SendAsync(userId, request.Content, request.GeoPoint?.ToNtsPoint(), cancellationToken);

            // Any error stops before resolving, so no message view is built for a text that was
            // not stored.
            if (result.Error != GeoChatError.None)
            {
                return MapError(result.Error);
            }

            // The stored message is resolved for the writer, so the response matches what the feed
            // would show them.
            var view = await _geoChat.ResolveAsync(result.Message, userId, cancellationToken);

            return new GeoChatMessageResponse(result.Message, view, userId);
        }

        /// <summary>
        /// The geo chat settings and status of the player, such as how far out their reading reaches.
        /// </summary>
        [HttpGet("settings", Name = "GetGeoChatSettings")]
        [ProducesResponseType(typeof(GeoChatSettingsResponse), StatusCodes.Status200OK)]
        public async Task<GeoChatSettingsResponse> GetGeoChatSettings(CancellationToken cancellationToken = default)
        {
            var status = await _geoChat.GetStatusAsync(GetUserId(), cancellationToken);

            return GeoChatSettingsResponse.From(status);
        }

        /// <summary>
        /// Changes the radius the player reads from: 0, 5, 10, 50, 100, 500 or 1000 km, and "all" for chat moderators.
        /// </summary>
        [HttpPut("settings", Name = "SetGeoChatSettings")]
        [ProducesResponseType(typeof(GeoChatSettingsResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status422UnprocessableEntity)]
        public async Task<ActionResult<GeoChatSettingsResponse>> SetGeoChatSettings([FromBody] GeoChatSettingsRequest request, CancellationToken cancellationToken = default)
        {
            // Which radius values are accepted, and the moderator-only "all", is decided by the
            // service; it reports BadRadius or AllRadius, which are mapped below.
            var (status, error) = await _geoChat.SetRadiusAsync(GetUserId(), request.RadiusKm, cancellationToken);

            if (error != GeoChatError.None)
            {
                return MapError(error);
            }

            return GeoChatSettingsResponse.From(status);
        }

        /// <summary>
        /// Marks the area read, up to the message upToId or, without an ID, as the service decides; answers with the
        /// settings and status after the change.
        /// </summary>
        [HttpPost("read", Name = "MarkGeoChatRead")]
        [ProducesResponseType(typeof(GeoChatSettingsResponse), StatusCodes.Status200OK)]
        public async Task<GeoChatSettingsResponse> MarkGeoChatRead([FromQuery] int? upToId = default, CancellationToken cancellationToken = default)
        {
            // A null upToId is passed on as it is, and the service picks the point to mark read.
            var status = await _geoChat.MarkReadAsync(GetUserId(), upToId, cancellationToken);

            return GeoChatSettingsResponse.From(status);
        }

        /// <summary>
        /// The "there is life around" hint around the position sent along; open without a login.
        /// </summary>
        [HttpGet("activity", Name = "GetGeoChatActivity")]
        [AllowAnonymous]
        [ProducesResponseType(typeof(GeoChatActivityResponse), StatusCodes.Status200OK)]
        public async Task<GeoChatActivityResponse> GetGeoChatActivity([FromQuery] GeoChatActivityRequest request, CancellationToken cancellationToken = default)
        {
            // Anonymous callers reach this, so only the position decides the answer and no user ID
            // is sent.
            var activity = await _geoChat.GetActivityAsync(request.GeoPoint?.ToNtsPoint(), cancellationToken);

            return GeoChatActivityResponse.From(activity);
        }

        /// <summary>
        /// Maps the geo chat errors to the API error codes and HTTP statuses.
        /// </summary>
        private ObjectResult MapError(GeoChatError error) => error switch
        {
            GeoChatError.Empty => Error(ErrorCode.InvalidChatMessage, "The message is empty", StatusCodes.Status422UnprocessableEntity),
            GeoChatError.TooLong => Error(ErrorCode.InvalidChatMessage, "The message is too long", StatusCodes.Status422UnprocessableEntity),
            GeoChatError.TooManyMentions => Error(ErrorCode.GeoChatTooManyMentions, "At most 3 players can be mentioned in one message", StatusCodes.Status422UnprocessableEntity),
            GeoChatError.BadRadius => Error(ErrorCode.GeoChatBadRadius, "The radius must be 0, 5, 10, 50, 100, 500 or 1000 km", StatusCodes.Status422UnprocessableEntity),
            GeoChatError.NoPosition => Error(ErrorCode.GeoChatNoPosition, "Writing to the chat needs your position", StatusCodes.Status403Forbidden),
            GeoChatError.ChatClosed => Error(ErrorCode.GeoChatClosed, "Your geo chat is off; turn it on to write", StatusCodes.Status403Forbidden),
            GeoChatError.LinkNeedsActivity => Error(ErrorCode.GeoChatLinkNeedsActivity, "Links are allowed after your first game", StatusCodes.Status403Forbidden),
            GeoChatError.RateLimited => Error(ErrorCode.GeoChatRateLimited, "Too many messages: one per 15 s, 20 per hour", StatusCodes.Status429TooManyRequests),
            GeoChatError.Duplicate => Error(ErrorCode.GeoChatDuplicate, "The same text as your previous message", StatusCodes.Status429TooManyRequests),
            GeoChatError.Restricted => Error(ErrorCode.GeoChatRestricted, "A moderator restricted your geo chat: reading only", StatusCodes.Status403Forbidden),
            GeoChatError.AllRadius => Error(ErrorCode.GeoChatAllRadius, "The \"all\" radius is for chat moderators", StatusCodes.Status403Forbidden),
            _ => Error(ErrorCode.None, error.ToString(), StatusCodes.Status500InternalServerError),
        };
    }
}
