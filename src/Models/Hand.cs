/*
 * Copies a HandModel into a hand object for API output and resolves its avatar path through
 * PlayerResponse.GetAvatarPath.
 */
using System.Text.Json.Serialization;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.API.Models;

public class Hand
{
    public Hand(HandModel hand)
    {
        Id = hand.Id;
        PlayerId = hand.PlayerId;
        Name = hand.Name;
        AvatarPath = PlayerResponse.GetAvatarPath(hand.Images);
        HandType = hand.HandType;
        Rating = hand.Rating;
        Games = hand.Games;
        QualificationPoints = hand.QualificationPoints;
        IsRated = hand.IsRated;
        // Only a rated hand can be inactive: an unrated hand gets false even when IsNotQualified
        // returns true.
        IsInactive = hand.IsRated && hand.IsNotQualified();
    }

    public int Id { get; set; }
    public int PlayerId { get; set; }
    public string? Name { get; set; }
    public string? AvatarPath { get; set; }

    /// <summary>
    /// The hand type is serialized as its enum name, such as "Left", rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public HandType HandType { get; set; }

    public int Rating { get; set; }
    public int Games { get; set; }

    public int QualificationPoints { get; set; }
    public bool IsRated { get; set; }
    public bool IsInactive { get; set; }
}
