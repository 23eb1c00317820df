using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Places
{
	/// <summary>
	/// Url is the only required field; both limits are checked by model validation before parsing.
	/// </summary>
	public class ParsePlaceRequest
	{
		/// <summary>
		/// The venue card copied by the client: the provider URL or the plain text naming the place
		/// (for example 'Google Maps: https://maps.app.goo.gl/... 44.38, 34.85' or 'Waze: https://waze.com/ul/...').
		/// The URL may point at any of the supported providers.
		/// </summary>
		[Required]
		[MaxLength(4096)]
		public string Url { get; set; } = string.Empty;

		/// <summary>
		/// Optional HTML of the card already fetched by the client the way the provider expects
		/// (Google Maps requires a browser User-Agent), so Google Maps cards are usually parsed
		/// without the server-side HTTP fetch.
		/// </summary>
		[MaxLength(6000000)]
		public string? Html { get; set; }
	}
}
