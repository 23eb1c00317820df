/*
 * Stores per-player idempotency keys so that a repeated request can be answered from its saved
 * response. ClaimAsync decides whether the caller may run the request, must replay it, must wait,
 * or sent a different request under the same key. CompleteAsync then saves the response and
 * ReleaseAsync drops an unfinished claim, both only while the caller's LockToken still matches.
 * The class builds its own context from the connection string and disposes it.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;

namespace ALDENO.DataProviders;

public sealed class IdempotencyRepository(string connectionString, TimeProvider timeProvider) : IIdempotencyRepository, IDisposable
{
    /// <summary>
    /// A context owned by this instance, so its change tracking is separate from that of other
    /// repositories; Dispose releases it.
    /// </summary>
    private readonly AldenoDbContext _db = AldenoDbContext.Create(connectionString);

    public async Task<IdempotencyClaim> ClaimAsync(int playerId, byte[] keyHash, byte[] requestHash, TimeSpan retention,
        TimeSpan inProgressTimeout, CancellationToken cancellationToken)
    {
        // Loops until a decision is reached; losing a race on the takeover update or on the insert
        // goes round again and rereads the row.
        while (true)
        {
            var now = timeProvider.GetUtcNow().UtcDateTime;
            var row = await _db.IdempotencyKeys.AsNoTracking()
                .FirstOrDefaultAsync(k => k.PlayerId == playerId && k.KeyHash == keyHash, cancellationToken);

            // A row older than retention counts as absent: with 24 hours of retention, a row
            // created 25 hours ago is deleted below and replaced.
            if (row != null && row.CreatedAt > now - retention)
            {
                // The same key with a different request hash is reported as Mismatch, even if a
                // response is already stored.
                if (!row.RequestHash.AsSpan().SequenceEqual(requestHash))
                {
                    return new IdempotencyClaim(IdempotencyClaimStatus.Mismatch, row);
                }
                if (row.StatusCode != null)
                {
                    return new IdempotencyClaim(IdempotencyClaimStatus.Replay, row);
                }
                // An unfinished row locked more recently than inProgressTimeout belongs to a
                // running request; with a 30 s timeout, a lock 40 s old is taken over below.
                if (now - row.LockedAt < inProgressTimeout)
                {
                    return new IdempotencyClaim(IdempotencyClaimStatus.InProgress, row);
                }

                var token = Guid.NewGuid();
                // The update also matches the LockToken read above, so only one of several racing
                // callers replaces it; the others change zero rows and loop.
                var taken = await _db.IdempotencyKeys
                    .Where(k => k.Id == row.Id && k.LockToken == row.LockToken && k.StatusCode == null)
                    .ExecuteUpdateAsync(s => s.SetProperty(k => k.LockToken, token).SetProperty(k => k.LockedAt, now), cancellationToken);
                if (taken == 1)
                {
                    // The row was read without tracking, so its copy is updated by hand to return
                    // the new token that the caller must pass to CompleteAsync or ReleaseAsync.
                    row.LockToken = token;
                    row.LockedAt = now;
                    return new IdempotencyClaim(IdempotencyClaimStatus.Claimed, row);
                }
                continue;
            }

            if (row != null)
            {
                await _db.IdempotencyKeys.Where(k => k.Id == row.Id).ExecuteDeleteAsync(cancellationToken);
            }

            var claimed = new IdempotencyKeyModel
            {
                PlayerId = playerId,
                KeyHash = keyHash,
                RequestHash = requestHash,
                LockToken = Guid.NewGuid(),
                LockedAt = now,
                CreatedAt = now,
            };
            _db.IdempotencyKeys.Add(claimed);
            try
            {
                await _db.SaveChangesAsync(cancellationToken);
                // Detached so the long-lived context stops tracking the row; the catch does the
                // same so that a failed insert is not attempted again on the next
                // SaveChangesAsync.
                _db.Entry(claimed).State = EntityState.Detached;
                return new IdempotencyClaim(IdempotencyClaimStatus.Claimed, claimed);
            }
            catch (DbUpdateException)
            {
                // Another request inserted the same key first; read it again.
                _db.Entry(claimed).State = EntityState.Detached;
            }
        }
    }

    public async Task<bool> CompleteAsync(long id, Guid lockToken, int statusCode, string? contentType, string? location,
        byte[] body, CancellationToken cancellationToken)
    {
        var now = timeProvider.GetUtcNow().UtcDateTime;
        // Matches only the holder's token on an unfinished row, so a caller whose claim was taken
        // over gets false and its response is not stored.
        return await _db.IdempotencyKeys
            .Where(k => k.Id == id && k.LockToken == lockToken && k.StatusCode == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(k => k.StatusCode, statusCode)
                .SetProperty(k => k.ContentType, contentType)
                .SetProperty(k => k.Location, location)
                .SetProperty(k => k.ResponseBody, body)
                .SetProperty(k => k.CompletedAt, now), cancellationToken) == 1;
    }

    /// <summary>
    /// Removing the unfinished row lets the next request with the same key insert a fresh claim.
    /// </summary>
    public Task ReleaseAsync(long id, Guid lockToken, CancellationToken cancellationToken) =>
        _db.IdempotencyKeys.Where(k => k.Id == id && k.LockToken == lockToken && k.StatusCode == null)
            .ExecuteDeleteAsync(cancellationToken);

    public Task<int> DeleteExpiredAsync(TimeSpan retention, CancellationToken cancellationToken)
    {
        // Age is measured from CreatedAt, as in ClaimAsync; the result is the number of rows
        // deleted.
        var limit = timeProvider.GetUtcNow().UtcDateTime - retention;
        return _db.IdempotencyKeys.Where(k => k.CreatedAt < limit).ExecuteDeleteAsync(cancellationToken);
    }

    public void Dispose() => _db.Dispose();
}
