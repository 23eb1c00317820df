using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests
{
	/// <summary>
	/// Validation attributes reject a missing email or a password shorter than 8 characters before
	/// any account work starts.
	/// </summary>
	public class RegisterRequest
	{
		[Required]
		[EmailAddress]
		public string Email { get; set; } = string.Empty;

		[Required]
		[MinLength(8)]
		public string Password { get; set; } = string.Empty;

		/// <summary>
		/// Optional initial display name. When omitted the player is auto-named
		/// with a unique `playerN` value.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Optional ISO 639-1 language code (e.g. "en", "uk"). Sets the account's
		/// preferred UI language and is the embedded-browser fallback when the
		/// request carries no Accept-Language header. Casing is normalized and
		/// anything outside the supported set is silently ignored.
		/// </summary>
		public string LanguageCode { get; set; }
	}

	/// <summary>
	/// Only the email is required; the address format is checked by the attribute before the
	/// confirmation is resent.
	/// </summary>
	public class ResendConfirmationRequest
	{
		[Required]
		[EmailAddress]
		public string Email { get; set; } = string.Empty;

		/// <summary>
		/// Same optional language code as on registration.
		/// </summary>
		public string LanguageCode { get; set; }
	}

	public class ResendEmailChangeConfirmationRequest
	{
		public string LanguageCode { get; set; }
	}
}
