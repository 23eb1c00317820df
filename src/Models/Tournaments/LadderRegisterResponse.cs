using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

/// <summary>Response of a Ladder self-serve registration — by state, not error.
/// <c>Registered</c> → <c>Participant</c> is set;
/// <c>Waitlisted</c> → <c>WaitlistEntry</c> is set.</summary>
public class LadderRegisterResponse
{
    /// <summary>
    /// The status decides which of Participant or WaitlistEntry is filled; the other stays null.
    /// </summary>
    public LadderRegistrationStatus Status { get; set; }
    public ParticipantResponse? Participant { get; set; }
    public WaitlistEntryResponse? WaitlistEntry { get; set; }
    /// <summary>PlayerId of the opponent paired on registration.</summary>
    public int? PairedWithPlayerId { get; set; }
}
