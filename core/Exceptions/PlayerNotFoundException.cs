/*
 * Signals a player id with no record, keeping the id in PlayerId.
 */
namespace ALDENO.Exceptions;

public class PlayerNotFoundException(int playerId) : Exception($"Player {playerId} was not found.")
{
    public int PlayerId { get; } = playerId;
}
