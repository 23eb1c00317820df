using ALDENO.API.Models.Venues;
using ALDENO.Places;
using ALDENO.Types;

namespace ALDENO.API.Models.Places
{
	/// <summary>
	/// A venue proposal parsed from a provider card. Name and Place are required (they decide
	/// <see cref="CardLoaded"/>); the rest may be null when the card does not contain them or
	/// when <see cref="CardLoaded"/> is false.
	/// </summary>
	public class PlaceSuggestionResponse
	{
		/// <summary>
		/// Always non-null, so provider, id and url are reported even when the card did not load.
		/// </summary>
		public VenueSourceDto Source { get; set; } = new VenueSourceDto();

		/// <summary>
		/// True when every required field (name and place) was present.
		/// </summary>
		public bool CardLoaded { get; set; }

		public string Name { get; set; }

		public string Place { get; set; }

		public double? Latitude { get; set; }

		public double? Longitude { get; set; }

		public string Phone { get; set; }

		public string Site { get; set; }

		public string Telegram { get; set; }

		public string OpeningHours { get; set; }

		public string TimeZone { get; set; }

		/// <summary>
		/// Field-for-field copy; CardLoaded is taken from the suggestion as is, not recomputed
		/// here.
		/// </summary>
		internal static PlaceSuggestionResponse From(PlaceSuggestion s)
		{
			return new PlaceSuggestionResponse
			{
				Source = new VenueSourceDto { Provider = s.Provider, PlaceId = s.PlaceId, Url = s.Url },
				CardLoaded = s.CardLoaded,
				Name = s.Name,
				Place = s.Place,
				Latitude = s.Latitude,
				Longitude = s.Longitude,
				Phone = s.Phone,
				Site = s.Site,
				Telegram = s.Telegram,
				OpeningHours = s.OpeningHours,
				TimeZone = s.TimeZone
			};
		}
	}
}
