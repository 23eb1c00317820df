/*
 * Declares the read of a player's navigation badges, given whether he is an admin or a support
 * admin.
 */
namespace ALDENO.DataProviders.Abstractions;

public interface INavBadgesRepository
{
    Task<NavBadges> GetBadgesAsync(int playerId, bool isAdmin, bool isSupportAdmin, CancellationToken cancellationToken = default);
}
