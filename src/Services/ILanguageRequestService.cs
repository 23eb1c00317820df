/*
 * Submits a player's new language request with the account email, an optional client value and
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using ALDENO.API.Models.Requests;

namespace ALDENO.API.Services;

public interface ILanguageRequestService
{
    Task SubmitAsync(
        NewLanguageRequest request,
        int playerId,
        string accountEmail,
        string? client,
        CancellationToken cancellationToken = default);
}
