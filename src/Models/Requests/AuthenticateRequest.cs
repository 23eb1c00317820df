/*
 * Holds login credentials, both defaulting to empty strings and marked required for validation.
 */
using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests
{
    public class AuthenticateRequest
    {
        [Required]
        public string Email { get; set; } = string.Empty;
        [Required]
        public string Password { get; set; } = string.Empty;
    }
}
