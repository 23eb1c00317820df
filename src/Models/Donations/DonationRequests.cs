using System.ComponentModel.DataAnnotations;
using ALDENO.API.Configuration;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.API.Models.Donations
{
	/// <summary>
	/// Zero is not rejected by any attribute here.
	/// </summary>
	public class DonationItemRequest
	{
		/// <summary>
		/// Positive adds a donation, negative records an expense.
		/// </summary>
		public decimal Amount { get; set; }
	}

	public class DonationPageEventRequest
	{
		/// <summary>
		/// Nullable so that [Required] rejects a request that omits Type instead of it defaulting
		/// silently.
		/// </summary>
		[Required]
		public DonationPageEvent? Type { get; set; }
	}
}
