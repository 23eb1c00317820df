using Microsoft.AspNetCore.Identity;
using NetTopologySuite.Geometries;
using System;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.API.Auth;
using ALDENO.API.Configuration;
using ALDENO.API.Models;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Auth
{
    /// <summary>
    /// Player account operations: sign-in by request, email, Telegram token or refresh token, along
    /// with profile, version and location updates, token revocation and removal requests.
    /// </summary>
    public interface IAccountService
    {
        Task<AuthenticateResponse> AuthenticateAsync(
            Models.Requests.AuthenticateRequest request, CancellationToken cancellationToken = default);
        /// <summary>
        /// GoogleAuthenticateAsync may yield a null email or name, but this takes non-nullable
        /// strings.
        /// </summary>
        Task<AuthenticateResponse> AuthenticateOrCreateAsync(string email, string name, CancellationToken cancellationToken = default);
        Task<AuthenticateResponse> CreateAuthenticateResponseAsync(PlayerModel user, CancellationToken cancellationToken = default);
        Task<AuthenticateResponse> RefreshTokenAsync(string token, CancellationToken cancellationToken = default);
        Task<bool> RevokeTokenAsync(string token, CancellationToken cancellationToken = default);
        Task RevokeAllAuthTokensAsync(PlayerModel player, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the other members, cancellationToken has no default here and must be passed.
        /// </summary>
        Task<AccountRemovalStatus> RequestRemovalAsync(string email, string? reason, CancellationToken cancellationToken);
        Task<PlayerModel> ChangeProfileAsync(int userId, string? name = null, string? email = null, string? password = null, bool? shouldCopyPmToTelegram = null, CancellationToken cancellationToken = default);
        Task<AuthenticateResponse> AuthenticateByTelegramTokenAsync(Guid token, CancellationToken cancellationToken = default);
        Task<PlayerModel> UpdateVersionInformationAsync(int userId, Version version, CancellationToken cancellationToken = default);
        Task<PlayerModel> UpdateLocationAsync(int userId, Point location, CancellationToken cancellationToken = default);
        /// <summary>Whether the removal of the account of this e-mail address was requested; false for no address.</summary>
        Task<bool> IsAccountRemovedAsync(string? email, CancellationToken cancellationToken = default);
        /// <summary>The player of an unused, unexpired login code, which is used up by this call; otherwise null.</summary>
        Task<int?> RedeemLoginCodeAsync(string code, CancellationToken cancellationToken = default);
        /// <summary>Mails the player a link, made from a new token by buildLink, that verifies the address (newEmail, else the account's).</summary>
        Task SendEmailVerificationAsync(int userId, Func<string, string> buildLink, string? newEmail, CancellationToken cancellationToken = default);
    }
}
