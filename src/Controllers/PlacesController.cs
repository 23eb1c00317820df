using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using ALDENO.API.Idempotency;
using ALDENO.API.Models.Places;
using ALDENO.API.Models.Responses;
using ALDENO.Places;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// Suggestions of a place, turned out of a link to a map service.
    /// </summary>
    [Route("places")]
    [ApiController]
    [Authorize]
    public class PlacesController : AldenoControllerBase
    {
        private readonly IPlaceSuggestionService _placeSuggestions;

        public PlacesController(IPlaceSuggestionService _placeSuggestions)
        {
            this._placeSuggestions = _placeSuggestions;
        }

        /// <summary>
        /// A suggestion of a place - by the link to a map service, or by the page of one.
        /// </summary>
        [SkipIdempotency]
        [HttpPost("parse", Name = "ParsePlace")]
        [EnableRateLimiting("places")]
        [ProducesResponseType(typeof(PlaceSuggestionResponse), 200)]
        [ProducesResponseType(400), ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<ActionResult<PlaceSuggestionResponse>> ParsePlace(ParsePlaceRequest request, CancellationToken cancellationToken = default)
        {
            // The URL, the page HTML and the request language all go to the service, so the
            // suggestion can come back in the player's language.
            PlaceParseResult parsed = await _placeSuggestions.ParseAsync(new PlaceParseInput(request.Url, request.Html, RequestLanguage()), cancellationToken);
            // Any parse error not listed here is answered as a link of no supported service.
            return parsed.Error switch
            {
                PlaceParseError.None => PlaceSuggestionResponse.From(parsed.Suggestion!),
                PlaceParseError.NotOnePlace => Error(ErrorCode.PlaceLinkNotOnePlace, "The link is not a link to one place (a route, a search or a map view?).", 400),
                PlaceParseError.CouldNotOpen => Error(ErrorCode.PlaceLinkCouldNotOpen, "The short link could not be opened.", 400),
                _ => Error(ErrorCode.PlaceLinkNotRecognized, "No link of a supported map service (Google, Yandex, 2GIS, OpenStreetMap, Apple).", 400),
            };
        }

        /// <summary>The request's most preferred language - or the default one, when the request names none.</summary>
        private string RequestLanguage()
        {
            // Languages are taken by quality, and one with no quality counts as 1, the top, so
            // "ru;q=0.8, en" gives "en". The wildcard and empty values are passed over, and a
            // request with none left falls back to the configured language.
            return Request.GetTypedHeaders().AcceptLanguage
                          .OrderByDescending(l => l.Quality ?? 1)
                          .Select(l => l.Value.Value)
                          .FirstOrDefault(l => !string.IsNullOrEmpty(l) && l != "*")
                   ?? ALDENO.Configuration.AldenoConfiguration.LanguageCode;
        }
    }
}
