namespace ALDENO.Notifications;

/// <summary>One channel (push, Telegram, e-mail...) that tells players about events concerning them.</summary>
public interface INotificationService
{
    /// <summary>Tells the player that another player linked an RTTF profile to them.</summary>
    Task NotifyRttfProfileLinkedAsync(int playerId, int linkedByPlayerId, CancellationToken cancellationToken);
}
