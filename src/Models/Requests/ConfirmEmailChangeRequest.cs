/*
 * Body holding the required token that confirms an email change.
 */
using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests;

public class ConfirmEmailChangeRequest
{
    [Required]
    public string Token { get; set; } = string.Empty;
}
