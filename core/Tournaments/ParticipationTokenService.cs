using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tournaments;

public interface ITournamentParticipationTokenService
{
    /// <summary>The tournament, participant and player of an e-mailed confirmation token; null when unknown or expired.</summary>
    Task<(int TournamentId, int ParticipantId, int PlayerId)?> RedeemAsync(string token, CancellationToken cancellationToken);
}

/// <summary>Tokens are kept as SHA-256 hashes and stay valid until they expire, so a link opened twice confirms once.</summary>
public class TournamentParticipationTokenService(AldenoDbContext db, TimeProvider time) : ITournamentParticipationTokenService
{
    public static string Hash(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    public async Task<(int TournamentId, int ParticipantId, int PlayerId)?> RedeemAsync(string token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var hash = Hash(token);
        var now = time.GetUtcNow().UtcDateTime;
        var row = await db.Set<TournamentParticipationTokenModel>().AsNoTracking()
            .FirstOrDefaultAsync(t => t.TokenHash == hash && t.ExpiresAt > now, cancellationToken);
        return row is null ? null : (row.TournamentId, row.ParticipantId, row.PlayerId);
    }
}
