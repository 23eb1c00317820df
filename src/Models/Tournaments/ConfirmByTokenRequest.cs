/*
 * Request body carrying a single token string, which is empty by default.
 */
namespace ALDENO.API.Models.Tournaments;

public class ConfirmByTokenRequest
{
    public string Token { get; set; } = string.Empty;
}
