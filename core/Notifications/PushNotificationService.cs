using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.PushNotifications;

namespace ALDENO.Notifications;

/// <summary>
/// Notifications as Firebase pushes to the player's devices. It opens its own scope, since callers may run it after the
/// request has ended.
/// </summary>
public class PushNotificationService(IServiceScopeFactory scopeFactory, IFcmNotificationService fcm) : INotificationService
{
    public async Task NotifyRttfProfileLinkedAsync(int playerId, int linkedByPlayerId, CancellationToken cancellationToken)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AldenoDbContext>();
        var linker = await db.Players.AsNoTracking().FirstOrDefaultAsync(p => p.Id == linkedByPlayerId, cancellationToken);
        var tokens = await db.Set<FcmTokenModel>().Where(t => t.PlayerId == playerId).Select(t => t.Token).ToListAsync(cancellationToken);
        var body = $"{linker?.GetDisplayName() ?? "Someone"} linked an RTTF profile to your account.";
        foreach (var token in tokens)
        {
            await fcm.SendNotificationAsync(token, "RTTF profile linked", body, PushType.General);
        }
    }
}
