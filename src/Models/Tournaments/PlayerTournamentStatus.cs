/*
 * Marks a player's tournament as either still active or already finished.
 */
namespace ALDENO.API.Models.Tournaments;

public enum PlayerTournamentStatus
{
    Active,
    Finished
}
