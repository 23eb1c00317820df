/*
 * Plain response shapes for the donation endpoints: period totals, a summary of month, year and
 * all-time totals, payment methods for a country, admin month listings with their items, and daily
 * page view and click counts. DonationTotals is the shared base of the month and year responses,
 * and DonationYearMonth the base of DonationToday, so each pair shares those fields.
 */
using System;
using System.Collections.Generic;
using ALDENO.API.Configuration;

namespace ALDENO.API.Models.Donations
{
	/// <summary>
	/// Expenses is a positive magnitude kept beside Donations. For example, items of -30 and -20
	/// give Expenses 50.
	/// </summary>
	public class DonationTotals
	{
		/// <summary>
		/// Sum of negative items, stored positive.
		/// </summary>
		public decimal Expenses { get; set; }

		public decimal Donations { get; set; }
	}

	public class DonationMonthResponse : DonationTotals
	{
		public int Year { get; set; }

		public int Month { get; set; }
	}

	public class DonationYearResponse : DonationTotals
	{
		public int Year { get; set; }
	}

	public class DonationYearMonth
	{
		public int Year { get; set; }

		public int Month { get; set; }
	}

	public class DonationToday : DonationYearMonth
	{
		public int Day { get; set; }

		/// <summary>
		/// Sent with Day so a client can place today within the month, for example Day 15 of 30.
		/// </summary>
		public int DaysInMonth { get; set; }
	}

	public class DonationSummaryResponse
	{
		/// <summary>
		/// Year and month of the oldest record. Null while there are no records.
		/// </summary>
		public DonationYearMonth FirstMonth { get; set; }

		/// <summary>
		/// The server's current date, for client date pickers.
		/// </summary>
		public DonationToday Now { get; set; }

		public DonationTotals Month { get; set; }

		public DonationTotals Year { get; set; }

		public DonationTotals AllTime { get; set; }
	}

	public class DonationMethodsResponse
	{
		/// <summary>
		/// Country the methods were chosen for.
		/// </summary>
		public string? Country { get; set; }

		/// <summary>
		/// Defaults to an empty array, so a response with no methods serializes an empty list
		/// rather than null.
		/// </summary>
		public IReadOnlyList<DonationMethodResponse> Methods { get; set; } = Array.Empty<DonationMethodResponse>();
	}

	public class DonationMethodResponse
	{
		/// <summary>
		/// Id defaults to an empty string, and every other text field may be null.
		/// </summary>
		public string Id { get; set; } = string.Empty;

		public DonationMethodKind Kind { get; set; }

		public string? Url { get; set; }

		public string? Phone { get; set; }

		public string? Bank { get; set; }

		public string? Card { get; set; }

		public string? Holder { get; set; }
	}

	public class DonationAdminMonthResponse
	{
		public int Year { get; set; }

		public int Month { get; set; }

		public decimal Total { get; set; }

		public decimal Expenses { get; set; }

		public IReadOnlyList<DonationItemResponse> Items { get; set; } = Array.Empty<DonationItemResponse>();
	}

	public class DonationItemResponse
	{
		public int Id { get; set; }

		public decimal Amount { get; set; }

		public DateTime CreatedAt { get; set; }

		public DonationAdminResponse CreatedBy { get; set; }
	}

	public class DonationAdminResponse
	{
		public int Id { get; set; }

		public string Name { get; set; } = string.Empty;
	}

	public class DonationItemAddedResponse
	{
		public DonationItemResponse Item { get; set; }

		public decimal Total { get; set; }
	}

	public class DonationTotalResponse
	{
		public decimal Total { get; set; }
	}

	public class DonationPageStatResponse
	{
		public DateOnly Date { get; set; }

		public int Views { get; set; }

		public int Clicks { get; set; }
	}
}
