using ALDENO.Types;

namespace ALDENO.Services.Abstractions;

public interface IDashboardService
{
    /// <summary>The dashboard of the player's hand; null for an unknown player.</summary>
    Task<DashboardData?> GetDashboardAsync(int playerId, HandType handType, bool excludeLadders, CancellationToken cancellationToken = default);
}
