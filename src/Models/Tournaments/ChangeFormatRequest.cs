/*
 * Request body switching a tournament to another type, optionally with a new schema.
 */
using System.ComponentModel.DataAnnotations;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class ChangeFormatRequest
{
    [Required]
    public TournamentType TournamentType { get; set; }

    public TournamentSchema? Schema { get; set; }
}
