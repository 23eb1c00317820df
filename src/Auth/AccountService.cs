/*
 * Manages player accounts against one database context created for each service instance: password
 * and external-provider sign-in, refresh-token issue, rotation and revocation, one-time login
 * codes, Telegram login tokens, account removal requests, e-mail verification tokens and profile
 * edits. Every sign-in path first rejects e-mails that have a removal request and then ends in
 * CreateAuthenticateResponseAsync. That method stores a new refresh token and returns it with a
 * bearer token built from the freshly reloaded player. All methods share the context's change
 * tracker, so one SaveChangesAsync call writes everything a method has changed so far.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using ALDENO.API.Models;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Services.Abstractions;

namespace ALDENO.API.Auth
{
    /// <summary>
    /// Accounts on the application database: password sign-in, refresh-token rotation and revocation, removal requests,
    /// Telegram sign-in tokens and profile changes.
    /// </summary>
    public sealed class AccountService(string connectionString, ITokenManager tokenManager, TimeProvider timeProvider, IEmailService emailService)
        : IAccountService, IDisposable
    {
        /// <summary>
        /// One context serves every call on this instance and is released in Dispose; the instance
        /// holds tracked entities between calls.
        /// </summary>
        private readonly AldenoDbContext _db = AldenoDbContext.Create(connectionString);
        /// <summary>
        /// The hasher adds a salt to each hash and checks passwords against it, so a stored hash
        /// cannot be compared with a plain string.
        /// </summary>
        private readonly PasswordHasher<PlayerModel> _hasher = new();

        /// <summary>How long the link of a verification mail works.</summary>
        private static readonly TimeSpan EmailVerificationPeriod = TimeSpan.FromDays(1);

        /// <summary>
        /// Every timestamp here comes from the injected TimeProvider, so token expiry and
        /// revocation times all use the same clock.
        /// </summary>
        private DateTime Now => timeProvider.GetUtcNow().UtcDateTime;

        public async Task<AuthenticateResponse> AuthenticateAsync(AuthenticateRequest request, CancellationToken cancellationToken = default)
        {
            // A removed account throws here before any password check, so it never gets a token,
            // even with the right password.
            await ThrowIfRemovedAsync(request.Email, cancellationToken);
            var player = await _db.Players.FirstOrDefaultAsync(p => p.Email == request.Email, cancellationToken);
            // Players without a stored hash, such as accounts created only through an outside
            // provider, fail here like a wrong password does.
            if (player?.PasswordHash is null ||
                _hasher.VerifyHashedPassword(player, player.PasswordHash, request.Password) == PasswordVerificationResult.Failed)
            {
                return null;
            }
            return await CreateAuthenticateResponseAsync(player, cancellationToken);
        }

        public async Task<AuthenticateResponse> AuthenticateOrCreateAsync(string email, string name, CancellationToken cancellationToken = default)
        {
            // An outside provider vouches for the address, so a new player is created verified and
            // needs no password.
            await ThrowIfRemovedAsync(email, cancellationToken);
            var player = await _db.Players.FirstOrDefaultAsync(p => p.Email == email, cancellationToken);
            if (player == null)
            {
                player = new PlayerModel { Email = email, Name = name, IsEmailVerified = true, CreatedAt = Now };
                _db.Players.Add(player);
                await _db.SaveChangesAsync(cancellationToken);
            }
            return await CreateAuthenticateResponseAsync(player, cancellationToken);
        }

        public async Task<AuthenticateResponse> CreateAuthenticateResponseAsync(PlayerModel user, CancellationToken cancellationToken = default)
        {
            // The new refresh token is saved before the response is built. The same
            // SaveChangesAsync also writes any change already tracked, such as the revocation in
            // RefreshTokenAsync.
            var refreshToken = tokenManager.GenerateRefreshToken();
            refreshToken.PlayerId = user.Id;
            _db.RefreshTokens.Add(refreshToken);
            await _db.SaveChangesAsync(cancellationToken);

            // The player is reloaded with hands, images and chats, so the response and the bearer
            // token see the full profile and not the entity that was passed in.
            var player = await LoadPlayerAsync(user.Id, cancellationToken);
            return new AuthenticateResponse(player, tokenManager.GetBearerToken(player), refreshToken.Token);
        }

        public async Task<AuthenticateResponse> RefreshTokenAsync(string token, CancellationToken cancellationToken = default)
        {
            var stored = await _db.RefreshTokens.FirstOrDefaultAsync(t => t.Token == token, cancellationToken);
            // A token counts only if it exists, was never revoked and has a later expiry than now.
            // A token that expires exactly now is already refused.
            if (stored == null || stored.Revoked != null || stored.Expires <= Now)
            {
                return null;
            }

            var player = await _db.Players.FirstAsync(p => p.Id == stored.PlayerId, cancellationToken);
            // A refresh token of a removed account throws instead of returning null, so callers
            // can tell a removal apart from a bad token.
            await ThrowIfRemovedAsync(player.Email, cancellationToken);
            // The old token is only marked revoked here. It is written in the same save that
            // stores its replacement, so the rotation is stored with the new token or not at all.
            stored.Revoked = Now;
            return await CreateAuthenticateResponseAsync(player, cancellationToken);
        }

        public async Task<bool> RevokeTokenAsync(string token, CancellationToken cancellationToken = default)
        {
            // Tokens already revoked don't match, so revoking twice returns false the second time.
            var stored = await _db.RefreshTokens.FirstOrDefaultAsync(t => t.Token == token && t.Revoked == null, cancellationToken);
            if (stored == null)
            {
                return false;
            }
            stored.Revoked = Now;
            await _db.SaveChangesAsync(cancellationToken);
            return true;
        }

        public async Task RevokeAllAuthTokensAsync(PlayerModel player, CancellationToken cancellationToken = default)
        {
            var now = Now;
            // This is one set-based UPDATE that runs at once, outside the change tracker, and
            // revokes every open token of the player.
            await _db.RefreshTokens.Where(t => t.PlayerId == player.Id && t.Revoked == null)
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.Revoked, now), cancellationToken);
        }

        public async Task<AccountRemovalStatus> RequestRemovalAsync(string email, string? reason, CancellationToken cancellationToken)
        {
            // There is at most one request per e-mail. A repeat changes nothing and reports
            // AlreadyRequested.
            if (await _db.AccountRemovalRequests.AnyAsync(r => r.Email == email, cancellationToken))
            {
                return AccountRemovalStatus.AlreadyRequested;
            }

            _db.AccountRemovalRequests.Add(new AccountRemovalRequestModel { Email = email, Reason = reason, CreatedAt = Now });
            await _db.SaveChangesAsync(cancellationToken);
            var now = Now;
            // After the request is saved, every open refresh token of any player with that e-mail
            // is revoked. Existing sessions then can't refresh, and ThrowIfRemovedAsync blocks new
            // sign-ins.
            await _db.RefreshTokens.Where(t => t.Revoked == null && _db.Players.Any(p => p.Id == t.PlayerId && p.Email == email))
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.Revoked, now), cancellationToken);
            return AccountRemovalStatus.Requested;
        }

        public async Task<PlayerModel> ChangeProfileAsync(int userId, string? name = null, string? email = null, string? password = null,
            bool? shouldCopyPmToTelegram = null, CancellationToken cancellationToken = default)
        {
            // The name goes to CustomName. Each null argument leaves its field unchanged.
            var player = await LoadPlayerAsync(userId, cancellationToken) ?? throw new PlayerNotFoundException(userId);
            if (name != null)
            {
                player.CustomName = name;
            }
            // Only a real change of address clears IsEmailVerified. Sending the current address
            // again keeps the verified flag.
            if (email != null && email != player.Email)
            {
                player.Email = email;
                player.IsEmailVerified = false;
            }
            if (password != null)
            {
                player.PasswordHash = _hasher.HashPassword(player, password);
            }
            if (shouldCopyPmToTelegram is bool copy)
            {
                player.ShouldCopyPmToTelegram = copy;
            }
            await _db.SaveChangesAsync(cancellationToken);
            return player;
        }

        public async Task<AuthenticateResponse> AuthenticateByTelegramTokenAsync(Guid token, CancellationToken cancellationToken = default)
        {
            // Only tokens already bound to a player are accepted. A token not yet tied to a player
            // returns null.
            var login = await _db.TelegramLoginTokens.FirstOrDefaultAsync(t => t.Token == token && t.PlayerId != null, cancellationToken);
            if (login == null)
            {
                return null;
            }

            var player = await _db.Players.FirstAsync(p => p.Id == login.PlayerId, cancellationToken);
            await ThrowIfRemovedAsync(player.Email, cancellationToken);
            return await CreateAuthenticateResponseAsync(player, cancellationToken);
        }

        public async Task<PlayerModel> UpdateVersionInformationAsync(int userId, Version version, CancellationToken cancellationToken = default)
        {
            var player = await LoadPlayerAsync(userId, cancellationToken) ?? throw new PlayerNotFoundException(userId);
            player.Version = version;
            await _db.SaveChangesAsync(cancellationToken);
            return player;
        }

        public async Task<PlayerModel> UpdateLocationAsync(int userId, Point location, CancellationToken cancellationToken = default)
        {
            var player = await LoadPlayerAsync(userId, cancellationToken) ?? throw new PlayerNotFoundException(userId);
            player.Location = location;
            await _db.SaveChangesAsync(cancellationToken);
            return player;
        }

        /// <summary>
        /// A null e-mail counts as not removed, so players without an address pass
        /// ThrowIfRemovedAsync.
        /// </summary>
        public async Task<bool> IsAccountRemovedAsync(string? email, CancellationToken cancellationToken = default) =>
            email != null && await _db.AccountRemovalRequests.AnyAsync(r => r.Email == email, cancellationToken);

        public async Task<int?> RedeemLoginCodeAsync(string code, CancellationToken cancellationToken = default)
        {
            var now = Now;
            // One conditional update, so two redemptions of the same code cannot both succeed.
            var used = await _db.Set<LoginCodeModel>().Where(c => c.Code == code && c.UsedAt == null && c.Expires > now)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.UsedAt, now), cancellationToken);
            // Zero rows updated covers an unknown code, an expired code and a code already used.
            if (used == 0)
            {
                return null;
            }
            // The lookup matches on the code alone, because the row this call has just claimed now
            // has UsedAt set.
            return await _db.Set<LoginCodeModel>().Where(c => c.Code == code).Select(c => (int?)c.PlayerId).FirstAsync(cancellationToken);
        }
        public async Task SendEmailVerificationAsync(int userId, Func<string, string> buildLink, string? newEmail, CancellationToken cancellationToken = default)
        {
            // An explicit newEmail wins over the stored address. A player with no address gets no
            // token and no mail.
            var email = newEmail ?? await _db.Players.Where(p => p.Id == userId).Select(p => p.Email).FirstOrDefaultAsync(cancellationToken);
            if (string.IsNullOrEmpty(email))
            {
                return;
            }
            // 24 random bytes give a 48-character lowercase hex token.
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            // The token records the address it was issued for, so it confirms that address and no
            // other. The token stops working one day after it is issued.
            _db.Add(new EmailVerificationTokenModel { PlayerId = userId, Email = email, Token = token, Expires = Now + EmailVerificationPeriod });
            await _db.SaveChangesAsync(cancellationToken);
            // The token is saved before the mail goes out, so the link already works when it
            // arrives.
            await emailService.SendEmailVerificationAsync(email, buildLink(token), cancellationToken);
        }

        /// <summary>
        /// AsSplitQuery loads each included collection in its own SQL query, instead of one join
        /// that repeats the player row for every hand, image and chat.
        /// </summary>
        private Task<PlayerModel?> LoadPlayerAsync(int playerId, CancellationToken cancellationToken) =>
            _db.Players
                .Include(p => p.Hands)
                .Include(p => p.Images)
                .Include(p => p.PlayersChats).ThenInclude(c => c.Chat)
                .AsSplitQuery()
                .FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken);

        private async Task ThrowIfRemovedAsync(string? email, CancellationToken cancellationToken)
        {
            if (await IsAccountRemovedAsync(email, cancellationToken))
            {
                throw new AccountRemovedException(email);
            }
        }

        public void Dispose() => _db.Dispose();
    }
}
