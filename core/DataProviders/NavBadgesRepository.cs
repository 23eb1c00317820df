using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders;

public class NavBadgesRepository(AldenoDbContext db, TimeProvider time) : INavBadgesRepository
{
    public async Task<NavBadges> GetBadgesAsync(int playerId, bool isAdmin, bool isSupportAdmin, CancellationToken cancellationToken = default)
    {
        var since = time.GetUtcNow().UtcDateTime - GameModel.ConfirmationPeriod;
        var staff = isAdmin || isSupportAdmin;
        return new NavBadges
        {
            // Unread private messages sent to the player.
            Messages = await db.Set<PrivateMessagesModel>().CountAsync(m => m.RecipientId == playerId && !m.IsRead, cancellationToken),
            // Games waiting for the player's confirmation, as GameRepository.GetUnconfirmedGamesAsync lists them.
            NewGames = await db.Set<GameModel>().CountAsync(g => g.DiscardedById == null && g.ConfirmDate == null && g.SubmitDate >= since
                && ((g.PlayerHand1.PlayerId == playerId && !g.IsConfirmed1) || (g.PlayerHand2.PlayerId == playerId && !g.IsConfirmed2)),
                cancellationToken),
            // The tournaments and admin badges count nothing: they stay 0.
            Tournaments = 0,
            // The venue claims waiting in the claim queue (GET /venue-claims).
            Clubs = staff ? await db.Set<VenueClaimModel>().CountAsync(c => c.Status == VenueClaimStatus.Pending, cancellationToken) : null,
            Admin = isAdmin ? 0 : null,
            // The players with open reports: the items of the moderation queue.
            Reports = staff ? await db.Set<ReportModel>().Where(r => r.DecisionId == null).Select(r => r.TargetPlayerId).Distinct()
                .CountAsync(cancellationToken) : null,
        };
    }
}
