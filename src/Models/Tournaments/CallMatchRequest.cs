/*
 * Request body for calling a match, optionally to a table numbered 1 to 50.
 */
using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Tournaments;

public class CallMatchRequest
{
    [Range(1, 50)]
    public byte? TableNumber { get; set; }
}
