/*
 * Separates a player's own tournaments from external ones in tournament models.
 */
namespace ALDENO.API.Models.Tournaments;

public enum PlayerTournamentKind
{
    Own,
    External
}
