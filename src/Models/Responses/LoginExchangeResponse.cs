/*
 * Response holding a single code string for a login exchange.
 */
namespace ALDENO.API.Models.Responses;

public class LoginExchangeResponse
{
    public string Code { get; set; } = string.Empty;
}
